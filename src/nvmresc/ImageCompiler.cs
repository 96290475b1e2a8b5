using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Xml;

namespace nvmfontc
{
	// graph.bin (little-endian): u16 number of images; u32 offset of each image from the start of the file;
	// per image: u16 width, u16 height, then height rows of (width+7)/8 bytes, leftmost pixel in the high bit, set = dark.
	class ImageCompiler
	{
		public string DefinesFile = null;
		public string DirPrefix = "";

		public void Compile(string configFile, string outputFile)
		{
			Dictionary<int, byte[]> dicImages = new Dictionary<int, byte[]>();
			StringBuilder sbDefines = new StringBuilder();

			using (XmlTextReader xr = new XmlTextReader(configFile))
			{
				while (xr.Read())
				{
					if (xr.NodeType != XmlNodeType.Element || xr.Name != "image")
						continue;

					int iId = int.Parse(XMLTools.CNull(xr.GetAttribute("id"), "0"));
					// src is appended to DirPrefix as it stands, so a directory prefix needs its
					// trailing separator.
					using (Bitmap objBmp = new Bitmap(DirPrefix + xr.GetAttribute("src")))
					{
						MemoryStream ms = new MemoryStream();
						BinaryWriter bw = new BinaryWriter(ms);
						bw.Write((ushort)objBmp.Width);
						bw.Write((ushort)objBmp.Height);
						bw.Write(GetBits(objBmp, 0, objBmp.Width, objBmp.Height));
						// A later image with the same id replaces the earlier one.
						dicImages[iId] = ms.ToArray();
					}
					if (xr.GetAttribute("name") != null)
						sbDefines.Append("#define " + xr.GetAttribute("name") + " " + iId + "\n");
				}
			}

			// An id with no image gets 4 zero bytes, read as a 0 x 0 image.
			TextCompiler.WriteTable(outputFile, dicImages, new byte[4]);
			if (DefinesFile != null)
				File.WriteAllText(DefinesFile, sbDefines.ToString());
		}

		// Packs the width x height area at (x, 0) of a bitmap: rows of (width+7)/8 bytes, leftmost pixel in the high bit, set = dark.
		public static byte[] GetBits(Bitmap objBmp, int x, int width, int height)
		{
			// A width of 10 gives 2 bytes per row, the last 6 bits of each row left clear.
			int iRowBytes = (width + 7) / 8;
			byte[] arrBits = new byte[height * iRowBytes];
			for (int iY = 0; iY < height; iY++)
			{
				for (int iX = 0; iX < width; iX++)
				{
					// GetPixel throws if x + width runs past the bitmap's right edge.
					if (objBmp.GetPixel(x + iX, iY).GetBrightness() < 0.5)
						arrBits[iY * iRowBytes + iX / 8] |= (byte)(0x80 >> (iX % 8));
				}
			}
			return arrBits;
		}
	}
}
