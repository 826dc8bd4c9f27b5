/*
 * Asks a media server to rescan its library by sending an authenticated GET to its GlobalCommand
 * URL with UpdateMediaLibrary as the command.
 */
using System;
using Wellenor.Common;
using System.Xml.Serialization;

namespace Wellenor.Plugins
{
    [Serializable]
    public class RescanSageMediaLibrary : BaseAction
    {
        protected override string GetDescription()
        {
            return "Rescan Sage Media Library";
        }

        public override void Process()
        {
            try
            {
                Settings s = new Settings();
                using (DtbWebClient client = new DtbWebClient())
	            {
                    client.Credentials = new System.Net.NetworkCredential(s.SageUsername, s.SagePassword);
                    // Server address and credentials come from a fresh Settings instance; the
                    // response text is discarded, and any exception fails the step.
                    client.DownloadString(String.Format("{0}/sage/GlobalCommand?command=UpdateMediaLibrary", s.SageServer));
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
