/*
 * Renders characters into 1-bit glyphs and writes them, together with any fonts read from an
 * earlier font.bin, as one font.bin. DrawGlyph and AddFontFromTrueType read the public fields when
 * they are called, so each added font uses the values those fields hold at that moment. Compile
 * sets some of the fields for each font element and never resets them, so an element that omits an
 * attribute inherits the value from the element before it. Fonts build up in lstFonts in call
 * order, and only WriteOutputFontFile turns them into bytes.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using System.Xml;

namespace nvmfontc
{
	// font.bin (little-endian): u8 number of fonts; per font: u8 id, u8 width, u8 height, u16 number of glyphs,
	// then each glyph as height rows of (width+7)/8 bytes, leftmost pixel in the high bit, set = pixel on.
	class FontCompiler
	{
		public string FontName;
		public float FontSize;
		public int Width;
		public int Height;
		public int ShiftX;
		public int ShiftY;
		public FontStyle FontStyle;
		public bool UseDll = true;
		public int UseBmpToIntegrateFont = 0;//0 = none, 1 = add the bitmap's pixels, 2 = glyphs from the bitmap alone
		/// <summary>
		/// When set, a missing file is created as a strip of the drawn glyphs, and an existing file
		/// feeds UseBmpToIntegrateFont, so one run exports an editable bitmap and later runs read
		/// it back.
		/// </summary>
		public string BmpFontFile = null;

		private class NvmFont
		{
			public int Id;
			public int Width;
			public int Height;
			public List<byte[]> Glyphs = new List<byte[]>();
		}

		private List<NvmFont> lstFonts = new List<NvmFont>();

		[DllImport("gdi32", CharSet = CharSet.Unicode)]
		private static extern IntPtr CreateFont(int nHeight, int nWidth, int nEscapement, int nOrientation, int fnWeight, uint fdwItalic, uint fdwUnderline, uint fdwStrikeOut, uint fdwCharSet, uint fdwOutputPrecision, uint fdwClipPrecision, uint fdwQuality, uint fdwPitchAndFamily, string lpszFace);

		[DllImport("gdi32")]
		private static extern IntPtr SelectObject(IntPtr hdc, IntPtr hgdiobj);

		[DllImport("gdi32", CharSet = CharSet.Unicode)]
		private static extern bool TextOut(IntPtr hdc, int nXStart, int nYStart, string lpString, int cbString);

		[DllImport("gdi32")]
		private static extern bool DeleteObject(IntPtr hObject);

		public FontCompiler()
		{
			ResetFontData();
		}

		public void ResetFontData()
		{
			FontName = "Terminal";
			FontSize = 6;
			Width = 6;
			Height = 8;
			ShiftX = 0;
			ShiftY = 0;
			FontStyle = FontStyle.Regular;
		}

		public void AddFontFromTrueType(string charsFile)
		{
			NvmFont objFont = new NvmFont();
			// The id starts as the font's position in lstFonts; Compile overwrites it with the
			// config's id after this call returns.
			objFont.Id = lstFonts.Count;
			objFont.Width = Width;
			objFont.Height = Height;
			string strChars = TextCompiler.ReadChars(charsFile);
			foreach (char c in strChars)
				objFont.Glyphs.Add(DrawGlyph(c));

			if (BmpFontFile != null && !File.Exists(BmpFontFile))
			{
				using (Bitmap objBmp = new Bitmap(Width * strChars.Length, Height))
				{
					// Each glyph row takes (Width+7)/8 bytes: Width 8 gives 1 byte, and Width 10
					// gives 2 bytes with the last 6 bits unused.
					int iRowBytes = (Width + 7) / 8;
					// Glyph i sits at x = i*Width, the same offset the reading branch passes to
					// GetBits, so editing one cell changes only that character.
					for (int i = 0; i < strChars.Length; i++)
						for (int iY = 0; iY < Height; iY++)
							for (int iX = 0; iX < Width; iX++)
								objBmp.SetPixel(i * Width + iX, iY, (objFont.Glyphs[i][iY * iRowBytes + iX / 8] & (0x80 >> (iX % 8))) != 0 ? Color.Black : Color.White);
					objBmp.Save(BmpFontFile, ImageFormat.Bmp);
				}
			}
			else if (BmpFontFile != null && UseBmpToIntegrateFont != 0)
			{
				using (Bitmap objBmp = new Bitmap(BmpFontFile))
				{
					for (int i = 0; i < strChars.Length; i++)
					{
						byte[] arrBits = ImageCompiler.GetBits(objBmp, i * Width, Width, Height);
						// Mode 1 ORs the drawn pixels in, so the bitmap can only add dark pixels;
						// any other nonzero mode keeps only the bitmap's bits.
						if (UseBmpToIntegrateFont == 1)
						{
							for (int j = 0; j < arrBits.Length; j++)
								arrBits[j] |= objFont.Glyphs[i][j];
						}
						objFont.Glyphs[i] = arrBits;
					}
				}
			}

			lstFonts.Add(objFont);
		}

		// Draws a character into a Width x Height cell: through gdi32 while UseDll, else with GDI+.
		private byte[] DrawGlyph(char c)
		{
			using (Bitmap objBmp = new Bitmap(Width, Height))
			{
				using (Graphics g = Graphics.FromImage(objBmp))
				{
					g.Clear(Color.White);
					if (UseDll)
					{
						try
						{
							// A negative height asks GDI for a character height of FontSize
							// pixels; the style flags select bold weight, italic and underline,
							// and strikeout is never set.
							IntPtr hFont = CreateFont(-(int)FontSize, 0, 0, 0, (FontStyle & FontStyle.Bold) != 0 ? 700 : 400, (FontStyle & FontStyle.Italic) != 0 ? 1u : 0u, (FontStyle & FontStyle.Underline) != 0 ? 1u : 0u, 0, 1, 0, 0, 3, 0, FontName);
							IntPtr hdc = g.GetHdc();
							IntPtr hOld = SelectObject(hdc, hFont);
							TextOut(hdc, ShiftX, ShiftY, c.ToString(), 1);
							SelectObject(hdc, hOld);
							DeleteObject(hFont);
							g.ReleaseHdc(hdc);
						}
						catch (DllNotFoundException)
						{
							// If gdi32 or one of its entry points is missing, UseDll is switched
							// off for this and every later glyph, and the block below draws this
							// glyph with GDI+ in the same call.
							UseDll = false;
						}
						catch (EntryPointNotFoundException)
						{
							UseDll = false;
						}
					}
					if (!UseDll)
					{
						// Single-bit rendering leaves no grey pixels for the 0.5 brightness
						// threshold in GetBits to split.
						g.TextRenderingHint = TextRenderingHint.SingleBitPerPixelGridFit;
						using (Font objFont = new Font(FontName, FontSize, FontStyle, GraphicsUnit.Pixel))
							g.DrawString(c.ToString(), objFont, Brushes.Black, ShiftX, ShiftY, StringFormat.GenericTypographic);
					}
				}
				// Runs after the Graphics is disposed, so all drawing is already in the bitmap.
				return ImageCompiler.GetBits(objBmp, 0, Width, Height);
			}
		}

		public void AddFontFromFontFile(string fontFile)
		{
			using (BinaryReader br = new BinaryReader(File.OpenRead(fontFile)))
			{
				int iFonts = br.ReadByte();
				for (int i = 0; i < iFonts; i++)
				{
					NvmFont objFont = new NvmFont();
					objFont.Id = br.ReadByte();
					objFont.Width = br.ReadByte();
					objFont.Height = br.ReadByte();
					// Glyph size comes from each font's own width and height, so fonts of
					// different sizes in one file are read in step.
					int iGlyphs = br.ReadUInt16();
					for (int j = 0; j < iGlyphs; j++)
						objFont.Glyphs.Add(br.ReadBytes(objFont.Height * ((objFont.Width + 7) / 8)));
					lstFonts.Add(objFont);
				}
			}
		}

		public void WriteOutputFontFile(string outputFile)
		{
			using (BinaryWriter bw = new BinaryWriter(File.Create(outputFile)))
			{
				// Values are cast down to the widths the format uses; a count over 255, or over
				// 65535 glyphs, keeps only its low bits.
				bw.Write((byte)lstFonts.Count);
				foreach (NvmFont objFont in lstFonts)
				{
					bw.Write((byte)objFont.Id);
					bw.Write((byte)objFont.Width);
					bw.Write((byte)objFont.Height);
					bw.Write((ushort)objFont.Glyphs.Count);
					foreach (byte[] arrGlyph in objFont.Glyphs)
						bw.Write(arrGlyph);
				}
			}
		}

		public void Compile(string configFile, string outputFile)
		{
			string strDir = XMLTools.RemoveLastPath(configFile, Path.DirectorySeparatorChar);
			using (XmlTextReader xr = new XmlTextReader(configFile))
			{
				while (xr.Read())
				{
					if (xr.NodeType != XmlNodeType.Element || xr.Name != "font")
						continue;

					FontName = XMLTools.CNull(xr.GetAttribute("name"), FontName);
					// A missing attribute falls back to the current value, parsed back from its
					// own ToString.
					FontSize = float.Parse(XMLTools.CNull(xr.GetAttribute("size"), FontSize.ToString()));
					Width = int.Parse(XMLTools.CNull(xr.GetAttribute("width"), Width.ToString()));
					Height = int.Parse(XMLTools.CNull(xr.GetAttribute("height"), Height.ToString()));
					AddFontFromTrueType(strDir + xr.GetAttribute("chars_file"));
					// Replaces the count-based id; a font element without an id attribute gets 0.
					lstFonts[lstFonts.Count - 1].Id = int.Parse(XMLTools.CNull(xr.GetAttribute("id"), "0"));
				}
			}
			WriteOutputFontFile(outputFile);
		}
	}
}
