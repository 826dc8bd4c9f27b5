/*
 * Converts a DVR-MS file to WMA with ConvertToWMA, reusing the PRX lookup from MPEG2WMV and the
 * progress handler from BaseConvertor. It reports success when Convert returns without throwing.
 */
using System;
using System.Text;
using Wellenor.Common;
using System.IO;
using Wellenor.Plugins;

namespace Wellenor.Plugins
{
    [Serializable()]
    public class DVRMS2WMA : MPEG2WMV
    {

        /// <summary>
        /// PrxName's setter checks the file, so construction throws FileNotFoundException when
        /// cbr256.prx is found neither as given nor in the prx folder.
        /// </summary>
        public DVRMS2WMA()
        {
            PrxName = "cbr256.prx";
        }

        protected override string GetDescription()
        {
            return "Convert DVR-MS to WMA using configured profile";
        }

        public override void Process()
        {
            string InFile = (string)this.Context[this.ContextFile];
            string OutFile = (string)this.Context["OutputFile"];

            OutFile = ChangeFileExtension(OutFile, "wma");

            this.Context["OutputFile"] = OutFile;

            ConvertToWMA wc=null;

            if (!File.Exists(InFile))
            {
                this.Success = false;
                lows.Info("{0} does not exist", InFile);
                return;
            }

            try
            {
                if (!File.Exists(this.PrxFilePath))
                {
                    lows.Info("Prx File - {0} not found", PrxFilePath);
                    this.Success = false;
                    return;
                }

                lows.Info("Begin conversion of {0} to {1}", InFile, OutFile);

                wc = new ConvertToWMA(InFile, OutFile, this.PrxFilePath);
                // Progress goes through the inherited stall counter and logging, which read
                // Context["HideProgress"].
                wc.ProgressChanged += new ProgressChangedEventHandler(wc_ProgressChanged);
                wc.Convert();

                lows.Info("WMA conversion complete");
                // Success depends only on Convert returning; no completion event is awaited here.
                this.Success = true;
            }
            catch (Exception ex)
            {
                lows.Info(ex.Message);
                this.Success = false;
            }
        }
    }
}
