/*
 * Converts a DVR-MS recording to WMV through the DVR2WMV converter by polling it rather than
 * waiting on events. Process validates the output path, input file and PRX profile, configures the
 * converter and starts it. It then loops every five seconds: it computes a percentage with
 * PercentComplete, counts unchanged readings to detect a hang, and asks IsRunning whether the
 * converter has finished. Two-pass runs are tracked by _inSecondPass, which IsRunning advances
 * after the first pass and PercentComplete uses to map each pass onto half of the 0 to 100 scale.
 * Cancel only raises a flag that the loop acts on at its next poll.
 */
using System;
using Wellenor.Common;
using System.IO;
using Wellenor.Plugins;
using dvr2wmv;
using System.Threading;

namespace Wellenor.Plugins
{
    [Serializable()]
    public class ConvertToWMV : BaseAction
    {
        /// <summary>
        /// This is a profile name or a path; PrxFilePath resolves it against the application's prx
        /// folder when it is not an existing file.
        /// </summary>
        private string _PrxFile = "cbrNTSC.prx";
        private string _ContextFile = "CutDvrmsFile";
        /// <summary>
        /// These options are stored as 0 or 1 because the converter takes integer switches; the
        /// bool properties convert to and from this form.
        /// </summary>
        protected int _CompatibilityMode = 1;
        protected bool _cancellationPending = false;
        protected int _TwoPass = 0;
        protected bool _isRunning = false;
        protected bool _inSecondPass = false;

        [PluginConfigure(ConfigType.File, "PRX files (*.prx)|*.prx")]
        public string PrxName
        {
            get
            {
                return _PrxFile;
            }
            set
            {
                _PrxFile = value;
                // The name is assigned before this check, so when no file is found the field still
                // holds the rejected name as the exception is thrown.
                if (!File.Exists(PrxFilePath))
                {
                    throw new FileNotFoundException("File not found", PrxFilePath);
                }
            }
        }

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

        /// <summary>
        /// Convert.ToInt32 maps true to 1 and false to 0; any nonzero stored value reads back as
        /// true.
        /// </summary>
        public bool CompatibilityMode
        {
            get
            {
                return Convert.ToBoolean(this._CompatibilityMode);
            }
            set
            {
                this._CompatibilityMode = Convert.ToInt32(value);
            }
        }

        public bool TwoPass
        {
            get
            {
                return Convert.ToBoolean(this._TwoPass);
            }
            set
            {
                this._TwoPass = Convert.ToInt32(value);
            }
        }

        protected bool CancellationPending
        {
            get
            {
                return this._cancellationPending;
            }
        }

        protected override string GetDescription()
        {
            return "Convert DVR-MS to WMV using DVR2WMV";
        }

        /// <summary>
        /// Maps the converter's position to a percentage, or to 0 while the duration is not
        /// positive. For example, position 30 of duration 120 gives 25. In a two-pass run that
        /// becomes 12.5 during the first pass and 62.5 during the second.
        /// </summary>
        protected float PercentComplete(DVR2WMV cc)
        {
            float PercentComplete = 0f;

            if (cc != null)
            {
                if (cc.Convertor.Duration > 0)
                {
                    PercentComplete = ((float)cc.Convertor.CurrentPosition) / ((float)cc.Convertor.Duration) * 100f;
                }
                if (cc.Convertor.TwoPass == 1)
                {
                    PercentComplete /= 2f;
                    if (_inSecondPass)
                    {
                        PercentComplete += 50f;
                    }
                }
            }
            return PercentComplete;
        }

        /// <summary>
        /// In a two-pass run, the first IsFinished report moves the run to the second pass and
        /// keeps it going; the next report ends it. A single-pass run ends on the first report.
        /// While IsFinished is not 1, _isRunning is returned unchanged.
        /// </summary>
        protected bool IsRunning(DVR2WMV cc)
        {
            if (cc.Convertor.IsFinished == 1)
            {
                if (cc.Convertor.TwoPass == 1)
                {
                    if (!_inSecondPass)
                    {
                        _inSecondPass = true;
                    }
                    else
                    {
                        _isRunning = false;
                    }
                }
                else
                {
                    _isRunning = false;
                }
            }
            return _isRunning;
        }

        /// <summary>
        /// A _PrxFile value that names an existing file is used as is. Anything else is treated as
        /// a name inside the prx folder under lows.AppPath, whether or not that file exists.
        /// </summary>
        protected string PrxFilePath
        {
            get
            {
                if (!File.Exists(_PrxFile))
                {
                    return Path.Combine(Path.Combine(lows.AppPath, "prx"), _PrxFile);
                }
                else
                {
                    return _PrxFile;
                }
            }
        }

        /// <summary>
        /// Only sets the flag; the polling loop in Process stops the converter at its next
        /// five-second check.
        /// </summary>
        public void Cancel()
        {
            this._cancellationPending = true;
        }

