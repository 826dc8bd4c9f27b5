/*
 * Copies recording metadata from a DVR-MS source to a target file, both named through context
 * keys, and picks the editor by target type. Targets that validate as DVR-MS or end in .wmv go
 * through AsfMetadataEditor, and WTV targets go through DvrmsMetadataEditor. Both paths then set
 * the same three attributes: the two media class GUIDs and WM/WMRVContentProtected = false. On the
 * first path, IndexFile can run WMVIndex on the target afterwards. Any failure inside Migrate is
 * logged and returns false.
 */
using System;
using System.Collections;
using System.IO;
using Wellenor.Common;
using DirectShowLib.SBE;

namespace Wellenor.Plugins
{
    [Serializable]
    public class MigrateMetaData : BaseAction
    {
        #region Config Options

        private string _sourceContext = "InputFile";
        private string _targetContext = "OutputFile";

        [PluginConfigure(ConfigType.ContextInput)]
        public string SourceContext
        {
            get { return _sourceContext; }
            set { _sourceContext = value; }
        }

        [PluginConfigure(ConfigType.ContextInput)]
        public string TargetContext
        {
            get { return _targetContext; }
            set { _targetContext = value; }
        }

        bool _indexFile;
        public bool IndexFile
        {
            get { return _indexFile; }
            set { _indexFile = value; }
        }
        #endregion

        protected override string GetDescription()
        {
            return string.Format(
                "Copy metadata from the dvr-ms file in Context[\"{0}\"] to the wmv file in Context[\"{1}\"]",
                SourceContext, TargetContext);
        }

        public override void Process()
        {
            // A null context value makes ToString throw here, before Migrate's own catch can
            // handle it.
            string strSource = Context[SourceContext].ToString();
            string strTarget = Context[TargetContext].ToString();
            base.Success = Migrate(strSource, strTarget, IndexFile);
        }

        /// <summary>
        /// Returns true only when both files exist, the target type is supported and no exception
        /// is thrown; on success the source editor is disposed by the using block.
        /// </summary>
        public bool Migrate(string sourceFile, string targetFile, bool index)
        {
            try
            {
                if (!File.Exists(sourceFile))
                {
                    lows.Info("Source file: {0} does not exist", sourceFile);
                    return false;
                }

                if (!File.Exists(targetFile))
                {
                    lows.Info("Target file: {0} does not exist", targetFile);
                    return false;
                }

                lows.Info("Migrating metadata");
                using (DvrmsMetadataEditor sourceEditor = new DvrmsMetadataEditor(sourceFile))
                {
                    // The DVR-MS/.wmv check runs before the WTV check; the .wmv case depends only
                    // on the extension, compared in lower case.
                    if (BaseSettings.ValidateDvrmsFile(targetFile, false) || Path.GetExtension(targetFile).ToLower() == ".wmv")
                    {
                        lows.Info("targetFile is DVR-MS, use AsfMetadataEditor");
                        using (AsfMetadataEditor targetEditor = new AsfMetadataEditor(targetFile, false))
                        {
                            // Copy the stuff that AsfMetadataEditor can handle
                            targetEditor.CopyMetadataFromSource(sourceEditor, false, true);

                            // Both paths fill the same Hashtable keyed by attribute name and pass
                            // it to SetAttributes.
                            IDictionary attribs = new Hashtable();
                            MetadataItem item = new MetadataItem("WM/MediaClassPrimaryID", new Guid("DB9830BD-3AB3-4FAB-8A37-1A995F7FF74B"), MetadataItemType.Guid);
                            attribs.Add("WM/MediaClassPrimaryID", item);
                            item = new MetadataItem("WM/MediaClassSecondaryID", new Guid("BA7F258A-62F7-47A9-B21F-4651C42A000E"), MetadataItemType.Guid);
                            attribs.Add("WM/MediaClassSecondaryID", item);
                            attribs.Add("WM/WMRVContentProtected", new MetadataItem("WM/WMRVContentProtected", false, MetadataItemType.Bool));
                            targetEditor.SetAttributes(attribs, false);
                        }
                        lows.Info("Done migrating metadata.");

                        // Indexing runs after the using block has disposed the target editor.
                        if (index)
                        {
                            WMVIndex indexer = new WMVIndex();
                            // WMVIndex finds the target through the same context key and shares
                            // this Context; its outcome is not checked, so Migrate still returns
                            // true.
                            indexer.FileContext = TargetContext;
                            indexer.Context = Context;
                            indexer.Process();
                        }
                    }
                    else if (BaseSettings.ValidateWtvFile(targetFile, false))
                    {
                        lows.Info("targetFile is WTV, use AsfMetadataEditor");
                        using (DvrmsMetadataEditor targetEditor = new DvrmsMetadataEditor(targetFile))
                        {
                            targetEditor.CopyMetadataFromSource(sourceEditor, false, true);

                            IDictionary attribs = new Hashtable();
                            MetadataItem item = new MetadataItem("WM/MediaClassPrimaryID", new Guid("DB9830BD-3AB3-4FAB-8A37-1A995F7FF74B"), MetadataItemType.Guid);
                            attribs.Add("WM/MediaClassPrimaryID", item);
                            item = new MetadataItem("WM/MediaClassSecondaryID", new Guid("BA7F258A-62F7-47A9-B21F-4651C42A000E"), MetadataItemType.Guid);
                            attribs.Add("WM/MediaClassSecondaryID", item);
                            attribs.Add("WM/WMRVContentProtected", new MetadataItem("WM/WMRVContentProtected", false, MetadataItemType.Bool));
                            targetEditor.SetAttributes(attribs, false);
                        }
                        lows.Info("Done migrating metadata.");

                    }
                    else
                    {
                        // Any other target type returns false; the source editor is still disposed
                        // by the using block.
                        lows.Info("Unsupported file type");
                        return false;
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                lows.Info(e.ToString());
                return false;
            }

        }
    }
}
