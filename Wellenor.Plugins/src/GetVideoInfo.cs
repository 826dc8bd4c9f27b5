/*
 * Reads the video header of a recording that passes ValidateSbeFile and stores it, with an ATSC
 * flag, in Context["VideoHeader"]. Results are cached in a .vih XML file, either in the folder
 * from the static settings or next to the recording when StoreXmlWithFiles is set. When that cache
 * file exists, it is read instead of the recording.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Xml.Serialization;

using D = DirectShowLib;

using babgVant.DvrmsToolbox.Shared;
using Wellenor.Common;

namespace Wellenor.Plugins
{
	/// <summary>
	/// Reads the video header information of a recording
	/// </summary>
	[Serializable]
	public class GetVideoInfo : BaseAction
    {
        private string _ContextFile = "InputFile";
        /// <summary>
        /// Static, so every instance shares one settings object for the cache folder.
        /// </summary>
        protected static Settings mySett = new Settings();

		#region Maintain Mine and Serialize and Default for parent and child

        [PluginConfigure(ConfigType.Context)]
        public string ContextFile
        {
            get { return _ContextFile; }
            set { _ContextFile = value; }
        }

		#endregion

        protected override string GetDescription()
        {
            return "Get Video Information";
        }

        /// <summary>
        /// Reads the video header of the file and stores it in the context
        /// </summary>
        public override void Process()
        {
            try
            {
                string szPath = mySett.ComXmlPath;
                if( BaseAction.mySettings.StoreXmlWithFiles )
                    szPath = Path.GetDirectoryName((string)Context[this.ContextFile]);
                // The cache name is the recording's file name with a vih extension; only the
                // folder varies.
                string szCacheFile = Path.GetFileName(BaseAction.ChangeFileExtension((string)Context[this.ContextFile], "vih"));

                // A file that fails this check leaves VideoHeader unset, yet the action still
                // reports success.
                if (BaseSettings.ValidateSbeFile((string)Context[this.ContextFile]))
                {
                    DtbVideoHeaderInfo vihdr = new DtbVideoHeaderInfo();
                    // A .vih cached by an earlier run is read back instead of the recording.
                    if (File.Exists(Path.Combine(szPath, szCacheFile)))
                        vihdr = (DtbVideoHeaderInfo)BaseSettings.DeserializeXml(Path.Combine(szPath, szCacheFile), typeof(DtbVideoHeaderInfo));
                    else
                        vihdr.vih = FileInformation.GetSBEFrameSize((string)Context[this.ContextFile]);
                    // A missing MetaData entry makes this cast yield null, so the indexer below
                    // throws and the action fails.
                    Hashtable metaData = (Hashtable)Context["MetaData"];
                    // When the metadata flag is present, it overrides any isAtsc value read from
                    // the cache.
                    if (metaData["WM/WMRVATSCContent"] != null)
                        vihdr.isAtsc = (bool)((MetadataItem)metaData["WM/WMRVATSCContent"]).Value;
                    Context["VideoHeader"] = vihdr;

                    // The header is written back on every run, so a cached file is refreshed with
                    // the current ATSC flag.
                    BaseSettings.SerializeXml(Path.Combine(szPath, szCacheFile), vihdr);
                    lows.Info("{0}x{1} : {2}x{3} ATSC={4}", vihdr.vih.SrcRect.right, vihdr.vih.SrcRect.bottom, vihdr.vih.PictAspectRatioX, vihdr.vih.PictAspectRatioY, vihdr.isAtsc);
                }
                this.Success = true;
            }
            catch (System.Exception exp)
            {
                lows.Info(exp.Message);
                this.Success = false;
            }
        }
    }
}
