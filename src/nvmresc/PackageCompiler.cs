/*
 * Builds a package from the elements inside <package>: each one is checked to exist, text sources
 * are first compiled to a .bin beside them, and every file goes through AddFile. lstFiles and
 * lstIds are parallel lists with one slot per distinct file, and lstEntries holds descriptor rows
 * that point into them by index. None of the three lists is cleared, so an instance serves a
 * single Compile. Pending ids are filled in after parsing, and the descriptor is appended as the
 * last file.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;

namespace nvmfontc
{
	// app.pk (little-endian): u8 number of files; per file: u8 file_id, u32 size, the file's bytes.
	// The files of <package> in element order, then the descriptor (desc.bin layout) as file FE.
	class PackageCompiler
	{
		private List<string> lstFiles = new List<string>();
		private List<int> lstIds = new List<int>();//-1 = next free id from 0x31
		private List<int[]> lstEntries = new List<int[]>();//tbl_id, mpx, index in lstFiles

		public int Compile(string configFile, string outputFile)
		{
			string strDir = XMLTools.RemoveLastPath(configFile, Path.DirectorySeparatorChar);
			using (XmlTextReader xr = new XmlTextReader(configFile))
			{
				xr.ReadToFollowing("package");
				int iDepth = xr.Depth;
				// Comparing against the package element's depth ends the loop at its end tag, so
				// elements after </package> are never read.
				while (xr.Read() && xr.Depth > iDepth)
				{
					if (xr.NodeType != XmlNodeType.Element)
						continue;

					string strFile = strDir + xr.GetAttribute("file_name");
					if (xr.Name == "text")
					{
						string strSrc = strDir + xr.GetAttribute("src");
						string strFont = strDir + xr.GetAttribute("font");
						int iLang = int.Parse(XMLTools.CNull(xr.GetAttribute("lang"), "0"));
						TextCompiler objTC = new TextCompiler();
						// Without chars_file, the font path with its extension changed to .def is
						// used, so font.bin gives font.def.
						objTC.CharFile = strDir + XMLTools.CNull(xr.GetAttribute("chars_file"), Path.ChangeExtension(xr.GetAttribute("font"), ".def"));
						if (!Exists(strSrc, configFile, xr) || !Exists(strFont, configFile, xr) || !Exists(objTC.CharFile, configFile, xr))
							return -1;
						int iRet = objTC.CompileStringTable(strSrc, Path.ChangeExtension(strSrc, ".bin"));
						if (iRet < 0)
							return iRet;
						// The compiled table goes under table 4 and its font under table 1, both
						// with the language as mpx; a font shared by several languages is packed
						// once but listed once per language.
						AddFile(Path.ChangeExtension(strSrc, ".bin"), -1, 4, iLang);
						AddFile(strFont, -1, 1, iLang);
					}
					else if (!Exists(strFile, configFile, xr))
						return -1;
					else if (xr.Name == "app")
						AddFile(strFile, 0x02, -1, 0);
					else if (xr.Name == "ui")
						AddFile(strFile, 0x21, 7, 0);
					else if (xr.Name == "grp")
						AddFile(strFile, 0x06, 3, 0);
					else if (xr.Name == "file")
						AddFile(strFile, xr.GetAttribute("file_id") == null ? -1 : Convert.ToInt32(xr.GetAttribute("file_id"), 16), int.Parse(XMLTools.CNull(xr.GetAttribute("tbl_id"), "-1")), int.Parse(XMLTools.CNull(xr.GetAttribute("mpx"), "0")));
				}
			}

			int iNextId = 0x31;
			for (int i = 0; i < lstIds.Count; i++)
			{
				if (lstIds[i] < 0)
				{
					// Contains checks every id, including fixed ones later in the list, so an
					// assigned id never collides: if a file_id takes 0x31, pending files start at
					// 0x32.
					while (lstIds.Contains(iNextId))
						iNextId++;
					lstIds[i] = iNextId;
				}
			}

			List<byte[]> lstDesc = new List<byte[]>();
			foreach (int[] arrEntry in lstEntries)
				lstDesc.Add(new byte[] { (byte)arrEntry[0], (byte)arrEntry[1], (byte)lstIds[arrEntry[2]] });

			List<byte[]> lstData = lstFiles.ConvertAll(File.ReadAllBytes);
			// The descriptor's app id is always 0x02 here; adding 0xFE keeps lstIds aligned with
			// lstData.
			lstData.Add(DescrCompiler.GetDescriptor(0x02, lstDesc));
			lstIds.Add(0xFE);

			using (BinaryWriter bw = new BinaryWriter(File.Create(outputFile)))
			{
				bw.Write((byte)lstData.Count);
				for (int i = 0; i < lstData.Count; i++)
				{
					bw.Write((byte)lstIds[i]);
					bw.Write((uint)lstData[i].Length);
					bw.Write(lstData[i]);
				}
			}
			return 0;
		}

		// Packs a file once, however often it is named, and lists it in the descriptor where it has a table.
		private void AddFile(string strFile, int iFileId, int iTblId, int iMpx)
		{
			string strFullName = Path.GetFullPath(strFile);
			// Full paths turn two spellings of one file into a single entry; a repeat keeps the id
			// from the first call.
			if (!lstFiles.Contains(strFullName))
			{
				lstFiles.Add(strFullName);
				lstIds.Add(iFileId);
			}
			if (iTblId >= 0)
				lstEntries.Add(new int[] { iTblId, iMpx, lstFiles.IndexOf(strFullName) });
		}

		private static bool Exists(string strFile, string configFile, XmlTextReader xr)
		{
			if (File.Exists(strFile))
				return true;
			Console.WriteLine(configFile + ":" + xr.LineNumber + ": error: nvmresc input file not found (" + strFile + ")");
			return false;
		}
	}
}
