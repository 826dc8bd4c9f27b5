/*
 * Reloads the metadata table for the file named by a Context entry and stores it as
 * Context["MetaData"], the entry that MigrateMetadataToContext reads its tokens from.
 */
using System;
using Wellenor.Common;
using System.Collections;
using System.Xml.Serialization;

namespace Wellenor.Plugins
{
    [Serializable]
    public class RefreshMetadata : BaseAction
    {
        private string _sourceContext = "InputFile";
        [PluginConfigure(ConfigType.PropertyContextTextbox)]
        public string SourceContext
        {
            get { return _sourceContext; }
            set { _sourceContext = value; }
        }
        
        protected override string GetDescription()
        {
            return string.Format("Reload Metadata for \"{0}\"", _sourceContext);
        }

        public override void Process()
        {
            try
            {
                // A missing key fails the step without touching the existing metadata entry.
                if (Context.Contains(SourceContext))
                {
                    string filename = Context[SourceContext].ToString();
                    lows.Info("Load metadata for {0}", filename);
                    // The previous table is replaced wholesale, not merged; any exception from
                    // loading leaves it as it was and sets Success to false.
                    Hashtable meta = lows.GetMetaTags(filename, true, MediaInfoDetail.Totals);
                    Context["MetaData"] = meta;
                    Success = true;
                }
                else
                {
                    lows.Info("Context not found");
                    Success = false;
                }
            }
            catch (Exception ex)
            {
                Success = false;
                lows.Info("Error: {0}", ex.Message);
            }
        }
    }
}
