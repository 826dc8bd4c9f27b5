/*
 * Remuxes the input into an MPEG-2 program stream with the bundled ffmpeg, copying the video and
 * audio streams without re-encoding. The output path gets an .mpg extension and is written back to
 * the context before ffmpeg runs, and Success takes the result of RunExternal.Run.
 */
using System;
using System.IO;

using Wellenor.Common;

namespace Wellenor.Plugins
{
	[Serializable]
	public class Ffmpeg : BaseAction
	{
		#region Config Options

		string _inputFile = "InputFile";
		[PluginConfigure(ConfigType.ContextInput)]
		public string InputFile
		{
			get { return _inputFile; }
			set { _inputFile = value; }
		}

		string _outputFile = "OutputFile";
		[PluginConfigure(ConfigType.ContextInput)]
		public string OutputFile
		{
			get { return _outputFile; }
			set { _outputFile = value; }
		}
		#endregion

		protected override string GetDescription()
		{
			return string.Format("Convert Dvr-ms files with ffmpeg");
		}

		public override void Process()
		{
			BaseSettings settings = new BaseSettings();

			// The executable is looked up under InstallDir; if it is missing, Success is false and
			// the context is left unchanged.
			string ffmpegApp = Path.Combine(settings.InstallDir, "Applications\\Ffmpeg\\ffmpeg_MPGMUX.exe");

			if (File.Exists(ffmpegApp))
			{
				string inFile = (string)Context[InputFile];
				string outFile = (string)Context[OutputFile];
				// The context gets the new .mpg path even if the input file turns out to be
				// missing below.
				outFile = ChangeFileExtension(outFile,"mpg");
				Context[OutputFile] = outFile;

				if (File.Exists(inFile))
				{
					RunExternal copyExe = new RunExternal();
					copyExe.Context = Context;
					// Error output is read only when progress is shown.
					if (!(bool)Context["HideProgress"])
					{
						copyExe.ReadError	= true;
					}
					// -y makes ffmpeg overwrite an existing output file.
					base.Success = copyExe.Run(ffmpegApp,
						string.Format("-y -i \"{0}\" -vcodec copy -acodec copy -f dvd \"{1}\"",inFile , outFile));
				}
				else
				{
					lows.Info("Could not locate file: {0}", inFile);
					base.Success = false;
				}
			}
			else
			{
				lows.Info("Could not locate Ffmpeg");
				base.Success = false;
			}

		}

	}
}
