/*
 * Deletes every file in the configured temp directory through lows.DirectoryDeleteFiles. Success
 * records the outcome, and any exception is logged by its message instead of escaping.
 */
using System;
using System.Xml.Serialization;
using System.Diagnostics;
using Microsoft.Win32;
using Wellenor.Common;

namespace Wellenor.Plugins {
	[Serializable]
	public class Cleanup : BaseAction {
		protected override string GetDescription() {
			return string.Format("Delete files from {0}", mySettings.TempDirectory);
		}
		public override void Process() {
			try {
				lows.DirectoryDeleteFiles(mySettings.TempDirectory);			
				Success = true;
			}
			catch (Exception err) {
				lows.Info(err.Message);
				Success = false;
			}
		}
	}
}
