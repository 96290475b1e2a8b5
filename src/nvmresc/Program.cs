/*
 * Command-line entry point for the resource compiler. The first argument picks a mode (font, text,
 * image, descriptor or package). A loop then reads every argument, setting local flags and
 * properties on a shared FontCompiler. If a required option is missing or anything was
 * unrecognised, it prints help for the chosen mode and returns 1. Otherwise it runs the compiler
 * for that mode. Errors are printed as "file:line: error: message" and return 1, negative compiler
 * results are passed through, and all other runs return 0.
 */
using System;
using System.IO;
using System.Drawing;
using System.Xml;
using System.Threading;
using System.Globalization;

namespace nvmfontc
{
	class Program
	{
        /// <summary>
        /// Printed as the first line of every help output.
        /// </summary>
        private const string AppVersion = "nvmresc v3.60";

		/// <summary>
		/// Set by -debug. In font mode with TrueType generation it makes Main report whether the
		/// DLL path was used.
		/// </summary>
		public static bool DebugMode = false;

		private static int Main(string[] args)
        {
			// Created before parsing because font options such as -f, -s, -n and -a act on this
			// object while the arguments are read.
			FontCompiler objFontC = new FontCompiler();
			string outputFile = "";
			string configFile = "";
			bool printHelp = false;
			bool addTrueTypeFont = false;
			bool genFontFile = false;
			bool addFont = false;
			bool genDefinesFile = false;
			int iKind = 0;//0 = none, 1 = Font, 2 = Text, 3 = Image, 4 = Descr, 5 = Package
			string strDirPrefix = "";
		    string charsFileFont = "";
            bool updChars = false;
		    
            //set culture info with "." as decimal separator
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            // With both cultures set to en-US, double.Parse in GetNumOption reads "-s 6.5" as 6.5
            // on any system locale.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");

			// check for parameters
			if (args.Length < 1)
			{
				// With no arguments iKind stays 0, so the generic usage listing is shown.
				printHelp = true;
			}
			else
			{
				// Only args[0] sets the mode. The loop below meets this token again and treats it
				// as a no-op.
				if (args[0] == "-font")
					iKind = 1;
				else if (args[0] == "-text")
					iKind = 2;
				else if (args[0] == "-image")
					iKind = 3;
				else if (args[0] == "-desc")
					iKind = 4;
                else if (args[0] == "-pk")
                    iKind = 5;
				else
					printHelp = true;

				// Every working call needs a mode plus at least one option and value. "nvmresc
				// -image" alone therefore prints the image-specific help, because iKind is already
				// 3.
				if (args.Length < 3)
					printHelp = true;
			}
			
			//iterate through parameters
			for(int ixPar=0; ixPar<args.Length; )
			{
				// ixPar advances past the option here. Options that take a value consume the next
				// argument with a second ixPar++. If that value is missing, GetStringOption
				// returns "" and the loop ends.
				switch(args[ixPar++])
				{
					case "-help":
					    printHelp = true;
					    break;

					case "?":
					    printHelp = true;
					    break;

					case "-o":
						// An absent or empty value leaves outputFile as "", which later forces
						// help.
						outputFile = GetStringOption(args, ixPar++);
						break;

					case "-c":
						configFile = GetStringOption(args, ixPar++);
						break;

					case "-f":
						// -f, -s, -w and -h all mark genFontFile. In font mode this makes
						// configFile be read as a TrueType font definition rather than compiled as
						// XML.
						objFontC.FontName = GetStringOption(args, ixPar++);
						genFontFile = true;
						addTrueTypeFont = true;
						break;

					case "-s":
						// GetNumOption returns 0 for a missing or unparsable value, so "-s abc"
						// sets FontSize to 0 without any error.
						objFontC.FontSize = (float)GetNumOption(args, ixPar++);
						genFontFile = true;
						addTrueTypeFont = true;
						break;

					case "-w":
						objFontC.Width = (int)GetNumOption(args, ixPar++);
						genFontFile = true;
						addTrueTypeFont = true;
						break;

					case "-h":
						objFontC.Height = (int)GetNumOption(args, ixPar++);
						genFontFile = true;
						addTrueTypeFont = true;
						break;

					case "-sx":
						objFontC.ShiftX = (int)GetNumOption(args, ixPar++);
						break;

					case "-sy":
						objFontC.ShiftY = (int)GetNumOption(args, ixPar++);
						break;

					case "-b":
						// The style options assign rather than combine, so the last one wins: "-b
						// -i" gives Italic only.
						objFontC.FontStyle = FontStyle.Bold;
						break;

					case "-i":
						objFontC.FontStyle = FontStyle.Italic;
						break;

					case "-u":
						objFontC.FontStyle = FontStyle.Underline;
						break;

					case "-lowdetails":
						// Turns off UseDll, which the debug report in font mode shows as "DLL was
						// NOT used."
						objFontC.UseDll = false;
						break;

					case "-n":
						// This uses configFile as it stands at this point, so -c must appear
						// before -n. Clearing printHelp cancels earlier help requests, and the
						// reset lets later -f/-s/-w/-h options describe the next font. genFontFile
						// is cleared so that, unless a later font option sets it again, font mode
						// only writes the fonts already added.
						objFontC.AddFontFromTrueType(configFile);
						printHelp = false;
						genFontFile = false;
						addTrueTypeFont = true;
						addFont = true;

						objFontC.ResetFontData();

						break;

	                case "-cf":
                        // Passed to TextCompiler.CharFile in text mode only.
                        charsFileFont = GetStringOption(args, ixPar++);
	                    break;

	                case "-updcf":
	                    updChars = true;
	                    break;
	                    
	                case "-CustomFont":
    	                // Sets the same variable as -cf, so whichever of the two comes later wins.
    	                charsFileFont = "font0.def";
	                    break;
	                        
					case "-a":
						// Adds a font immediately and sets addFont, so font mode writes the
						// collected fonts instead of compiling configFile.
						objFontC.AddFontFromFontFile(GetStringOption(args, ixPar++));
						addTrueTypeFont = true;
						addFont = true;
						break;

					case "-debug":
						DebugMode = true;
						break;
					
					case "-bmpintegrate":
						// Value 1 here and 2 for -bmp. Any non-zero value makes font mode set
						// BmpFontFile next to the output file.
						objFontC.UseBmpToIntegrateFont = 1;
						addTrueTypeFont = true;
						break;

					case "-bmp":
						objFontC.UseBmpToIntegrateFont = 2;
						addTrueTypeFont = true;
						break;

					case "-d":
						genDefinesFile = true;
						break;

					case "-p":
						// Passed only to ImageCompiler.DirPrefix.
						strDirPrefix = GetStringOption(args, ixPar++);
						break;

					// Mode tokens are accepted anywhere so they do not fall into default. Only a
					// mode given as args[0] actually sets iKind.
					case "-text":
						break;

					case "-desc":
						break;

					case "-font":
						break;

					case "-image":
						break;

                    case "-pk":
                        break;
						
					default:
						// Any unknown token, including a stray value after a flag that takes none,
						// triggers help.
						printHelp = true;
						break;
				}
			}
			
			// Both -c and -o are required in every mode, so a run without them always ends in
			// help.
			if (configFile == "" || outputFile == "")
			{
				printHelp = true;
			}
			
			if (printHelp)
			{
                
                Console.WriteLine(AppVersion);
                
				// Help depends on iKind, so an unknown first argument or no arguments gives the
				// mode list.
				if (iKind == 0)
				{
					Console.WriteLine("usage: nvmresc (-font | -text | -image | -desc | -pk)");
					Console.WriteLine("");
					Console.WriteLine("-font to compile font file.");
					Console.WriteLine("-text to compile string table file.");
					Console.WriteLine("-desc to compile descriptor file.");
					Console.WriteLine("-image to compile images.");
                    Console.WriteLine("-pk to create a pk file.");
					Console.WriteLine();
					Console.WriteLine("To get specific help for one of the option use: nvmresc <mode_option>");
					Console.WriteLine("E.g. to get help for image option: nvmresc -image");
				}
				else if (iKind == 1)
				{
					Console.WriteLine("usage: -font -c resources.xml -o font.bin");
					Console.WriteLine("");
					Console.WriteLine("-c resources.xml is the file that define the fonts to be included.");
					Console.WriteLine("-o font.bin      is the output binary file that will be generated.");
					Console.WriteLine();
					Console.WriteLine("The resources.xml file will look like this:");
					Console.WriteLine("<resources>");
					Console.WriteLine("  <font_list>");
					Console.WriteLine("    <font id=\"0\" chars_file=\"Font0_we.def\" name=\"Terminal\" size=\"6\" width=\"6\" height=\"8\" />");
					Console.WriteLine("    <font id=\"1\" chars_file=\"Font0_we.def\" name=\"Terminal\" size=\"12\" width=\"12\" height=\"16\" />");
					Console.WriteLine("  </font_list>");
					Console.WriteLine("</resources>");
					Console.WriteLine("");
				}
				else if (iKind == 2)
				{
					Console.WriteLine("usage: -text -c resources.xml -o text.bin");
					Console.WriteLine("");
					Console.WriteLine("-c resources.xml is the file generated by the compiler, that must be processed.");
					Console.WriteLine("-o text.bin      is the output binary file that will be generated.");
					Console.WriteLine("-cf font0.def    is the font description file (e.g. font0.def).");
					Console.WriteLine("-updcf           update the font description file on exit with new characters required.");
					Console.WriteLine("-CustomFont      will use default custom font file (font0.def).");
					Console.WriteLine();
					Console.WriteLine("The resources.xml file will look like this:");
					Console.WriteLine("<resources>");
					Console.WriteLine("  <string_table>");
					Console.WriteLine("    <string id=\"0\" font=\"0\">Main Menu</string>");
					Console.WriteLine("    <string id=\"1\">Setpoint</string>");
					Console.WriteLine("  </string_table>");
					Console.WriteLine("</resources>");
					Console.WriteLine("");
				}
				else if (iKind == 3)
				{
					Console.WriteLine("usage: -image [-d] -c resources.xml -o graph.bin");
					Console.WriteLine("");
					Console.WriteLine("-c resources.xml is the file that define the images to be included.");
					Console.WriteLine("-o graph.bin     is the output binary file that will be generated.");
					Console.WriteLine("-d               generate also the defines file (AGF_resources.c).");
					Console.WriteLine("-p <path>        Directory prefix for all image file (added to src attribute of each image).");
					Console.WriteLine();
					Console.WriteLine("The resources.xml file will look like this:");
					Console.WriteLine("<resources>");
					Console.WriteLine("  <image_list>");
					Console.WriteLine("    <image id=\"0\" src=\"alarm24.bmp\" name=\"imgALARM\" />");
					Console.WriteLine("    <image id=\"1\" src=\"service24.bmp\" />");
					Console.WriteLine("  </image_list>");
					Console.WriteLine("</resources>");
					Console.WriteLine("");
				}
				else if (iKind == 4)
				{
					Console.WriteLine("usage: -desc -c resources.xml -o desc.bin");
					Console.WriteLine("");
					Console.WriteLine("-c resources.xml is the file that define the images to be included.");
					Console.WriteLine("-o desc.bin     is the output binary file that will be generated.");
					Console.WriteLine();
					Console.WriteLine("The resources.xml file will look like this:");
					Console.WriteLine("<resources>");
					Console.WriteLine("  <descriptor_file>");
					Console.WriteLine("    <app file_id=\"02\" file_name=\"app.o\" />");
					Console.WriteLine("    <file tbl_id=\"1\" mpx=\"0\" file_id=\"01\" file_name=\"font.bin\" />");
					Console.WriteLine("    <file tbl_id=\"3\" mpx=\"0\" file_id=\"06\" file_name=\"graph.bin\" />");
					Console.WriteLine("    <file tbl_id=\"4\" mpx=\"1\" file_id=\"04\" file_name=\"text.bin\" />");
					Console.WriteLine("    <file tbl_id=\"7\" mpx=\"0\" file_id=\"21\" file_name=\"MMI.o\" />");
					Console.WriteLine("    <file tbl_id=\"6\" mpx=\"0\" file_id=\"06\" file_name=\"graph.bin\" />");
					Console.WriteLine("    <file tbl_id=\"4\" mpx=\"2\" file_id=\"12\" file_name=\"text_EN.bin\" />");
					Console.WriteLine("  </descriptor_file>");
					Console.WriteLine("</resources>");
					Console.WriteLine("");
				}
                else if (iKind == 5)
                {
                    Console.WriteLine("usage: -pk -c resources.xml -o app.pk");
                    Console.WriteLine("");
                    Console.WriteLine("-c resources.xml is the file that define the images to be included.");
                    Console.WriteLine("-o app.pk        is the output binary file that will be generated.");
                    Console.WriteLine();
                    Console.WriteLine("The description file is generated automatically using information in package section.");
                    Console.WriteLine("The resources.xml file will look like this:");
                    Console.WriteLine("<resources>");
                    Console.WriteLine("  <package>");
                    Console.WriteLine("    <app file_name=\"main.o\" />");
                    Console.WriteLine("    <ui  file_name=\"useri.o\" />");
                    Console.WriteLine("    <grp file_name=\"graph.bin\" />");
                    Console.WriteLine("    <file tbl_id=\"1\" mpx=\"0\" file_id=\"01\" file_name=\"font.bin\" />");
                    Console.WriteLine("    <file file_id=\"22\" file_name=\"task2.o\" />");
                    Console.WriteLine("    <text lang=\"1\" src=\"text_EN.rc\" font=\"font_WE.bin\" />");
                    Console.WriteLine("    <text lang=\"2\" src=\"text_IT.rc\" font=\"font_WE.bin\" />");
                    Console.WriteLine("    <text lang=\"3\" src=\"text_RU.rc\" font=\"font_RU.bin\" chars_file=\"font0.def\" />");
                    Console.WriteLine("  </package>");
                    Console.WriteLine("</resources>");
                    Console.WriteLine("");
                    Console.WriteLine("- mpx and lang attribute have the same meaning.");
        			Console.WriteLine("- file_id is specified as 2 hex digits.");
        			Console.WriteLine("- if file_id is not specified, the next free id from 0x31 is used.");
        			Console.WriteLine("- for special tags (e.g. <app>) a predefined file_id will be used.");
        			Console.WriteLine("- file_name, when specified, must refer to an existing file.");
                    Console.WriteLine("- the <text> tag will compile the string table file specified in src,");
                    Console.WriteLine("    using the font characters specified in chars_file.");
                    Console.WriteLine("    If chars_file is not specified, will use the font name with .def extension.");
                    Console.WriteLine("");
                }
				Console.WriteLine("");
				
				// Help always returns 1, including help asked for with -help or "?".
				return 1;
			}

			// Checked only after help, so a missing file is reported in the same "file:line:
			// error:" form as compile errors.
			if (!File.Exists(configFile))
			{
				Console.WriteLine(configFile + ":0: error: nvmresc input file not found (" + configFile + ")");
				return 1;
			}

			try
			{
				// Text mode returns from here. Negative results from CompileStringTable pass
				// through as the exit code and anything else becomes 0.
				if (iKind == 2)
				{
					TextCompiler objTC = new TextCompiler();
					objTC.CharFile = charsFileFont;
				    objTC.UpdateCF = updChars;
					int iRet = objTC.CompileStringTable(configFile, outputFile);
					if (iRet < 0)
						return iRet;
					else
						return 0;
				}

				if (iKind == 1)
				{
					// There are three exclusive font paths. genFontFile builds from TrueType
					// options. addFont only writes fonts collected by -n or -a. With no
					// TrueType-related option, configFile is compiled as XML. If only -bmp or
					// -bmpintegrate is given, none of these runs and Main returns 0.
					if (genFontFile)
					{
						if (objFontC.UseBmpToIntegrateFont != 0)
						{
							FileInfo fi = new FileInfo(outputFile);
							// The BMP path uses the full output path with its extension changed:
							// "-o out/font.bin" gives an absolute ".../out/font.bmp".
							objFontC.BmpFontFile = Path.ChangeExtension(fi.FullName, ".bmp");
						}
						
						// configFile is read as the font source here, using the properties set by
						// -f/-s/-w/-h, and all accumulated fonts are then written.
						objFontC.AddFontFromTrueType(configFile);
						objFontC.WriteOutputFontFile(outputFile);
						
						if (DebugMode)
						{
							if (objFontC.UseDll)
							{
								Console.WriteLine("DLL was used.");
							}
							else
							{
								Console.WriteLine("DLL was NOT used.");
							}
						}
					}
					else if (addFont)
						objFontC.WriteOutputFontFile(outputFile);
					else if (!addTrueTypeFont)
						objFontC.Compile(configFile, outputFile);
				}
				else if (iKind == 3)
				{
					ImageCompiler objIC = new ImageCompiler();
					if (genDefinesFile)
					{
						// The defines file always goes in the output file's directory under a
						// fixed name, whatever -p says.
						objIC.DefinesFile = Path.Combine(new FileInfo(outputFile).DirectoryName, "AGF_resources.c");
					}
					objIC.DirPrefix = strDirPrefix; 
					objIC.Compile(configFile, outputFile);
				}

				else if (iKind == 4)
				{
					// Same exit-code rule as text mode: negative results pass through and anything
					// else becomes 0.
					DescrCompiler objDC = new DescrCompiler();
					int iRet = objDC.Compile(configFile, outputFile);
					if (iRet < 0)
						return iRet;
					else
						return 0;
				}

                else if (iKind == 5)
                {
                    // Same exit-code rule as text and descriptor modes.
                    PackageCompiler objPC = new PackageCompiler();
                    int iRet = objPC.Compile(configFile, outputFile);
                    if (iRet < 0)
                        return iRet;
                    else
                        return 0;
                }
			}
			catch (XmlException ex)
			{
				// XML errors report their own line number against configFile, even when they come
				// from another file read by a compiler.
				Console.WriteLine(configFile + ":" + ex.LineNumber + ": error: " + ex.Message);
				return 1;
			}
			catch (Exception ex)
			{
				Console.WriteLine(configFile + ":0: error: " + ex.Message);
				return 1;
			}
			
			// Reached by font and image modes, which report failures only through exceptions.
			return 0;
		}

		/// <summary>
		/// Returns "" when the index is past the end, so a trailing option with no value reads as
		/// empty. A value wrapped in double quotes has them removed: "\"My Font\"" becomes My Font.
		/// </summary>
		private static string GetStringOption(string[] args, int iIndex)
		{
			if (iIndex < args.Length)
			{
				string strInd = args[iIndex];
				if (strInd.StartsWith("\"") && strInd.EndsWith("\""))
				{
					strInd = strInd.Substring(1, strInd.Length-2);
				}

				return strInd;
			}
			
			return "";
		}
		
		/// <summary>
		/// The catch-all covers both an index past the end and text that is not a number, and both
		/// return 0. Parsing follows the current culture, which Main sets to en-US.
		/// </summary>
		private static double GetNumOption(string[] args, int iIndex)
		{
			try
			{
				return double.Parse(args[iIndex]);
			}
			catch
			{
				return 0;
			}
		}
	}
}
