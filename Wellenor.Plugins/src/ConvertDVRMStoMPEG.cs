/*
 * Renders a DVR-MS recording to an MPEG file through a DVRMStoMPEG graph named in Context. It uses
 * the cut file if one is set, otherwise the original input. With FinalRender set, the MPEG
 * replaces the output file's extension. Otherwise it gets a unique name in the temp directory,
 * which is stored as Context["TempMpeg"] for later steps. Any exception is logged and reported as
 * Success = false.
 */
using System;
using Wellenor.Common;

namespace Wellenor.Plugins
{
	[Serializable()]
	public class ConvertDVRMStoMPEG :BaseAction
	{

		private bool _finalRender = false;
		public bool FinalRender
		{
			get {return _finalRender;}
			set {_finalRender = value;}
		}

		protected override string GetDescription()
		{
			if (FinalRender)
				return "Convert DVR-MS file to output MPEG";
			else
				return "Convert DVR-MS file to temporary MPEG";
		}

		public override void Process()
		{
			try
			{
				DVRMStoMPEG act = new DVRMStoMPEG();
				act.GraphFile = (string)Context["Graph"] ;
				// A non-null CutDvrmsFile takes priority over InputFile.
				if (Context["CutDvrmsFile"]==null)
					act.InputFile = (string)Context["InputFile"];
				else
					act.InputFile = (string)Context["CutDvrmsFile"];

				if (FinalRender)
				{
					act.OutputFile = ChangeFileExtension((string)Context["OutputFile"],"mpg");
				}
				else
				{
					act.OutputFile = System.IO.Path.Combine(mySettings.TempDirectory,string.Format("{0}.mpg",System.Guid.NewGuid().ToString()));
					Context["TempMpeg"] = act.OutputFile;
				}
				
                // This runs before any rendering, so if it throws, the catch records failure
                // without a render being started.
                BaseSettings.CheckWriteAccess(act.OutputFile);
				
				if (Context["MultiplexorFilterGuid"]!=null)
					act.MultiplexorFilterGuid = (string)Context["MultiplexorFilterGuid"];
				if (Context["FileOutputFilterGuid"]!=null)
					act.FileOutputFilterGuid = (string)Context["FileOutputFilterGuid"];

				act.ProgressChanged +=new DVRMStoMPEG.ProgressChangedEventHandler(act_ProgressChanged);
				act.Render();
				Success = true;
			}
			catch(Exception ex)
			{
				lows.Info(ex.Message);
				Success = false;
			}

		}
	}
}
