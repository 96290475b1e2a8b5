/*
 * Runs the nvmresc entry point with command lines for each mode and checks the exact bytes it
 * writes and the messages it prints. Each test gets its own temporary directory, created by the
 * constructor and deleted with everything in it by Dispose. Run swaps Console.Out for a
 * StringWriter and keeps the text in strOutput for the assertions that follow.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

// Main writes to Console, which the tests capture: no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace nvmfontc.Tests
{
	public class ProgramTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so the random name gives every test a fresh
		/// directory.
		/// </summary>
		private readonly string strDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) + Path.DirectorySeparatorChar;
		private string strOutput;

		public ProgramTests()
		{
			Directory.CreateDirectory(strDir);
		}

		public void Dispose()
		{
			Directory.Delete(strDir, true);
		}

		// Runs nvmresc's Main as the command line does, keeping what it prints.
		private int Run(params string[] args)
		{
			StringWriter sw = new StringWriter();
			TextWriter twOut = Console.Out;
			Console.SetOut(sw);
			try
			{
				// Main is found as the assembly's entry point and must return int for the cast;
				// the finally block restores Console.Out even when Main throws.
				return (int)Assembly.Load("nvmresc").EntryPoint.Invoke(null, new object[] { args });
			}
			finally
			{
				Console.SetOut(twOut);
				strOutput = sw.ToString();
			}
		}

		private string Write(string strName, string strText)
		{
			File.WriteAllText(strDir + strName, strText);
			return strDir + strName;
		}

		[Fact]
		public void NoArgumentsPrintsUsage()
		{
			Assert.Equal(1, Run());
			Assert.StartsWith("nvmresc v3.60", strOutput);
			Assert.Contains("usage: nvmresc (-font | -text | -image | -desc | -pk)", strOutput);
		}

		[Fact]
		public void FontCompilesFontsOfConfig()
		{
			// ReadChars drops the line break, which leaves two glyphs: 'I' and a space.
			Write("f.def", "I\n ");
			string strConfig = Write("res.xml", "<resources><font_list><font id=\"3\" chars_file=\"f.def\" name=\"DejaVu Sans Mono\" size=\"10\" width=\"8\" height=\"12\" />"
				+ "<font id=\"7\" chars_file=\"f.def\" name=\"DejaVu Sans Mono\" size=\"14\" width=\"10\" height=\"16\" /></font_list></resources>");
			Assert.Equal(0, Run("-font", "-c", strConfig, "-o", strDir + "font.bin"));
			byte[] arrFont = File.ReadAllBytes(strDir + "font.bin");
			// Font 3 has 2 glyphs stored as a u16; at 1 byte per row each glyph is 12 bytes, inked
			// for 'I' and blank for the space.
			Assert.Equal(new byte[] { 2, 3, 8, 12, 2, 0 }, arrFont.Take(6));
			Assert.Contains(arrFont.Skip(6).Take(12), b => b != 0);
			Assert.All(arrFont.Skip(18).Take(12), b => Assert.Equal(0, b));
			// Font 7 begins after 1 + 5 + 2*12 = 30 bytes; at width 10 its rows take 2 bytes, so
			// each glyph is 32 bytes.
			Assert.Equal(new byte[] { 7, 10, 16, 2, 0 }, arrFont.Skip(30).Take(5));
			Assert.Equal(35 + 2 * 32, arrFont.Length);
			// a config named by one letter in the current directory
			File.Copy(strConfig, strDir + "r");
			// Running from strDir with bare names checks that a config with no directory part
			// still finds f.def and produces the same bytes.
			string strCwd = Environment.CurrentDirectory;
			Environment.CurrentDirectory = strDir;
			try
			{
				Assert.Equal(0, Run("-font", "-c", "r", "-o", "r.bin"));
			}
			finally
			{
				Environment.CurrentDirectory = strCwd;
			}
			Assert.Equal(arrFont, File.ReadAllBytes(strDir + "r.bin"));
		}

		[Fact]
		public void FontAddsFontFileThenCommandLineFonts()
		{
			string strChars = Write("f.def", "AB");
			Run("-font", "-c", strChars, "-o", strDir + "a.bin", "-f", "DejaVu Sans Mono", "-s", "10", "-w", "8", "-h", "12");
			Assert.Equal(0, Run("-font", "-c", strChars, "-o", strDir + "b.bin", "-a", strDir + "a.bin", "-f", "DejaVu Sans Mono", "-w", "9", "-n", "-s", "12", "-h", "16", "-debug"));
			byte[] arrFont = File.ReadAllBytes(strDir + "b.bin");
			// The one font from a.bin keeps id 0, width 8 and height 12; its 2 glyphs of 12 bytes
			// place the next font at 1 + 5 + 24 = 30.
			Assert.Equal(new byte[] { 3, 0, 8, 12 }, arrFont.Take(4));
			// the -n font (height 8 at start), then the last one, whose width is back at its start
			Assert.Equal(new byte[] { 1, 9, 8 }, arrFont.Skip(30).Take(3));
			// Rows of width 9 need 2 bytes, so the middle font's 2 glyphs take 2*16 = 32 bytes
			// after its 5-byte header.
			Assert.Equal(new byte[] { 2, 6, 16 }, arrFont.Skip(30 + 5 + 32).Take(3));
			Assert.Contains("DLL was NOT used.", strOutput);
		}

		[Fact]
		public void FontWritesBitmapThenTakesItsPixels()
		{
			string[] args = { "-font", "-c", Write("f.def", "I "), "-o", strDir + "font.bin", "-f", "DejaVu Sans Mono", "-s", "10", "-w", "8", "-h", "12", "-bmpintegrate" };
			Assert.Equal(0, Run(args));
			byte[] arrDrawn = File.ReadAllBytes(strDir + "font.bin");
			Bitmap objBmp;
			using (Bitmap objFile = new Bitmap(strDir + "font.bmp"))
				objBmp = new Bitmap(objFile);
			// Blanks the 'I' cell and inks column 1, row 1 of the space cell, which is bit 0x80 >>
			// 1 = 0x40 of byte 6 + 12 + 1.
			using (Graphics g = Graphics.FromImage(objBmp))
				g.FillRectangle(Brushes.White, 0, 0, 8, 12);
			objBmp.SetPixel(9, 1, Color.Black);
			objBmp.Save(strDir + "font.bmp", ImageFormat.Bmp);

			Run(args);
			byte[] arrFont = File.ReadAllBytes(strDir + "font.bin");
			// Under -bmpintegrate the drawn 'I' survives the blanking of its cell, while the space
			// gains 0x40.
			Assert.Equal(arrDrawn.Take(18), arrFont.Take(18));
			Assert.Equal(0x40, arrFont[6 + 12 + 1]);
			args[args.Length - 1] = "-bmp";
			Run(args);
			arrFont = File.ReadAllBytes(strDir + "font.bin");
			// Under -bmp only the bitmap counts, so the blanked 'I' is all zero.
			Assert.All(arrFont.Skip(6).Take(12), b => Assert.Equal(0, b));
			Assert.Equal(0x40, arrFont[6 + 12 + 1]);
		}

		[Fact]
		public void TextWritesIndicesInCharFile()
		{
			string strConfig = Write("t.xml", "<resources><string_table><string id=\"0\" font=\"1\">CA</string><string id=\"2\">B</string></string_table></resources>");
			Assert.Equal(0, Run("-text", "-c", strConfig, "-o", strDir + "t.bin", "-cf", Write("f.def", "AB\nC")));
			// Chars are A=0, B=1, C=2. The three offsets start at 2 + 12 = 14. String 0 (font 1,
			// length 2, C, A) is 7 bytes and reaches 21. The 3 empty bytes for the absent id 1
			// reach 24, where string 2 (font 0, B) begins.
			Assert.Equal(new byte[] { 3, 0, 14, 0, 0, 0, 21, 0, 0, 0, 24, 0, 0, 0, 1, 2, 0, 2, 0, 0, 0, 0, 0, 0, 0, 1, 0, 1, 0 }, File.ReadAllBytes(strDir + "t.bin"));
		}

		[Fact]
		public void TextMissingCharacterIsErrorOrAppended()
		{
			string strConfig = Write("t.xml", "<resources>\n<string id=\"0\">AZ</string></resources>");
			string strChars = Write("f.def", "A\n");
			Assert.NotEqual(0, Run("-text", "-c", strConfig, "-o", strDir + "t.bin", "-cf", strChars));
			Assert.Contains(strConfig + ":2: error: character 'Z' is not in CharFile", strOutput);
			Assert.False(File.Exists(strDir + "t.bin"));

			Assert.Equal(0, Run("-text", "-c", strConfig, "-o", strDir + "t.bin", "-cf", strChars, "-updcf"));
			// Z is appended after the existing text, which gives it index 1; Skip(6) passes the
			// count and the single offset.
			Assert.Equal("A\nZ", File.ReadAllText(strChars));
			Assert.Equal(new byte[] { 0, 2, 0, 0, 0, 1, 0 }, File.ReadAllBytes(strDir + "t.bin").Skip(6));
		}

		[Fact]
		public void ImageWritesBitsAndDefines()
		{
			Directory.CreateDirectory(strDir + "img");
			using (Bitmap objBmp = new Bitmap(10, 2))
			{
				using (Graphics g = Graphics.FromImage(objBmp))
					g.Clear(Color.White);
				objBmp.SetPixel(9, 1, Color.Black);
				objBmp.Save(strDir + "img/a.bmp", ImageFormat.Bmp);
				objBmp.Save(strDir + "img/b.bmp", ImageFormat.Bmp);
			}
			string strConfig = Write("i.xml", "<resources><image_list><image id=\"0\" src=\"a.bmp\" name=\"imgA\" /><image id=\"2\" src=\"b.bmp\" /></image_list></resources>");
			Assert.Equal(0, Run("-image", "-d", "-p", strDir + "img/", "-c", strConfig, "-o", strDir + "graph.bin"));
			// Rows are 2 bytes, and pixel (9,1) is bit 0x40 of the second byte of row 1. The
			// absent id 1 gets 4 zero bytes, so the offsets are 14, 22 and 26.
			byte[] arrImage = { 10, 0, 2, 0, 0, 0, 0, 0x40 };
			Assert.Equal(new byte[] { 3, 0, 14, 0, 0, 0, 22, 0, 0, 0, 26, 0, 0, 0 }.Concat(arrImage).Concat(new byte[4]).Concat(arrImage), File.ReadAllBytes(strDir + "graph.bin"));
			Assert.Equal("#define imgA 0\n", File.ReadAllText(strDir + "AGF_resources.c"));
		}

		[Fact]
		public void DescWritesHelpExample()
		{
			string strConfig = Write("d.xml", "<resources><descriptor_file><app file_id=\"02\" />"
				+ "<file tbl_id=\"1\" mpx=\"0\" file_id=\"01\" /><file tbl_id=\"3\" mpx=\"0\" file_id=\"06\" />"
				+ "<file tbl_id=\"4\" mpx=\"1\" file_id=\"04\" /><file tbl_id=\"7\" mpx=\"0\" file_id=\"21\" />"
				+ "<file tbl_id=\"6\" mpx=\"0\" file_id=\"06\" /><file tbl_id=\"4\" mpx=\"2\" file_id=\"12\" />"
				+ "</descriptor_file></resources>");
			Assert.Equal(0, Run("-desc", "-c", strConfig, "-o", strDir + "desc.bin"));
			// App id 2 and a count of 6, then tbl_id, mpx and the hex file_id for each element,
			// with the repeated 06 kept.
			Assert.Equal(new byte[] { 2, 6, 1, 0, 1, 3, 0, 6, 4, 1, 4, 7, 0, 0x21, 6, 0, 6, 4, 2, 0x12 }, File.ReadAllBytes(strDir + "desc.bin"));
		}

		[Fact]
		public void PackagePacksFilesAndDescriptor()
		{
			foreach (string strName in new[] { "main.o", "useri.o", "graph.bin", "task2.o", "font.bin" })
				Write(strName, "x");
			Write("font.def", "AB");
			Write("en.rc", "<r><string id=\"0\">BA</string></r>");
			Write("it.rc", "<r><string id=\"0\">A</string></r>");
			string strPackage = "<resources><package><app file_name=\"main.o\" /><ui file_name=\"useri.o\" /><grp file_name=\"graph.bin\" /><file file_name=\"task2.o\" />"
				+ "<text lang=\"1\" src=\"en.rc\" font=\"font.bin\" /><text lang=\"2\" src=\"it.rc\" font=\"font.bin\" /></package></resources>";
			Assert.Equal(0, Run("-pk", "-c", Write("res.xml", strPackage), "-o", strDir + "app.pk"));
			byte[] arrPk = File.ReadAllBytes(strDir + "app.pk");
			// Each record is an id byte, a u32 size and the data, so the next record starts 5 +
			// size bytes later.
			byte[] arrIds = new byte[arrPk[0]];
			int iPos = 1;
			for (int i = 0; i < arrIds.Length; i++)
			{
				arrIds[i] = arrPk[iPos];
				iPos += 5 + BitConverter.ToInt32(arrPk, iPos + 1);
			}
			// After the fixed ids, packing order assigns 0x31 upward to task2.o, en.bin, font.bin
			// and it.bin; the second text reuses font.bin.
			Assert.Equal(new byte[] { 0x02, 0x21, 0x06, 0x31, 0x32, 0x33, 0x34, 0xFE }, arrIds);
			// Skips the count byte, four 6-byte records and en.bin's header, landing on its table:
			// one string at offset 6, font 0, length 2, then B=1 and A=0.
			Assert.Equal(new byte[] { 1, 0, 6, 0, 0, 0, 0, 2, 0, 1, 0, 0, 0 }, arrPk.Skip(1 + 4 * 6 + 5).Take(13));
			// The descriptor has 6 rows: ui, grp, then for each language its table and the shared
			// font 0x33; app and task2.o add no row.
			Assert.Equal(new byte[] { 2, 6, 7, 0, 0x21, 3, 0, 0x06, 4, 1, 0x32, 1, 1, 0x33, 4, 2, 0x34, 1, 2, 0x33 }, arrPk.Skip(arrPk.Length - 20));

			Assert.NotEqual(0, Run("-pk", "-c", Write("res.xml", strPackage.Replace("task2.o", "none.o")), "-o", strDir + "app.pk"));
			Assert.Contains(strDir + "res.xml:1: error: nvmresc input file not found (" + strDir + "none.o)", strOutput);
		}
	}
}
