/*
 * Deletes the file whose path is in Context under ContextFile, which defaults to "InputFile". It
 * deletes only when AreYouSure is true and the file exists; otherwise nothing is deleted and
 * Success is still set to true.
 */
using System;
using System.IO;
using Wellenor.Common;

namespace Wellenor.Plugins
{
	[Serializable]
	public class DeleteFile : BaseAction
	{
		private string _ContextFile="InputFile";
		private Boolean _Confirm;

		[PluginConfigure(ConfigType.ContextFile)]
		public string ContextFile
		{
			get  { return _ContextFile; }
			set { _ContextFile = value; }
		}
		public Boolean AreYouSure { 
			get { return _Confirm;} 
			set { _Confirm = value; }
		}
		protected override string GetDescription()
		{
			return string.Format("Delete the file in Context[\"{0}\"]",ContextFile);
		}
		public override void Process()
		{
			try
			{
				if (AreYouSure && File.Exists((string)Context[ContextFile]))
				{
					System.GC.Collect();

					// The loop repeats until File.Delete succeeds. Each IOException is logged and
					// the path is passed to ReleaseFileHandle.Release before the next attempt. Any
					// other exception type leaves the loop and reaches the outer catch.
					while (true)
					{
						try
						{
							File.Delete((string)Context[ContextFile]);
							break;
						}
						catch (IOException ioe)
						{
							lows.Info(ioe.Message);
							ReleaseFileHandle.Release((string)Context[ContextFile]);
						}
					}
				}
				Success=true;
			}
			catch (Exception e)
			{
				lows.Info(e.Message);
				Success=false;
			}
		}
	}
}
