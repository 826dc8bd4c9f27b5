/*
 * Provides PRX profile lookup for subclasses. Its own Process only renames the Context output file
 * to .wmv and logs that conversion is not implemented.
 */
using System;
using Wellenor.Common;
using System.IO;
using Wellenor.Plugins;

namespace Wellenor.Plugins
{
    [Serializable()]
    public class MPEG2WMV:BaseConvertor
    {
        private string _PrxFile = "cbrNTSC.prx";

        [PluginConfigure(ConfigType.File,"PRX files (*.prx)|*.prx")]
        public string PrxName
        {
            get
            {
                return _PrxFile;
            }
            set
            {
                // The name is stored before the existence check, so a rejected name remains in
                // _PrxFile when the exception is thrown.
                _PrxFile = value;
                if (!File.Exists(PrxFilePath))
                {
                    throw new FileNotFoundException("File not found",PrxFilePath);
                }
            }
        }

        protected override string GetDescription()
        {
            return "Convert MPEG to WMV (doesn't work yet)";
        }

        /// <summary>
        /// An existing file path is used directly; anything else is looked up in the prx folder
        /// under lows.AppPath.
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
        public override void Process()
        {
            string InFile = (string)this.Context[this.ContextFile];
            string OutFile = (string)this.Context["OutputFile"];

            OutFile = ChangeFileExtension(OutFile, "wmv");

            this.Context["OutputFile"] = OutFile;

            // Success is not assigned here.
            lows.Info("Not Implemented");

        }

    }
}
