using System;
using Wellenor.Common;
using System.IO;
using System.Text.RegularExpressions;

using Microsoft.VisualBasic.FileIO;

namespace Wellenor.Plugins
{
    /// <summary>
    /// Moves, copies, deletes or tests the file named in Context[ContextFile], then stores the
    /// resulting path back under that key.
    /// </summary>
    [Serializable()]
    public class FileOperation : BaseAction
    {
        private string _ContextFile = "OutputFile";
        private string _destinationPath;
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

                // The substitution is written back into _destinationPath, so the placeholders are
                // consumed after the first run. Empty or missing values leave their placeholder in
                // place.
                MatchCollection matches = Regex.Matches(_destinationPath, "%([^%]+)%");
                foreach (Match m in matches)
                {
                    string val = Context[m.Groups[1].Value] as string;
                    if (!string.IsNullOrEmpty(val))
                    {
                        _destinationPath = _destinationPath.Replace(m.Value, val);
                    }
                }
                
                // NotExists is exempt, because a missing file is its success case.
                if (!File.Exists(InFile)&&WhatOperation!=FileOp.NotExists)
                {
                    lows.Info("{0} does not exist", InFile);
                    Success= false;
                    return;
                }

                // A value of 0 is treated like Copy, as an operation that needs the destination
                // directory to exist.
                if ((WhatOperation == 0 || WhatOperation == FileOp.Copy) && !Directory.Exists(DestinationPath))
                {
                    lows.Info("{0} does not exist", DestinationPath);
                    Success = false;
                    return;
                }

                // Collects garbage twice with a pause in between, so finalizers can release file
                // handles before the file is touched.
                System.GC.Collect();
                System.Threading.Thread.Sleep(1000);
                System.GC.Collect();

                OutFile = Path.Combine(DestinationPath, Path.GetFileName(InFile));

                switch (WhatOperation)
                {
                    case FileOp.Move:
                        File.Move(InFile, OutFile);
                        Success = true;
                        break;
                    case FileOp.Copy:
                        File.Copy(InFile, OutFile);
                        Success = true;
                        break;
                    case FileOp.Delete:
                        OutFile = string.Empty;
                        // Retries until the delete succeeds. There is no retry limit, so a handle
                        // that is never released keeps this loop running.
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
                                ReleaseFileHandle.Release(InFile);
                            }
                        }
                        Success = true;
                        break;
                    case FileOp.MoveToRecycleBin:
                        OutFile = string.Empty;
                        FileSystem.DeleteFile(InFile, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin, UICancelOption.DoNothing);
                        Success = true;
                        break;
                    case FileOp.Exists:
                        Success = File.Exists(InFile);
                        break;
                    case FileOp.NotExists:
                        Success = !File.Exists(InFile);
                        break;
                }
                // After a Delete or recycle the key is set to an empty string. For Exists and
                // NotExists it gets the destination-based path, even though nothing moved.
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
