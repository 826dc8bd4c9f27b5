/*
 * Renames the file in Context[ContextFile] after the title, subtitle and broadcast date found in
 * Context["MetaData"]. The chosen parts are joined with " - ", and the original directory and
 * extension are kept. Characters that Windows forbids in file names are stripped. When the target
 * name is taken, WhenFileExists picks a GUID suffix, a date suffix or deleting the existing file.
 * On success Context[ContextFile] is updated to the new path.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using System.Diagnostics;
using Microsoft.Win32;
using Wellenor.Common;

namespace Wellenor.Plugins {
	[Serializable]
	public class RenameFile : BaseAction {
		private string _contextFile = string.Empty;
		private bool _useTitle = true;
		private bool _useSubtitle = true;
		private bool _useDate = false;
		IfFileExists _ifExists = IfFileExists.AppendGuid;

		[PluginConfigure(ConfigType.File)]
		public string ContextFile {
			get { return _contextFile; }
			set { _contextFile = value; }
		}
		public bool UseTitle {
			get { return _useTitle; }
			set { _useTitle = value; }
		}
		public bool UseSubTitle {
			get { return _useSubtitle; }
			set { _useSubtitle = value; }
		}
		public bool UseDate {
			get { return _useDate; }
			set { _useDate = value; }
		}
		public IfFileExists WhenFileExists {
			get { return _ifExists; }
			set { _ifExists = value; }
		}
		
		protected override string GetDescription() {
			return string.Format("Rename file in Context[\"{0}\"]", ContextFile);
		}
		public override void Process() {			
			string filename = (string)Context[ContextFile];
			IDictionary mData = (IDictionary)Context["MetaData"];
			// Without metadata nothing is renamed and the action fails.
			if (mData == null) {
				lows.Info("No metadata to rename {0}", filename);
				Success = false;
				return;
			}
			StringBuilder sb = new StringBuilder();

			MetadataItem title = (MetadataItem)mData["Title"];
			MetadataItem subTitle = (MetadataItem)mData["WM/SubTitle"];
			MetadataItem orgDate = (MetadataItem)mData["WM/MediaOriginalBroadcastDateTime"];
			
			string tempDate = string.Empty;
			// The raw broadcast value is kept, because the date part is cut from it before the 'T'
			// further down.
			if (orgDate != null) 
				tempDate = (string)orgDate.Value;

			try {
				if (UseTitle && title != null && Convert.ToString((string) title.Value) != string.Empty) 
					sb.AppendFormat("{0};", title.Value);
				
				if (UseSubTitle && subTitle != null && Convert.ToString((string) subTitle.Value) != string.Empty) 
					sb.AppendFormat("{0};", subTitle.Value);

				if (UseDate && tempDate != string.Empty)
					sb.AppendFormat("{0};", tempDate.Substring(0, tempDate.IndexOf("T")));

				// Each part ends in ';', so the split leaves an empty last entry that the loop
				// skips: "Show;Ep 1;" gives "Show - Ep 1". With no parts selected the name is
				// empty and only the extension remains.
				string[] fnames = sb.ToString().Split(new char[] {';'});
				sb = new StringBuilder();
				for (int i = 0; i < (fnames.Length -1); i++) {
					if (i < (fnames.Length -2))
						sb.AppendFormat("{0} - ", fnames[i]);
					else
						sb.Append(fnames[i]);
				}

				// Strips characters not allowed in Windows file names from sb, which the names
				// for a taken file below are built from too.
				sb.Replace(":", "")
					.Replace(@"\", "")
					.Replace("/", "")
					.Replace("*", "")
					.Replace("?", "")
					.Replace("\"", "")
					.Replace("<", "")
					.Replace(">", "")
					.Replace("|", "");
				// Trim removes spaces left at either end, for example where a stripped character
				// stood.
				string npFilename = string.Format("{0}{1}"
					, sb.ToString().Trim()
					, Path.GetExtension(filename));
				string nFilename = Path.Combine(Path.GetDirectoryName(filename), npFilename);

				if (File.Exists(nFilename)) {
					switch (WhenFileExists) {
						case IfFileExists.AppendGuid:
							// sb still holds the stripped name without extension, so the suffix
							// lands before the extension.
							sb.AppendFormat(" - {0}"
								, Guid.NewGuid().ToString());
							npFilename = string.Format("{0}{1}", sb.ToString().Trim()
								, Path.GetExtension(filename));
							nFilename = Path.Combine(Path.GetDirectoryName(filename), npFilename);
							break;
						case IfFileExists.AppendShowDate:
							// Uses the text before the 'T', or the whole value when it has none;
							// an empty date leaves the name ending in a bare " -" after Trim.
							tempDate = tempDate.Split('T')[0];
							sb.AppendFormat(" - {0}"
								, tempDate);
							npFilename = string.Format("{0}{1}", sb.ToString().Trim()
								, Path.GetExtension(filename));
							nFilename = Path.Combine(Path.GetDirectoryName(filename), npFilename);
							break;
						case IfFileExists.Overwrite:
							// A file that already has the name is itself the target and stays.
							if (String.Compare(nFilename, filename, true) != 0)
								File.Delete(nFilename);
							break;
					}					
				}
				
				// File.Move throws if nFilename still exists, for example when the date-suffixed
				// name is taken too, and the catch then reports failure.
				File.Move(filename, nFilename);
				Context[ContextFile] = nFilename;
				Success = true;
			}
			catch (Exception err) {
				lows.Info(err.Message);
				Success = false;
			}
		}
	}
}
