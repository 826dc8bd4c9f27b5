/*
 * Blocks until a time derived from a date metadata item is reached. Process reads the item from
 * Context["MetaData"], converts it to local time and adds WaitTime minutes. It then sleeps for the
 * remaining span and checks again after each sleep before setting Success.
 */
using System;
using System.Collections;
using System.Diagnostics;
using Microsoft.VisualBasic.FileIO;

using DirectShowLib.SBE;
using Wellenor.Common;

namespace Wellenor.Plugins
{
    /// <summary>
    /// Waits for certain minutes before beginning the next task
    /// </summary>
    [Serializable]
    public class MetadataWait : BaseAction
    {
        /// <summary>
        /// Minutes added to the metadata date; a negative value, as the label allows, moves the
        /// target earlier.
        /// </summary>
        private int _waitTime = 0;
        private string _metaDataProperty = "WM/WMRVEndTime";

        [PluginConfigure("Date based metadata property", ConfigType.Metadata)]
        public string MetaDataProperty
        {
            get { return _metaDataProperty; }
            set { _metaDataProperty = value; }
        }

        [PluginConfigure("Min to Wait (- OK)", ConfigType.Metadata)]
        public string WaitTime
        {
            get { return _waitTime.ToString();  }
            set { _waitTime = Convert.ToInt32(value); }
        }

        /// <summary>
        /// Description of the action
        /// </summary>
        /// <returns></returns>
        protected override string GetDescription()
        {
            return string.Format("Wait {0} min from date time in the \"{1}\" metadata property", _waitTime, MetaDataProperty);
        }

        /// <summary>
        /// Execute the plugin
        /// </summary>
        public override void Process()
        {
            try
            {
                Hashtable metaData = (Hashtable)Context["MetaData"];
                // A property missing from the metadata gives a null item, and reading its Type
                // throws into the catch.
                MetadataItem date = (MetadataItem)metaData[MetaDataProperty];
                DateTime dt = DateTime.MinValue;

                switch (date.Type)
                {
                    case MetadataItemType.String:
                        dt = DateTime.Parse((string)date.Value).ToLocalTime();
                        break;
                    case MetadataItemType.Qword:
                        // The cast unboxes, so the value must be stored as a long; any other boxed
                        // type throws and the catch reports the error.
                        dt = new DateTime((long)date.Value).ToLocalTime();
                        break;
                    default:
                        this.Success = false;
                        lows.Info("Unsupported type");
                        return;
                }

                // A date that converts to DateTime.MinValue skips the wait and leaves Success
                // unchanged.
                if (dt > DateTime.MinValue) // Cannot operate on a DateTime.MinValue
                {
                    while (!this.Success)
                    {
                        // Example: an end time of 21:00 with WaitTime 15 continues at 21:15; with
                        // -10 the target is 20:50, so at 21:00 the action continues at once.
                        TimeSpan timeLeft = dt.AddMinutes(_waitTime) - DateTime.Now;
                        lows.Info("{2} = {0} Now = {1} Continue = {3}", dt, DateTime.Now, MetaDataProperty, timeLeft);
                        if (timeLeft.TotalSeconds <= 0)
                        {
                            lows.Info("Continue");
                            this.Success = true;
                        }
                        else
                        {
                            lows.Info("Wait {0} seconds", timeLeft.TotalSeconds);
                            // After sleeping the whole remaining time, the loop computes timeLeft
                            // again and ends only once it is zero or less.
                            System.Threading.Thread.Sleep((int)timeLeft.TotalMilliseconds);
                        }
                    }
                }
            }
            catch (System.Exception exp)
            {
                this.Success = false;
                lows.Info("Error: {0}", exp.Message);
            }
        }
    }
}
