/*
 * Sets up a console program that hands its arguments, a description and a switch string to the
 * ConsoleBase entry point, then supplies two overrides. ConsoleFunction copies the optional
 * multiplexor and file-output filter GUID switches into the shared Context hashtable. SpecificHelp
 * prints the help lines for this program's own parameters.
 */
using System;
using System.Collections;
using Wellenor.Common;

namespace Wellenor.DVRMStoMPEGConsole
{
	public class DVRMStoMPEGConsole : ConsoleBase
	{
		/// <summary>
		/// Runs the main thread in a single-threaded COM apartment.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			DVRMStoMPEGConsole console = new DVRMStoMPEGConsole();
			console.ConsoleMain(args, "Renders graph files as per GraphRenderer.exe, however does not need a graph file. A default graph is created using Cyberlink MPEG muxer. Different muxers can be specified for the default graph. Also the program can optionally strip out commercials is the resulting file is an MPEG file", "/cs /mfg /fofg");
		}

		/// <summary>
		/// Context only gains a key when its switch is present, so code reading
		/// "MultiplexorFilterGuid" or "FileOutputFilterGuid" must handle the key being absent.
		/// </summary>
		public override void ConsoleFunction(CommandLine cl, Hashtable Context)
		{
			//see if there is another multiplex filter we should use
			if (cl.Exists("/mfg="))
			{
				// The value is stored exactly as cl.Value returns it, without being parsed or
				// checked as a GUID here.
				Context["MultiplexorFilterGuid"] = cl.Value("/mfg=");
			}

			//see if we want to set the file output format
			if (cl.Exists("/fofg="))
			{
				Context["FileOutputFilterGuid"] = cl.Value("/fofg=");
			}
		}

		public override void SpecificHelp()
		{
			// Each call passes a parameter label and its description text.
			OutputHelpLineParameter("/gf= [optional]","Specfies the location of the .xgr / .grf file created in GraphEdit.exe. " + 
				"If a .grf files is specified and it used a video source file when it was designed, the video source file must be in the same folder as the .grf file." + 
				"If no file is given a default graph will be used. Cyberlink muxer and file output filter will be used by default. To specifiy other muxers and file writers use /fofg and /mfg");

			OutputHelpLineParameter("/fofg= [optional]","Specfies the GUID of the filter that will save the video data, default = Cyberlink MPEG Dump filter, 3E8868CB-5FE8-402C-AA90-CB1AC6AE3240");

			OutputHelpLineParameter("/mfg= [optional]","Specfies the GUID of the multiplexor to use, default = Cyerlink MPEG Muxer, 4DF35815-79C5-44C8-8753-847D5C9C3CF5");

			OutputHelpLineParameter("/cs [optional]","Specifies that commercials should be removed, if a graph is used the resulting file must be an MPG file");

			// The described use applies only together with /cs.
			OutputHelpLineParameter("/ntsc [optional]","If /cs and if in NTSC region then use this option.");
		}
	}
}
