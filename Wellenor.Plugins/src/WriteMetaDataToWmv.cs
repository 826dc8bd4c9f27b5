/*
 * Writes the metadata table in Context["MetaData"] into the header of the file named by a Context
 * entry, and can index the file afterwards. Migrate first fills in a missing WM/SubTitle from the
 * title and a broadcast date, directly in the Context's table, then adds fixed media-class and
 * protection entries to a copy. Only files that pass the DVR-MS check or end in .wmv are edited;
 * other files, and any exception, make Migrate return false, and Process stores that result in
 * Success.
 */
using System;
using System.Collections;
using System.IO;
using DirectShowLib.SBE;
using Wellenor.Common;

namespace Wellenor.Plugins
{
    [Serializable]
    public class WriteMetaDataToWmv : BaseAction
    {
        /// <summary>
        /// Context key naming the target path; Process reads it outside Migrate's try block, so the
        /// entry must be present.
        /// </summary>
        private string _targetContext = "OutputFile";
        [PluginConfigure(ConfigType.ContextKey)]
        public string TargetContext
        {
            get { return _targetContext; }
            set { _targetContext = value; }
        }

        /// <summary>
        /// When true, Migrate runs WMVIndex on the same file after writing the metadata.
        /// </summary>
        private bool _indexFile = false;
        public bool IndexFile
        {
            get { return _indexFile; }
            set { _indexFile = value; }
        }

        protected override string GetDescription()
        {
            return string.Format("Write metadata to the wmv file in Context[\"{0}\"]", this.TargetContext);
        }

        public override void Process()
        {
            string targetFile = Context[TargetContext].ToString();

            Success = Migrate(targetFile, IndexFile);
        }

        public bool Migrate(string targetFile, bool index)
        {
            try
            {
                if (File.Exists(targetFile) == false)
                {
                    Wellenor.Common.lows.Info("Target file: {0} does not exist", targetFile);
                    return false;
                }

                Wellenor.Common.lows.Info("Migrating metadata");
                // A missing or non-dictionary entry becomes an empty table, so only the three
                // fixed entries below get written.
                IDictionary metadata = Context["MetaData"] as IDictionary;
                if (metadata == null)
                    metadata = new Hashtable();
                else
                {
                    MetadataItem description = metadata["WM/SubTitle"] as MetadataItem;
                    // A subtitle is generated only when none exists or its value is empty, and
                    // only if a Title entry exists. Example: Title "News" and broadcast
                    // "2010-05-01T20:00:00" give "News 2010-05-01".
                    if (description == null || string.IsNullOrEmpty(description.Value.ToString()))
                    {
                        if (metadata.Contains("Title"))
                        {
                            MetadataItem title = metadata["Title"] as MetadataItem;
                            MetadataItem origBroadCastDateTime = metadata["WM/MediaOriginalBroadcastDateTime"] as MetadataItem;
                            string sub = string.Empty;
                            if (origBroadCastDateTime != null)
                            {
                                sub = origBroadCastDateTime.Value.ToString();
                                // Keeps the date part of the original broadcast value, e.g.
                                // "2010-05-01T20:00:00" gives "2010-05-01"; a value with no "T"
                                // is kept whole.
                                if (sub.IndexOf("T") > -1)
                                    sub = sub.Substring(0, sub.IndexOf("T"));
                            }
                            else
                            {
                                // With no broadcast time, today's local date in short date format
                                // is used.
                                sub = DateTime.Now.ToShortDateString();
                            }

                            description = new MetadataItem("WM/SubTitle", string.Format("{0} {1}", title.Value, sub), MetadataItemType.String);
                            // This goes into the Context's own table, before the copy below, so
                            // later steps that read Context["MetaData"] see the generated
                            // subtitle.
                            metadata["WM/SubTitle"] = description;
                        }
                    }
                }

                // 'Movie'
                MetadataItem item1 = new MetadataItem("WM/MediaClassPrimaryID", new Guid("DB9830BD-3AB3-4FAB-8A37-1A995F7FF74B"), MetadataItemType.GUID);
                // These entries are set on top of the incoming items, in a copy that leaves the
                // Context's table as it was, and are written to the file together with them.
                metadata = new Hashtable(metadata);
                metadata["WM/MediaClassPrimaryID"] = item1;

                // SubClassID::'Movie'
                MetadataItem item2 = new MetadataItem("WM/MediaClassSecondaryID", new Guid("BA7F258A-62F7-47A9-B21F-4651C42A000E"), MetadataItemType.GUID);
                metadata["WM/MediaClassSecondaryID"] = item2;

                metadata["WM/WMRVContentProtected"] = new MetadataItem("WM/WMRVContentProtected", false, MetadataItemType.BOOL);

                // Files that pass the DVR-MS check or end in ".wmv", in any case, go through the
                // ASF editor.
                if (BaseSettings.ValidateDvrmsFile(targetFile, false) || Path.GetExtension(targetFile).ToLower() == ".wmv")
                {
                    Wellenor.Common.lows.Info("targetFile is ASF, use AsfMetadataEditor");
                    // The using block disposes the editor before the index step runs on the same
                    // file.
                    using (AsfMetadataEditor metaDataEditor = new AsfMetadataEditor(targetFile, false))
                    {
                         metaDataEditor.SetAttributes(metadata, false);
                    }

                    Wellenor.Common.lows.Info("Done migrating metadata.");

                    if (index)
                    {
                        // The indexer shares this action's Context and target key; its outcome
                        // does not change the true returned below.
                        WMVIndex indexFile = new WMVIndex();
                        indexFile.FileContext = this.TargetContext;
                        indexFile.Context = this.Context;
                        indexFile.Process();
                    }
                }
                else
                {
                    Wellenor.Common.lows.Info("Unsupported file type");
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Logs the full exception text, including the stack trace, and fails the step.
                Wellenor.Common.lows.Info(ex.ToString());
                return false;
            }
        }
    }
}
