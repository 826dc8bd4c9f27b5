/*
 * Renames the file named in the context by a case-insensitive regex replace on its full path, then
 * writes the new path back to the context. With the default pattern, C:\rec\show.dvr-ms becomes
 * C:\rec\show.wmv.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Wellenor.Common;

namespace Wellenor.Plugins
{
	[Serializable]
	public class RenameFileWithRegex : BaseAction
	{
		#region Config Options

		string _contextFile = "InputFile";

		[PluginConfigure(ConfigType.ContextInput)]
		public string ContextFile
		{
			get { return _contextFile; }
			set { _contextFile = value; }
		}

		/// <summary>
		/// [^\\]+ captures the last path segment up to the extension, and \z anchors the match at
		/// the very end of the path.
		/// </summary>
		private string _MatchExp = @"([^\\]+)dvr-ms\z";
		public string FindRegex
		{
			get { return _MatchExp; }
			set { _MatchExp = value; }
		}

		private string _ReplaceExp = @"$1wmv";
		public string ReplaceRegex
		{
			get { return _ReplaceExp; }
			set { _ReplaceExp = value; }
		}
		#endregion

		protected override string GetDescription()
		{
			return string.Format("Rename Context[\"{0}\"] using a Regex", ContextFile);
		}

		public override void Process()
		{
			try 
			{
				string  filePath = Context[ContextFile].ToString();
				// If the pattern does not match, Regex.Replace returns the path unchanged.
				string  renamedFilePath = Regex.Replace(filePath, FindRegex, ReplaceRegex, RegexOptions.IgnoreCase);
			
				// A missing file is only logged; it still counts as success, and the context keeps
				// the old path.
				if (File.Exists(filePath))
				{
					// File.Move throws if the new path already exists, and the catch turns that
					// into Success false.
					File.Move(filePath, renamedFilePath);
				
					lows.Info("File renamed from {0} to {1}", filePath, renamedFilePath);
					Context[ContextFile] = renamedFilePath;
				}
				else
					lows.Info("File {0} does not exist", filePath);
				base.Success = true;
			}
			// handle any exceptions appropriately
			catch (Exception e)
			{
				lows.Info(e.Message);
				base.Success = false;
			}
		}
	}
}
