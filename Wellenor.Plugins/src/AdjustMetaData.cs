/*
 * Rewrites selected metadata attributes of a recorded file once an earlier step has cut it.
 * Process picks the file path from the shared Context, validates it, and hands it to
 * AdjustMetaTags. AdjustMetaTags reads the current attributes, changes only those the flags ask
 * for, and writes back just the changed items plus two tool tags in one SetAttributes call. The
 * flags and marker are set before Process runs, and GetDescription reads the same flags to build
 * its summary text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Collections;
using DirectShowLib.SBE;
using System.Xml.Serialization;
using Wellenor.Common;


namespace Wellenor.Plugins
{
    [Serializable]
    public class AdjustMetaData : BaseAction
    {

        #region main
        private string _MetaMarker = "Tooled: ";

        public string MetaMarker
        {
            get { return _MetaMarker; }
            // Assigning an empty string is ignored and the previous marker is kept, so the marker
            // can't be cleared to nothing this way.
            set { if (value != string.Empty) _MetaMarker = value; }
        }

        private bool _FixSlider = false;

        public bool FixSlider
        {
            get { return this._FixSlider; }
            set { this._FixSlider = value; }
        }

        private bool _AddTooledToDescription = false;

        public bool AddTooledToDescription
        {
            get { return this._AddTooledToDescription; }
            set { this._AddTooledToDescription = value; }
        }

        private bool _IncrementScheduleItem = false;

        public bool IncrementScheduleItem
        {
            get { return this._IncrementScheduleItem; }
            set { this._IncrementScheduleItem = value; }
        }

        #endregion

        protected override string GetDescription()
        {
            StringBuilder sb = new StringBuilder();
            if (this.FixSlider)
                sb.Append("Fix slider in MCE; ");
            if (this.AddTooledToDescription)
                sb.AppendFormat("Add \"{0}\" to the Description Meta Tag; ", this.MetaMarker);
            if (this.IncrementScheduleItem)
                sb.Append("Increment WM/WMRVScheduleItemID by 1; ");
            // The fallback text depends only on the first two flags, so with just
            // IncrementScheduleItem set, both its text and this one are appended.
            if (!this.FixSlider && !this.AddTooledToDescription)
                sb.Append("Adjust Meta Data in output Windows Media Center");

            return sb.ToString();
        }
        public override void Process()
        {
            try
            {
                string sbeFilePath = string.Empty;


                if (Context["CutDvrmsFile"] != null)
                    sbeFilePath = (string)Context["CutDvrmsFile"];

                // When both keys exist, the commercials-cut path wins because it is read second;
                // with neither, the empty path goes to validation.
                if (Context["CutCommercialsDvrmsFile"] != null)
                    sbeFilePath = (string)Context["CutCommercialsDvrmsFile"];

                
                this.Success = BaseSettings.ValidateSbeFile(sbeFilePath);

                if (!this.Success)
                    return;

                // Any exception from here, including the ArgumentException for a missing file,
                // lands in the catch and sets Success to false.
                AdjustMetaTags(sbeFilePath);
                GC.Collect();
                Thread.Sleep(1000);
                GC.Collect();

                this.Success = true;
            }
            catch (Exception ex)
            {
                lows.Info(ex.Message);
                this.Success = false;
            }
        }
        private void AdjustMetaTags(string FilePath)
        {
            if (System.IO.File.Exists(FilePath))
            {
                using (DvrmsMetadataEditor me = new DvrmsMetadataEditor(FilePath))
                {
                    IDictionary dictAttributes = me.GetAttributes();
                    // Only items placed in this table are passed to SetAttributes; attributes read
                    // into dictAttributes but not added here are not written back.
                    IDictionary dict = new Hashtable();
                    if (this.FixSlider)
                    {
                        MetadataItem mdiEndTime = (MetadataItem)dictAttributes["WM/WMRVEndTime"];
                        MetadataItem mdiEncodeTime = (MetadataItem)dictAttributes["WM/WMRVEncodeTime"];
                        MetadataItem mdiDuration = (MetadataItem)dictAttributes["Duration"];
                        MetadataItem mdiMediaOriginalRunTime = (MetadataItem)dictAttributes["WM/MediaOriginalRunTime"];

                        if (mdiMediaOriginalRunTime != null && mdiDuration != null)
                        {
                            lows.Info("Setting WM/MediaOriginalRunTime");
                            // Rounds Duration to the nearest multiple of 600000000: 1950000000
                            // gives 3.25, which rounds to 3 and is stored as 1800000000.
                            // Math.Round rounds halves to even, so 2.5 becomes 2.
                            double temp = Math.Round(Convert.ToInt64(mdiDuration.Value) / 600000000.0);
                            mdiMediaOriginalRunTime.Value = Convert.ToInt64(temp * 600000000);
                            dict.Add(mdiMediaOriginalRunTime.Name, mdiMediaOriginalRunTime);
                        }

                        if (mdiEndTime != null && mdiDuration != null && mdiEncodeTime != null)
                        {
                            lows.Info("Setting WM/WMRVEndTime");
                            // End time becomes encode time plus the full, unrounded Duration, e.g.
                            // 1000 + 1950000000 = 1950001000.
                            mdiEndTime.Value = Convert.ToInt64(mdiEncodeTime.Value) + Convert.ToInt64(mdiDuration.Value);
                            dict.Add(mdiEndTime.Name, mdiEndTime);
                        }
                    }
                    if (this.AddTooledToDescription)
                    {
                        MetadataItem mdiDesc = (MetadataItem)dictAttributes["WM/SubTitleDescription"];
                        if (mdiDesc != null)
                        {
                            lows.Info("Adding MetaMarker to description");
                            // With the default marker "Tooled: " the format adds a second space,
                            // so "Original" becomes "Tooled:  Original".
                            mdiDesc.Value = String.Format("{0} {1}", this.MetaMarker, mdiDesc.Value);
                            dict.Add(mdiDesc.Name, mdiDesc);
                        }
                    }
                    if (this.IncrementScheduleItem)
                    {
                        MetadataItem mdiSID = (MetadataItem)dictAttributes["WM/WMRVScheduleItemID"];
                        // The value goes through Convert.ToInt32, so a stored 41 is written back
                        // as the integer 42.
                        mdiSID.Value = Convert.ToInt32(mdiSID.Value) + 1;
                        dict.Add(mdiSID.Name, mdiSID);
                    }
                    // These two tags are added on every run, whatever the flags; the version text
                    // is the entry assembly's version.
                    MetadataItem mdiToolName = new MetadataItem("WM/ToolName", "DVRMSToolbox", MetadataItemType.String);
                    MetadataItem miToolVer = new MetadataItem("WM/ToolVersion", System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString(), MetadataItemType.String);
                    dict.Add(mdiToolName.Name, mdiToolName);
                    dict.Add(miToolVer.Name, miToolVer);
                    lows.Info("Saving meta data");
                    me.SetAttributes(dict);
                }
            }
            else
                throw new ArgumentException("FilePath must be a valid file.", "FilePath");
        }
    }
}
