/*
 * Static string helpers for path trimming and null defaults.
 */
using System;

namespace nvmfontc
{
	class XMLTools
	{
		public static string RemoveLastPath(string cPath, char cDelimiter)
		{
			// The search starts before the last character, so a trailing delimiter is skipped:
			// "a/b/" yields "a/".
			int i = cPath.LastIndexOf(cDelimiter, Math.Max(cPath.Length-2, 0), cPath.Length-1);
			if (i >= 0)
			{
				return cPath.Substring(0, i+1);
			}
			return "";
		}
	
		public static string CNull(string cText, string cDefault)
		{
			if (cText == null)
			{
				return cDefault;
			}
			
			return cText;
		}
	}
}