        public override void Process()
        {
            Success = ValidateOutputPath();
            if (!Success)
                return;

            string InFile = (string)this.Context[this.ContextFile];
            string OutFile = (string)this.Context["OutputFile"];

            // The .wmv output name is written back to Context before any input check, so later
            // actions see it even when this one fails.
            OutFile = ChangeFileExtension(OutFile, "wmv");

            this.Context["OutputFile"] = OutFile;

            if (!File.Exists(InFile))
            {
                Success = false;
                lows.Info("Context[\"{0}\"]:{1} does not exist",ContextFile,InFile);
                return;
            }

            // The extension comparison ignores case, so .DVR-MS passes too.
            if (Path.GetExtension(InFile).ToLower() != ".dvr-ms")
            {
                Success = false;
                lows.Info("{0} must be a dvr-ms", InFile);
                return;
            }

            try
            {
                if (!File.Exists(this.PrxFilePath))
                {
                    lows.Info("Prx File - {0} not found", PrxFilePath);
                    Success = false;
                    return;
                }

                lows.Info("Begin conversion of {0} to {1}", InFile, OutFile);
                using (DisposalCleanup dc = new DisposalCleanup())
                {
                    // Hang tracking is local to this run. LastValue starts at 0, so a converter
                    // that never moves past 0% counts as stalled from the first poll.
                    bool Hung = false;
                    float LastValue = 0f;
                    int InteationAtValue = 0;
                    DVR2WMV cc = new DVR2WMV();
                    dc.Add(cc);
                    cc.Convertor.Initialize();
                    cc.Convertor.SourceFile = InFile;
                    cc.Convertor.DestFile = OutFile;
                    cc.Convertor.CompatibilityMode = this._CompatibilityMode;
                    cc.Convertor.TwoPass = this._TwoPass;
                    cc.Convertor.Profile = this.PrxFilePath;

                    // A cancel or second pass of a run before on this instance does not carry over.
                    this._cancellationPending = false;
                    this._inSecondPass = false;
                    cc.Convertor.StartConversion();
                    this._isRunning = true;
                    // Each pass of the loop waits five seconds before checking cancellation and
                    // progress, so a stop takes effect up to five seconds late.
                    while (this._isRunning)
                    {
                        Thread.Sleep(5000);
                        if (this.CancellationPending)
                        {
                            cc.Convertor.StopConversion();
                            this._isRunning = false;
                        }
                        else
                        {
                            float progress = this.PercentComplete(cc);
                            // While LastValue stays unchanged, the counter climbs from 0 to 10
                            // over ten polls. The eleventh equal reading, roughly a minute at five
                            // seconds each, calls Cancel and marks the run hung. The next
                            // iteration then stops the converter through the CancellationPending
                            // branch.
                            if (progress == LastValue)
                            {
                                if (InteationAtValue == 10)
                                {
                                    this.Cancel();
                                    Hung = true;
                                }
                                else
                                {
                                    InteationAtValue++;
                                }
                            }
                            else
                            {
                                LastValue = progress;
                                InteationAtValue = 0;
                            }

                            lows.Info(string.Format("{0:##.##}%", progress));
                            // Finish is checked once progress reaches 100, or 50 in the first pass
                            // of a two-pass run, which then has to switch over to the second.
                            if (progress >= 100f || (this._TwoPass == 1 && !this._inSecondPass && progress >= 50f))
                            {
                                try
                                {
                                    // When IsRunning switches to the second pass it returns true,
                                    // so this branch also logs "over 100, not complete" at the 50%
                                    // mark of a two-pass run.
                                    if (!this.IsRunning(cc))
                                    {
                                        lows.Info("process complete");
                                        this._isRunning = false;
                                    }
                                    else
                                    {
                                        lows.Info("over 100, not complete");
                                    }
                                }
                                catch (Exception exe)
                                {
                                    // A failure while querying the converter is handled like a
                                    // hang: the run is cancelled at the next poll and judged by
                                    // its last percentage.
                                    lows.Info(exe.Message);
                                    this.Cancel();
                                    Hung = true;
                                }
                            }
                        }
                    }
                    // Both a stall and a query failure land here. A run whose last reading was
                    // above 99% is kept, and its result then depends on copying metadata from the
                    // input to the output.
                    if (Hung)
                    {
                        if (LastValue > 99f)
                        {
                            //don't care if the whole process hung, if it made it to 100%, we can ignore
                            MigrateMetaData mdm = new MigrateMetaData();
                            mdm.Context = this.Context;
                            Success = mdm.Migrate(InFile, OutFile, true);
                        }
                        else
                        {
                            //don't bother, just move on
                            Success = false;
                            lows.Info("Conversion hung");
                        }
                    }
                    else
                    {
                        // A conversion stopped by Cancel is incomplete.
                        Success = !this.CancellationPending;
                    }

                    // This is logged on every path out of the loop, including hangs and cancels.
                    lows.Info("WMV conversion complete");
                    
                }
            }
            catch (Exception ex)
            {
                // Any exception fails the action, including one raised while setting up the
                // converter; the using block for dc has already been left when this runs.
                lows.Info(ex.Message);
                Success = false;
            }
        }
    }
}
