/*
 * Replaces the file named by Context[ReplaceContext] with the file named by
 * Context[TargetContext]. The target is moved into DestinationPath under the replaced file's base
 * name and its own lower-cased extension. It is staged under a .tmp name until the old file has
 * been deleted. Afterwards, companion files of the replaced file with the extensions listed in
 * CleanupExt are removed.
 */
using System;
using System.IO;

using Wellenor.Common;

namespace Wellenor.Plugins {
	[Serializable]
	public class ReplaceSageTvFile: BaseAction {
		private string _replaceContext = "InputFile";
		private string _targetContext = "OutputFile";
		private string _destinationPath;
	    private string _cleanupFileExt = ".edl;.txt";

		[PluginConfigure(ConfigType.File)]
		public string ReplaceContext {
			get { return _replaceContext; }
			set { _replaceContext = value; }
		}
		[PluginConfigure(ConfigType.File)]
		public string TargetContext {
			get { return _targetContext; }
			set { _targetContext = value; }
		}
		[PluginConfigure(ConfigType.Directory)]
		public string DestinationPath {
			get { return _destinationPath; }
			set { _destinationPath = value; }
		}

		[PluginConfigure("Cleanup Ext", ConfigType.String)]
		public string CleanupExt {
			get { return _cleanupFileExt; }
			set { _cleanupFileExt = value; }
		}

		protected override string GetDescription() {
			return "ReplaceSageTvFile";
		}
		public override void Process() {
			try {
				string sourceFile = (string)Context[TargetContext];
				string replaceFile = (string)Context[ReplaceContext];
				// Replacing show.mpg with out.AVI gives DestinationPath\show.avi.
				string destFile = Path.Combine(DestinationPath, string.Format("{0}{1}", Path.GetFileNameWithoutExtension(replaceFile), Path.GetExtension(sourceFile).ToLower()));

				string tmpFile = Path.ChangeExtension(destFile, ".tmp");

				lows.Info(@"Move {0} to {1}"
					, sourceFile, tmpFile);
				// Staging under .tmp lets this step succeed even when destFile is the same path as
				// replaceFile, which still exists at this point.
				File.Move(sourceFile, tmpFile);
				System.Threading.Thread.Sleep(100);

				lows.Info(@"Delete {0}"
					, replaceFile);
				File.Delete(replaceFile);

				lows.Info(@"Rename tmp file {0} to {1}"
					, tmpFile, destFile);
				File.Move(tmpFile, destFile);
			    string sName;
			    // CleanupExt accepts ';' or ',' as separators and ignores empty entries; each
			    // extension replaces that of the replaced file's path.
			    foreach (string ext in CleanupExt.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)) 
                {
			        sName =  Path.ChangeExtension(replaceFile, ext);
			        if (File.Exists(sName))
			            File.Delete(sName);
			    }
				
				Success = true;
			}
			catch (Exception e) {
				lows.Info("Error: {0}", e.Message);
			}
		}
	}
}
