/*
 * Runs an external program and waits for it to finish. Its arguments come from a format whose
 * %name% placeholders are filled from Context or from the MetaData table in Context.
 * InternalProcess resolves the program path, starts an AsyncProcess and blocks on _wait.
 * ap_ProcessComplete records the result in Success and sets _wait, while ap_ProgressChanged only
 * logs status. Run takes the same path with an explicit program and argument string.
 */
using System;
using System.Collections;
using System.IO;
using Wellenor.Common;
using System.Threading;
using Wellenor.Plugins;
using System.Text.RegularExpressions;

namespace Wellenor.Plugins
{
    [Serializable()]
    public class RunExternal : BaseAction
    {
        private string _processName = string.Empty;
        private string _argumentsFormat = string.Empty;
        private string _contextArguments = string.Empty;
        
        private bool _readError = false;

        [NonSerialized()]
        protected ManualResetEvent _wait = null;
        [NonSerialized()]
        protected Timer _cleanUp=null;
        [PluginConfigure(ConfigType.File, "Executables|*.exe;*.cmd;*.bat|All Files|*.*")]
        public string ProcessName
        {
            get
            {
                return _processName;
            }
            set
            {
                _processName = value;
            }
        }

        public bool ReadError
        {
            get
            {
                return this._readError;
            }
            set
            {
                this._readError = value;
            }
        }

        /// <summary>
        /// The getter expands placeholders each time it is read, and the setter stores the raw
        /// format. For example, "%InputFile% -q" with Context["InputFile"] = "a.ts" yields "a.ts
        /// -q". Context keys take precedence over metadata, and unknown names stay as written.
        /// </summary>
        public string ArgumentsContext
        {
            get
            {
                string arglist = _argumentsFormat;
                if ((Context != null) && (arglist != string.Empty))
                {
                    MatchCollection matches = Regex.Matches(arglist, "%([^%]+)%");
                    // When a placeholder is not in Context, MetaData must hold a Hashtable.
                    // Context values used for placeholders must be strings for the cast to
                    // succeed.
                    Hashtable metaStore = (Hashtable)Context["MetaData"];
                    foreach (Match m in matches)
                    {
                        if (Context.Contains(m.Groups[1].Value))
                        {
                            string val = (string)Context[m.Groups[1].Value];
                            arglist = arglist.Replace(m.Value, val);
                        }
                        else if (metaStore.ContainsKey(m.Groups[1].Value))
                        {
                            Wellenor.Common.MetadataItem mdi =(Wellenor.Common.MetadataItem) metaStore[m.Groups[1].Value];
                            arglist = arglist.Replace(m.Value,mdi.Value.ToString());
                        }
                    }
                }
                return arglist;
            }
            set
            {
                _argumentsFormat = value;
            }
        }

        protected override string GetDescription()
        {
            if (ProcessName == string.Empty)
            {
                return "Runs an external exe, cmd, or bat";
            }
            else
            {
                return string.Format("Run {0} {1}", this.ProcessName, this.ArgumentsContext);
            }
        }

        /// <summary>
        /// Run the specified command
        /// </summary>
        /// <returns>True if the command completed successfully</returns>
        public bool Run(string ExePath,string Args)
        {
            // Args becomes the format, so any placeholders in it are expanded from Context too.
            this.ProcessName = ExePath;
            this.ArgumentsContext = Args;
            this.Process();
            return this.Success; 
        }
        public override void Process()
        {
            InternalProcess(false);
        }

        protected void InternalProcess(bool noRead)
        {
            try
            {
                //get full path if relative
                if (!File.Exists(this.ProcessName))
                {
                    // The resolved path overwrites ProcessName, so later runs and GetDescription
                    // use it.
                    this.ProcessName = Path.Combine(Path.Combine(mySettings.InstallDir, "Applications"), this.ProcessName);
                }

                // ArgumentsContext is read again at each use, so placeholders are expanded
                // separately for the log and for the process.
                lows.Info("Run {0} {1}", this.ProcessName, this.ArgumentsContext);

                AsyncProcess ap = new AsyncProcess(this.ProcessName, this.ArgumentsContext);
                ap.NoRead = noRead;
                ap.ReadError = ReadError;
                ap.ProgressChanged += new AProgressChangedEventHandler(ap_ProgressChanged);
                ap.ProcessComplete += new AProcessCompletedEventHandler(ap_ProcessComplete);
                
                // Processes started while the RunningBackground flag is true get their I/O
                // deprioritized.
                if (Context.ContainsKey("RunningBackground") &&(bool) Context["RunningBackground"])
                {
                    ap.DeprioritizeIO = true;
                }

                // A new unset event is created just before RunAsync so the completion handler
                // signals this run's wait.
                _wait = new ManualResetEvent(false);
                ap.RunAsync();

                //pause here
                _wait.WaitOne();
            }
            catch (Exception ex)
            {
                // Success is set to false here for any exception, including one thrown while
                // starting the process.
                lows.Info(ex.Message);
                this.Success = false;
            }
            finally
            {
                if(_wait!=null)
                    _wait.Close();
            }
        }
        protected virtual void ap_ProgressChanged(object sender, AProgressChangedEventArgs e)
        {
            // Context must hold a bool under HideProgress.
            if (!(bool)this.Context["HideProgress"])
            {
                lows.Info(e.Status);
            }
        }

        protected virtual void ap_ProcessComplete(object sender, AProcessCompletedEventArgs e)
        {
            lows.Info(e.Result.ToString());
            // Only Error decides Success; the result value is only logged.
            if(e.Error!=null)
            {
                lows.Info(e.Error.Message);
                Success = false;
            }
            else
                Success = true;
            // Setting _wait releases the thread blocked in InternalProcess.
            if (_wait != null)
                _wait.Set();
        }
    }
}
