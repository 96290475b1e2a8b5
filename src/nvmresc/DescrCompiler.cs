using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;

namespace nvmfontc
{
	// desc.bin: u8 file id of the app; u8 number of entries; per entry: u8 tbl_id, u8 mpx, u8 file_id.
	class DescrCompiler
	{
		public int Compile(string configFile, string outputFile)
		{
			byte bAppId = 0;
			List<byte[]> lstEntries = new List<byte[]>();

			using (XmlTextReader xr = new XmlTextReader(configFile))
			{
				while (xr.Read())
				{
					if (xr.NodeType != XmlNodeType.Element)
						continue;

					// Both file_id attributes are hex ("21" gives 0x21), while tbl_id and mpx are
					// decimal. A missing mpx counts as 0.
					if (xr.Name == "app")
						bAppId = Convert.ToByte(xr.GetAttribute("file_id"), 16);
					else if (xr.Name == "file")
						lstEntries.Add(new byte[] { byte.Parse(xr.GetAttribute("tbl_id")), byte.Parse(XMLTools.CNull(xr.GetAttribute("mpx"), "0")), Convert.ToByte(xr.GetAttribute("file_id"), 16) });
				}
			}

			File.WriteAllBytes(outputFile, GetDescriptor(bAppId, lstEntries));
			return 0;
		}

		// The bytes of desc.bin.
		public static byte[] GetDescriptor(byte bAppId, List<byte[]> lstEntries)
		{
			// The entry count is a single byte, so 256 entries would be written as 0.
			List<byte> lstBytes = new List<byte> { bAppId, (byte)lstEntries.Count };
			foreach (byte[] arrEntry in lstEntries)
				lstBytes.AddRange(arrEntry);
			return lstBytes.ToArray();
		}
	}
}
