/*
 * Applies one configured file operation to the path held in a Context key: move or copy into a
 * directory, delete, send to the recycle bin, or test whether the file exists. Process expands
 * %name% placeholders in the destination from Context and checks that the source exists. For move
 * and copy it also checks the destination directory. It then performs the operation and writes the
 * resulting path back to the same key. Any exception is logged and turned into a failed action
 * rather than propagated.
 */
using System;
using Wellenor.Common;
using System.IO;
using System.Text.RegularExpressions;

using Microsoft.VisualBasic.FileIO;

namespace Wellenor.Plugins
{
    [Serializable()]
    public class FileOperation : BaseAction
    {
        private string _ContextFile = "OutputFile";
        private string _destinationPath;
        /// <summary>
        /// When never configured, this holds FileOp's zero value.
        /// </summary>
        private FileOp _whatOperation;

        [PluginConfigure(ConfigType.Context)]
        public string ContextFile
        {
            get
            {
                return _ContextFile;
            }
            set
            {
                _ContextFile = value;
            }
        }

        [PluginConfigure(ConfigType.Directory)]
        public string DestinationPath
        {
            get
            {
                return this._destinationPath;
            }
            set
            {
                this._destinationPath = value;
            }
        }

        public FileOp WhatOperation
        {
            get
            {
                return this._whatOperation;
            }
            set
            {
                this._whatOperation = value;
            }
        }

        /// <summary>
        /// Only Delete omits the destination. MoveToRecycleBin falls into the last branch and so
        /// mentions DestinationPath.
        /// </summary>
        protected override string GetDescription()
        {
            if (this.WhatOperation == FileOp.Delete)
            {
                return string.Format("{1} the file in Context[\"{0}\"]", ContextFile, Enum.GetName(typeof(FileOp), WhatOperation));
            }
            else if(this.WhatOperation == FileOp.Exists || this.WhatOperation==FileOp.NotExists)
            {
                return string.Format("Test if the file in Context[\"{0}\"] {1}", ContextFile, Enum.GetName(typeof(FileOp), WhatOperation));
            }
            else
            {
                return string.Format("{2} the file in Context[\"{0}\"] to {1}", ContextFile, DestinationPath, Enum.GetName(typeof(FileOp), WhatOperation));
            }
        }

        public override void Process()
        {
            try
            {
                string InFile = (string)Context[ContextFile];
                string OutFile = string.Empty;
                // A Delete or an Exists test may have no destination.
                string DestPath = _destinationPath ?? string.Empty;

                // The substitution is made in DestPath, so _destinationPath keeps the placeholders
                // for the next run. Empty or missing values leave their placeholder in place.
                MatchCollection matches = Regex.Matches(DestPath, "%([^%]+)%");
                // For example, DestPath "D:\%Show%\" with Context["Show"] = "News" becomes
                // "D:\News\". A value that is not a string is treated like a missing one because
                // of the as cast.
                foreach (Match m in matches)
                {
                    string val = Context[m.Groups[1].Value] as string;
                    if (!string.IsNullOrEmpty(val))
                    {
                        DestPath = DestPath.Replace(m.Value, val);
                    }
                }
                
                // NotExists is the only operation allowed to continue without a source file; for
                // Exists, a missing file fails here.
                if (!File.Exists(InFile)&&WhatOperation!=FileOp.NotExists)
                {
                    lows.Info("{0} does not exist", InFile);
                    Success= false;
                    return;
                }

                // Move is treated like Copy, as an operation that needs the destination
                // directory to exist.
                if ((WhatOperation == FileOp.Move || WhatOperation == FileOp.Copy) && !Directory.Exists(DestPath))
                {
                    lows.Info("{0} does not exist", DestPath);
                    Success = false;
                    return;
                }

                System.GC.Collect();
                System.Threading.Thread.Sleep(1000);
                System.GC.Collect();

                // For the delete, recycle and test cases this path is replaced below.
                OutFile = Path.Combine(DestPath, Path.GetFileName(InFile));

                // Each case sets OutFile, which is then written back to Context[ContextFile]; for
                // Move and Copy that is the new location, so the next action follows the file.
                switch (WhatOperation)
                {
                    case FileOp.Move:
                        // File.Move throws if OutFile already exists, and the outer catch then
                        // fails the action.
                        File.Move(InFile, OutFile);
                        Success = true;
                        break;
                    case FileOp.Copy:
                        // File.Copy is called without overwrite, so a file of the same name in the
                        // destination throws and the action fails.
                        File.Copy(InFile, OutFile);
                        Success = true;
                        break;
                    case FileOp.Delete:
                        OutFile = string.Empty;
                        // Tries again once after releasing this process's handles; a handle that
                        // is still held fails the action.
                        bool released = false;
                        // A first IOException releases handles and retries. A second one is
                        // rethrown to the outer catch, which sets Success to false.
                        while (true)
                        {
                            try
                            {
                                File.Delete(InFile);
                                break;
                            }
                            catch (IOException ex)
                            {
                                lows.Info(ex.Message);
                                if (released)
                                    throw;
                                ReleaseFileHandle.Release(InFile);
                                released = true;
                            }
                        }
                        Success = true;
                        break;
                    case FileOp.MoveToRecycleBin:
                        OutFile = string.Empty;
                        // With UICancelOption.DoNothing, cancelling the error dialog does not
                        // throw, so Success is still set.
                        FileSystem.DeleteFile(InFile, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin, UICancelOption.DoNothing);
                        Success = true;
                        break;
                    case FileOp.Exists:
                        OutFile = InFile;
                        // This is always true here, since a missing file already returned above.
                        Success = File.Exists(InFile);
                        break;
                    case FileOp.NotExists:
                        OutFile = InFile;
                        Success = !File.Exists(InFile);
                        break;
                }
                // After a Delete or recycle the key is set to an empty string. Exists and
                // NotExists keep the tested path.
                Context[ContextFile] = OutFile;
                lows.Info("File Operation {0}", (Success?"completed":"failed"));
            }
            catch (Exception ex)
            {
                lows.Info(ex.Message);

                Success = false;
            }
        }

    }
}
