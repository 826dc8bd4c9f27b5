/*
 * Computes a scan-time budget in minutes from two date-valued metadata items of a recording and
 * stores it in Context["MaxScanTime"]. Process looks up both property names in the
 * Context["MetaData"] hashtable and turns each item into a local DateTime. It then subtracts the
 * start from the end and scales the difference by the multiplier. Any failure, including a missing
 * item or an unsupported item type, sets Success to false and leaves MaxScanTime unset.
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
    /// Calculates the maximum scan time from two date metadata properties
    /// </summary>
    [Serializable]
    public class CalculateMaxScanTime : BaseAction
    {
        /// <summary>
        /// Factor applied to the recorded length; with the default 2.0, a 90-minute gap yields 180.
        /// </summary>
        private double _multipler = 2.0;
        private string _metaDataPropertyStart = "WM/WMRVEncodeTime";
        private string _metaDataPropertyEnd = "WM/WMRVEndTime";

        [PluginConfigure("Start Date based metadata property", ConfigType.Metadata)]
        public string MetaDataPropertyStart
        {
            get { return _metaDataPropertyStart; }
            set { _metaDataPropertyStart = value; }
        }

        [PluginConfigure("End Date based metadata property", ConfigType.Metadata)]
        public string MetaDataPropertyEnd
        {
            get { return _metaDataPropertyEnd; }
            set { _metaDataPropertyEnd = value; }
        }

        [PluginConfigure("Multiplier", ConfigType.Metadata)]
        public string Multiplier
        {
            get { return _multipler.ToString(); }
            set { _multipler = Convert.ToDouble(value); }
        }

        /// <summary>
        /// Description of the action
        /// </summary>
        /// <returns></returns>
        protected override string GetDescription()
        {
            return string.Format("Calculate MaxScanTime using {0} - {1} * {2}", MetaDataPropertyEnd, MetaDataPropertyStart, _multipler);
        }

        /// <summary>
        /// Execute the plugin
        /// </summary>
        public override void Process()
        {
            try
            {
                Hashtable metaData = (Hashtable)Context["MetaData"];
                MetadataItem metaDate1 = (MetadataItem)metaData[MetaDataPropertyStart];
                MetadataItem metaDate2 = (MetadataItem)metaData[MetaDataPropertyEnd];
                DateTime dt1 = DateTime.MinValue;
                DateTime dt2 = DateTime.MinValue;
                TimeSpan ts;

                #region Get dt1
                // A property missing from the metadata leaves metaDate1 null, so reading Type
                // throws and the catch below reports the error.
                switch (metaDate1.Type)
                {
                    case MetadataItemType.String:
                        // ToLocalTime treats a string parsed without a UTC offset as UTC.
                        dt1 = DateTime.Parse((string)metaDate1.Value).ToLocalTime();
                        break;
                    case MetadataItemType.Qword:
                        // A Qword is read as DateTime ticks, and both dates go through the same
                        // conversion before they are subtracted.
                        dt1 = new DateTime(Convert.ToInt64(metaDate1.Value)).ToLocalTime();
                        break;
                    default:
                        this.Success = false;
                        lows.Info("Unsupported type");
                        return;
                }
                #endregion

                #region Get dt2
                switch (metaDate2.Type)
                {
                    case MetadataItemType.String:
                        dt2 = DateTime.Parse((string)metaDate2.Value).ToLocalTime();
                        break;
                    case MetadataItemType.Qword:
                        dt2 = new DateTime(Convert.ToInt64(metaDate2.Value)).ToLocalTime();
                        break;
                    default:
                        this.Success = false;
                        lows.Info("Unsupported type");
                        return;
                }
                #endregion

                // Example: a start of 20:00 and an end of 21:30 give 90 minutes, stored as 180
                // with the multiplier 2.0; an end before the start gives a negative value.
                ts = dt2 - dt1;

                // The result is stored as a double, not as a string.
                Context["MaxScanTime"] = ts.TotalMinutes * _multipler;
                lows.Info("MaxScanTime = {0} minutes", Context["MaxScanTime"]);
                this.Success = true;
            }
            catch(Exception exp)
            {
                this.Success = false;
                lows.Info("Error: {0}", exp.Message);
            }
        }
    }
}
