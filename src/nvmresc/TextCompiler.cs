using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;

namespace nvmfontc
{
	// text.bin (little-endian): u16 number of strings; u32 offset of each string from the start of the file;
	// per string: u8 font, u16 number of characters, a u16 per character (Unicode, or index in CharFile).
	class TextCompiler
	{
		public string CharFile = "";
		public bool UpdateCF = false;

		public int CompileStringTable(string configFile, string outputFile)
		{
			// With no CharFile, each character is written as its UTF-16 code.
			string strChars = CharFile == "" ? "" : ReadChars(CharFile);
			string strNewChars = "";
			Dictionary<int, byte[]> dicStrings = new Dictionary<int, byte[]>();

			using (XmlTextReader xr = new XmlTextReader(configFile))
			{
				while (xr.Read())
				{
					if (xr.NodeType != XmlNodeType.Element || xr.Name != "string")
						continue;

					int iLine = xr.LineNumber;
					int iId = int.Parse(XMLTools.CNull(xr.GetAttribute("id"), "0"));
					byte bFont = byte.Parse(XMLTools.CNull(xr.GetAttribute("font"), "0"));
					string strText = xr.ReadString();

					MemoryStream ms = new MemoryStream();
					BinaryWriter bw = new BinaryWriter(ms);
					bw.Write(bFont);
					bw.Write((ushort)strText.Length);
					foreach (char c in strText)
					{
						int iChar = c;
						if (CharFile != "")
						{
							// The search covers characters appended in this run as well, so a new
							// character used twice keeps one index.
							iChar = (strChars + strNewChars).IndexOf(c);
							if (iChar < 0)
							{
								if (!UpdateCF)
								{
									Console.WriteLine(configFile + ":" + iLine + ": error: character '" + c + "' is not in CharFile");
									// Returning here writes neither the output nor CharFile.
									return -1;
								}
								strNewChars += c;
								iChar = strChars.Length + strNewChars.Length - 1;
							}
						}
						bw.Write((ushort)iChar);
					}
					dicStrings[iId] = ms.ToArray();
				}
			}

			if (strNewChars != "")
				File.AppendAllText(CharFile, strNewChars);
			WriteTable(outputFile, dicStrings, new byte[3]);
			return 0;
		}

		// The characters of a chars file (UTF-8), line breaks left out.
		public static string ReadChars(string charsFile)
		{
			// Indices count characters without line breaks: "AB\nC" gives A = 0, B = 1, C = 2.
			return File.ReadAllText(charsFile).Replace("\r", "").Replace("\n", "");
		}

		// Writes the table of text.bin and graph.bin; an id that no entry gives gets arrEmpty.
		public static void WriteTable(string outputFile, Dictionary<int, byte[]> dicEntries, byte[] arrEmpty)
		{
			int iCount = 0;
			// The count is the highest id + 1. With no entries the file is just the 2-byte count.
			foreach (int iId in dicEntries.Keys)
				iCount = Math.Max(iCount, iId + 1);

			using (BinaryWriter bw = new BinaryWriter(File.Create(outputFile)))
			{
				bw.Write((ushort)iCount);
				// The first entry follows the count and the offset table: 3 ids give 2 + 12 = 14.
				uint uOffset = (uint)(2 + 4 * iCount);
				for (int i = 0; i < iCount; i++)
				{
					if (!dicEntries.ContainsKey(i))
						dicEntries[i] = arrEmpty;
					bw.Write(uOffset);
					uOffset += (uint)dicEntries[i].Length;
				}
				for (int i = 0; i < iCount; i++)
					bw.Write(dicEntries[i]);
			}
		}
	}
}
