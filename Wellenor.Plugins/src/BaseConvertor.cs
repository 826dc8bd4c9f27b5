/*
 * Runs an event-driven file converter synchronously for derived plugin actions. ConvertFile
 * subscribes to the converter's progress and completion events, starts the conversion and then
 * blocks on a ManualResetEvent. That event is set either by the progress handler, once the same
 * percentage has repeated too often, or by the completion handler. ConvertFile then turns the
 * flags those handlers left into its result. The counters, flags and wait handle are per-run state
 * shared by the calling thread and the handlers, and every ConvertFile call resets them.
 */
using System;
using Wellenor.Common;
using System.Threading;
using Wellenor.Plugins;
using System.IO;

namespace Wellenor.Plugins
{
    [Serializable()]
    public class BaseConvertor:BaseAction
    {
        /// <summary>
        /// Holds the name of the Context key that contains the input path, not the path itself.
        /// </summary>
        private string _ContextFile = "InputFile";
        /// <summary>
        /// These run-time fields describe only the conversion in progress and are left out when the
        /// action is serialized.
        /// </summary>
        [NonSerialized()]
        private int maxIterations = 10;
        [NonSerialized()]
        protected double lastValue = 0d;
        [NonSerialized()]
        int interationAtValue = 0;
        [NonSerialized()]
        bool isHung = false;
        [NonSerialized()]
        bool isFailed = false;
        [NonSerialized()]
        ManualResetEvent mr;

        [PluginConfigure("Context File", ConfigType.Context)]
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
        /// Derived classes must override Process; calling this base version always throws.
        /// </summary>
        public override void Process()
        {
            throw new NotImplementedException("This class must be inherited from.");
        }

        /// <summary>
        /// Uses a stall limit of 10 repeated progress reports.
        /// </summary>
        protected bool ConvertFile(FileConverter con)
        {
            return ConvertFile(con, 10);
        }

        /// <summary>
        /// Returns false when progress stalled or the conversion completed with an error.
        /// </summary>
        protected bool ConvertFile(FileConverter con, int maxIterations)
        {
            try
            {
                this.maxIterations = maxIterations;
                // A conversion before on this instance, hung or failed, does not decide this one.
                isHung = false;
                isFailed = false;
                interationAtValue = 0;
                lastValue = 0d;
                mr = new ManualResetEvent(false);
                con.ProgressChanged += new ProgressChangedEventHandler(wc_ProgressChanged);
                con.ConversionComplete += new ConversionCompletedEventHandler(con_ConversionComplete);
                con.ConvertAsync();

                //pause here
                mr.WaitOne();

                // This is reached once a handler has set mr; a hang is checked first and wins over
                // any failure flag.
                if (isHung)
                {
                    con.CancelAsync();
                    return false;
                }
                else
                {
                    return !isFailed;
                }
            }
            finally
            {
                // A cancelled converter may still raise events; they no longer reach the closed event.
                con.ProgressChanged -= new ProgressChangedEventHandler(wc_ProgressChanged);
                con.ConversionComplete -= new ConversionCompletedEventHandler(con_ConversionComplete);
                if (mr != null)
                {
                    mr.Close();
                }
            }
        }

        /// <summary>
        /// Counts consecutive reports of the same percentage. With maxIterations 10, a change to 5
        /// resets the counter to 0, and ten more reports of 5 raise it to 10. The eleventh report
        /// marks the run hung and releases ConvertFile, and further repeats keep the counter at the
        /// limit.
        /// </summary>
        protected void wc_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.ProgressPercentage == lastValue)
            {
                if (interationAtValue == maxIterations)
                {
                    isHung = true;
                    if (mr != null)
                    {
                        mr.Set();
                    }
                }
                else
                {
                    interationAtValue++;
                }
            }
            else
            {
                lastValue = e.ProgressPercentage;
                interationAtValue = 0;
            }
            // Context must hold a bool under HideProgress; a missing key or another type makes
            // this cast fail.
            if (!(bool)this.Context["HideProgress"])
            {
                // Zero is formatted separately because the ##.## pattern prints no digits for a
                // zero value, which would log only a percent sign.
                if (e.ProgressPercentage == 0)
                {
                    lows.Info(string.Format("{0}%",0));
                }
                else
                {
                    lows.Info(string.Format("{0:##.##}%", e.ProgressPercentage));
                }
            }
        }

        /// <summary>
        /// Releases the waiting thread whether the conversion succeeded or failed.
        /// </summary>
        protected void con_ConversionComplete(object sender, ConversionCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                lows.Info("conversion complete");
            }
            else
            {
                lows.Info("Error: {0}", e.Error.ToString());
                isFailed = true;
            }
            if (mr != null)
            {
                mr.Set();
            }
        }
    }
}
