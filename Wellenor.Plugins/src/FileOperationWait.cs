/*
 * Moves, copies, deletes or recycles the file named by a context entry, or tests whether it
 * exists, retrying until the step succeeds or a time limit passes. Process first expands %name%
 * tokens in the destination, from the context and then from the metadata. It returns at once when
 * the file is missing and otherwise loops over attempts. Each successful move, copy, delete or
 * recycle also applies the same operation to same-named files beside the source through
 * CleanupArtifacts, and the context entry is rewritten with the result.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.VisualBasic.FileIO;

using Wellenor.Common;

namespace Wellenor.Plugins
{
	/// <summary>
	/// Exists and NotExists only test the file; the other members change it.
	/// </summary>
	public enum FileOp
	{
		Move,
		Copy,
		Delete,
		MoveToRecycleBin,
        Exists,
        NotExists
	}

	/// <summary>
	/// Performs a file operation and retries until it succeeds
	/// </summary>
	[Serializable]
	public class FileOperationWait : BaseAction
    {
        private string _ContextFile = "OutputFile";
		private string _destinationPath;
		private FileOp _whatOperation;
        /// <summary>
        /// Pause after a failed attempt, in seconds.
        /// </summary>
        private int _waitSeconds = 30;
        /// <summary>
        /// When true, files that share the source's base name go along with each move, copy, delete
        /// or recycle.
        /// </summary>
        private bool _includeArtifacts = true;
        /// <summary>
        /// Limit, in minutes from the start of Process, after which the loop gives up with Success
        /// still false.
        /// </summary>
        private int _maxWaitMin = 120;

		[PluginConfigure(ConfigType.Context)]
		public string ContextFile
		{
			get { return _ContextFile; }
			set { _ContextFile = value; }
		}

		[PluginConfigure(ConfigType.FolderBrowse)]
		public string DestinationPath
		{
			get { return _destinationPath; }
			set { _destinationPath = value; }
		}

		public FileOp WhatOperation
		{
			get { return _whatOperation; }
			set { _whatOperation = value; }
		}

        [PluginConfigure("Wait Seconds", ConfigType.Metadata)]
        public string WaitSeconds
        {
            get { return _waitSeconds.ToString(); }
            set { _waitSeconds = Convert.ToInt32(value); }
        }

        public bool IncludeArtifacts
        {
            get { return _includeArtifacts; }
            set { _includeArtifacts = value; }
        }


        [PluginConfigure("Max Wait(Min)", ConfigType.Metadata)]
        public string MaxWaitMin
        {
            get { return _maxWaitMin.ToString(); }
            set { _maxWaitMin = Convert.ToInt32(value); }
        }

        protected override string GetDescription()
        {
            if (WhatOperation == FileOp.Delete)
                return string.Format("{1} the file in Context[\"{0}\"] until success", ContextFile, Enum.GetName(typeof(FileOp), WhatOperation));
            else if (WhatOperation == FileOp.Exists || WhatOperation == FileOp.NotExists)
                return string.Format("Test if the file in Context[\"{0}\"] {1}", ContextFile, Enum.GetName(typeof(FileOp), WhatOperation));
            else
                return string.Format("{2} the file in Context[\"{0}\"] to {1} until success", ContextFile, DestinationPath, Enum.GetName(typeof(FileOp), WhatOperation));
        }

		public override void Process()
		{
			try
            {
                // ContextFile names the entry that holds the path, OutputFile by default, and the
                // same entry receives the result.
                string filePath = (string)Context[ContextFile];
                string outName = string.Empty;
                this.Success = false;
                DateTime dt = DateTime.Now;
                // Tokens are replaced in this copy, so the configured path keeps them for the next
                // file. A Delete or an Exists test may have no destination.
                string destPath = _destinationPath ?? String.Empty;

                // Support for changing the destination path dynamically
                MatchCollection mucolExecuteStrings = Regex.Matches(destPath, @"%([^%]+)%");
                foreach (Match mucolExecuteString in mucolExecuteStrings)
                {
                    string regName = mucolExecuteString.Groups[1].Value;

                    // We first check the context
                    string szValue = Context[regName] as String;
                    if (String.IsNullOrEmpty(szValue))
                    {
                        // Fall back to metadata
                        Hashtable metaData = Context["MetaData"] as Hashtable;
                        if (metaData != null && metaData.ContainsKey(regName))
                        {
                            MetadataItem md = metaData[regName] as MetadataItem;
                            szValue = md.ToString();
                        }
                    }
                    // An unresolved %Author% becomes the literal folder text Author.
                    if (String.IsNullOrEmpty(szValue)) // Not found so put back the orginal text
                        szValue = regName;
                    // Path separators and the other characters Windows forbids in file names are
                    // stripped, so Context["Title"] = "News/Weather" turns %Title% into
                    // NewsWeather and a token cannot add folders.
                    szValue = Regex.Replace(szValue, @"(\\|/|:|\?|""|<|>|\||\*)", ""); // strip invalid characters
                    destPath = destPath.Replace(mucolExecuteString.Value, szValue);
                }

                if (!File.Exists(filePath))
                {
                    lows.Info("{0} does not exist", filePath);
                    // The file is missing before any attempt, so NotExists succeeds at once and
                    // every other operation fails without retrying.
                    if( WhatOperation == FileOp.NotExists )
                        this.Success = true;
                    else
                        this.Success = false;
                    return;
                }

                // Only Copy and Move need the folder; Delete, recycle and the tests ignore
                // destPath.
                if ((this.WhatOperation == FileOp.Copy || this.WhatOperation == FileOp.Move) && !Directory.Exists(destPath))
                {
                    lows.Info("{0} does not exist, try to create it.", destPath);
                    BaseSettings.CreateDirectory(destPath);
                }

                while (!this.Success)
                {
                    // The limit is checked only here, so the last attempt and its pause can run
                    // past it; with the defaults, an action that stays blocked fails after about
                    // 120 minutes.
                    if( (dt.AddMinutes(_maxWaitMin) < DateTime.Now) )
                    {
                        lows.Info("Max wait exceeded.  Exit action");
                        break;
                    }
                    try
                    {
                        // Every attempt, including the first, waits one second between two forced
                        // collections.
                        System.GC.Collect();
                        System.Threading.Thread.Sleep(1000);
                        System.GC.Collect();
                        // Move and Copy keep the file name and change only the folder.
                        outName = Path.Combine(destPath, Path.GetFileName(filePath));
                        // File.Copy and File.Move throw when outName already exists, so a file
                        // already at the destination makes every attempt fail until the limit.
                        switch (this.WhatOperation)
                        {
                            case FileOp.Move:
                                File.Move(filePath, outName);
                                this.Success = true;
                                this.CleanupArtifacts(filePath, destPath);
                                Context[ContextFile] = outName;
                                break;
                            case FileOp.Copy:
                                File.Copy(filePath, outName);
                                this.Success = true;
                                this.CleanupArtifacts(filePath, destPath);
                                Context[ContextFile] = outName;
                                break;
                            case FileOp.Delete:
                                outName = String.Empty;
                                File.Delete(filePath);
                                this.Success = true;
                                this.CleanupArtifacts(filePath, destPath);
                                break;
                            case FileOp.MoveToRecycleBin:
                                outName = String.Empty;
                                FileSystem.DeleteFile(filePath, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin, UICancelOption.DoNothing);
                                this.Success = true;
                                this.CleanupArtifacts(filePath, destPath);
                                break;
                            case FileOp.Exists:
                                outName = filePath;
                                // A false test throws nothing, so Exists and NotExists poll about
                                // once a second without the WaitSeconds pause; because the file
                                // existed above, NotExists waits here for it to disappear.
                                this.Success = File.Exists(filePath);
                                break;
                            case FileOp.NotExists:
                                outName = filePath;
                                this.Success = !File.Exists(filePath);
                                break;
                        }
                        // This runs for every operation, so Delete and recycle-bin leave an empty
                        // entry; Exists and NotExists keep the tested path.
                        Context[ContextFile] = outName;
                        lows.Info("File Operation {0}", (this.Success) ? "completed" : "failed");
                    }
                    catch (System.Exception ex)
                    {
                        lows.Info("File operation failed: {0} \r\nWait {1} and try again.", ex.Message, WaitSeconds);
				        // Only thrown errors pause for WaitSeconds, 30 seconds by default, before
				        // the next attempt.
				        System.Threading.Thread.Sleep(this._waitSeconds * 1000);
                    }
                }
			}
            catch (System.Exception exp)
            {
                lows.Info(exp.Message);
                this.Success = false;
            }
		}

		/// <summary>
		/// Applies the current operation to every other file in the source folder whose name is the
		/// source's base name followed by a dot, so moving show.dvr-ms also moves show.edl or
		/// show.vih into destPath.
		/// </summary>
		private void CleanupArtifacts(string orgFile, string destPath)
		{
			if (!_includeArtifacts)
				return;
			foreach (string artifact in Directory.GetFiles(Path.GetDirectoryName(orgFile), String.Format("{0}.*", Path.GetFileNameWithoutExtension(orgFile))))
			{
				// The source itself is skipped because Process has already handled it.
				if( orgFile != artifact)
				{
					try
					{
						string outNameS = Path.Combine(destPath, Path.GetFileName(artifact));
						switch (this.WhatOperation)
						{
							case FileOp.Move:
								File.Move(artifact, outNameS);
								break;
							case FileOp.Copy:
								File.Copy(artifact, outNameS);
								break;
							case FileOp.Delete:
								outNameS = String.Empty;
								File.Delete(artifact);
								break;
							case FileOp.MoveToRecycleBin:
								outNameS = String.Empty;
								FileSystem.DeleteFile(artifact, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin, UICancelOption.DoNothing);
								break;
						}
					}
					catch (System.Exception exp)
					{
						// A failed artifact is logged and skipped; it never changes Success or
						// stops the remaining artifacts.
						lows.Info("Artifact Error: {0}", exp.Message);
					}
				}
			}
		}

	}
}
