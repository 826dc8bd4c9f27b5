/*
 * Builds a text value from metadata tokens and stores it in a Context entry. Process reads the
 * metadata table from Context["MetaData"] and replaces each %Name% token in MetadataPattern with
 * that item's value. It then runs FindRegex/ReplaceRegex over the result and writes it to
 * NewContextName when CreateNewContext is set, else to TargetContext. The description reflects the
 * same choice of target.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections;
using Wellenor.Common;
using System.Xml.Serialization;

namespace Wellenor.Plugins
{
    [Serializable]
    public class MigrateMetadataToContext : BaseAction
    {
        private string _metadataPattern = "%Title%";
        [PluginConfigure("Metadata Pattern")]
        public string MetadataPattern
        {
            get { return _metadataPattern; }
            set { _metadataPattern = value; }
        }

        private string _targetContext = "OutputFile";
        [PluginConfigure(ConfigType.PropertyContextTextbox)]
        public string TargetContext
        {
            get { return _targetContext; }
            set { _targetContext = value; }
        }

        private bool _createNewContext = false;
        public bool CreateNewContext
        {
            get { return _createNewContext; }
            set { _createNewContext = value; }
        }

        private string _newContextName = string.Empty;
        [PluginConfigure(ConfigType.FreeformTextbox, "CreateNewContext", true)]
        public string NewContextName
        {
            get { return _newContextName; }
            set { _newContextName = value; }
        }

        /// <summary>
        /// Captures the run of non-backslash characters before a trailing "dvr-ms". With "$1wmv", a
        /// value like "C:\Rec\Show.dvr-ms" becomes "C:\Rec\Show.wmv", and values without that
        /// ending pass through unchanged; matching ignores case.
        /// </summary>
        private string _findRegex = @"([^\\]+)dvr-ms\z";
        public string FindRegex
        {
            get { return _findRegex; }
            set { _findRegex = value; }
        }

        private string _replaceRegex = "$1wmv";
        public string ReplaceRegex
        {
            get { return _replaceRegex; }
            set { _replaceRegex = value; }
        }

        protected override string GetDescription()
        {
            if (CreateNewContext)
                return string.Format("Get the value of \"{0}\" and set the value of Context[\"{1}\"]", this.MetadataPattern, this.NewContextName);
            else
                return string.Format("Get the value of \"{0}\" and set the value of Context[\"{1}\"]", this.MetadataPattern, this.TargetContext);
        }

        public override void Process()
        {
            try
            {
                IDictionary metadata = (IDictionary)Context["MetaData"];
                string val = this.MetadataPattern;
                // When there is no metadata table or the pattern is empty, no Context entry is
                // written, but Success is still set to true.
                if (metadata != null && this.MetadataPattern != string.Empty)
                {
                    MatchCollection matches = Regex.Matches(this.MetadataPattern, @"%([^%]+)%");
                    foreach (Match m in matches)
                    {
                        // A name missing from the table leaves its %Name% token in the value as
                        // literal text.
                        MetadataItem mdi = (MetadataItem)metadata[m.Groups[1].Value];
                        if (mdi != null)
                        {
                            string strVal = mdi.Value.ToString();
                            // Any token whose text contains "Date" (case-sensitive) keeps only
                            // what precedes the first "T", so "X1T2" yields "X1". A value without
                            // "T" makes Substring throw, which ends in the catch with Success
                            // false.
                            if (m.Value.IndexOf("Date") > -1)
                                val = val.Replace(m.Value, strVal.Substring(0, strVal.IndexOf("T")));
                            else
                                val = val.Replace(m.Value, strVal);
                        }
                    }
                    lows.Info("Extracted Value: {0}", val);
                    string re = Regex.Replace(val, this.FindRegex, this.ReplaceRegex, RegexOptions.IgnoreCase);
                    lows.Info("Regex Value: {0}", re);
                    
                    if (this.CreateNewContext)
                        Context[this.NewContextName] = re;
                    else
                        Context[this.TargetContext] = re;
                    lows.Info("Context[\"{0}\"] Value: {1}", this.TargetContext, Context[this.TargetContext]);
                }
                Success = true;
            }
            catch (Exception ex)
            {
                lows.Info("Error: {0}", ex.Message);
                Success = false;
            }
        }
    }
}
