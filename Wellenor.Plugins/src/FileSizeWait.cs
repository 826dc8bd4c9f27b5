/*
 * Blocks until the file named in Context[ContextFile] has gone WaitTime seconds without growing.
 * It polls the file length and sleeps for the time left before the current deadline. Success is
 * set once the wait ends, or set false if reading the file throws.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization.Formatters.Soap;
using Microsoft.Win32;

using babgVant.DvrmsToolbox.Shared;
using Wellenor.Common;

namespace Wellenor.Plugins {
	[Serializable]
	public class FileSizeWait : BaseAction {
		private string _contextFile = "InputFile";
		private int _waitTime = 30;

		public string WaitTime {
			get { return _waitTime.ToString(); }
			// Stored as a string for configuration; a non-numeric value makes Convert.ToInt32
			// throw FormatException.
			set { _waitTime = Convert.ToInt32(value); }
		}
		[PluginConfigure(ConfigType.File)]
		public string ContextFile {
			get { return _contextFile; }
			set { _contextFile = value; }
		}

		protected override string GetDescription() {
			return string.Format("Wait until the file size hasn't changed for {0} seconds", _waitTime);
		}
		public override void Process() {
			try {
				long fSize = 0;
				DateTime fTime = DateTime.MinValue;
				string cFile = (string)Context[ContextFile];
				while (true) {
					FileInfo f = new FileInfo(cFile);
					// Only growth resets the deadline: with WaitTime 30, growth seen at 10s moves
					// the end to 40s. An empty file never passes this test, so fTime stays
					// MinValue and the loop ends on the first check.
					if (f.Length > fSize) {
						fSize = f.Length;
						fTime = DateTime.Now;
						lows.Info("File size changed: {0}", fSize);
					}

					DateTime endTime = fTime.AddSeconds(_waitTime);
					TimeSpan ts = endTime - DateTime.Now;
					if (ts.TotalSeconds <= 0) 
						break;

					lows.Info("Wait {0} seconds", ts.TotalSeconds);
										
					System.Threading.Thread.Sleep(Convert.ToInt32((ts.TotalSeconds * 1000)));						
				}

				Success = true; 		// Let's start working!
				lows.Info("Done waiting");
			}
			catch (Exception e) {
				lows.Info("Error: {0}", e.Message);
				Success = false;
			}

			return;
		}
	}
}
