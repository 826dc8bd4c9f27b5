/*
 * Copies a file to a folder on a connected device using RAPIWrap. The file's path is read from the
 * shared Context under a configurable key, which defaults to "OutputFile". Process builds the
 * device path, attaches progress and completion handlers that log, applies the connection timeout
 * and sets Success from the copy's return value. Any exception is logged and sets Success to
 * false.
 */
using System;
using System.IO;
using Wellenor.Common;

namespace Wellenor.Plugins
{
    [Serializable]
    public class CopyToPPC : BaseAction
    {
        private string _ContextFile = "OutputFile";
        private string _destinationPath = @"\Storage Card";
        private string _connectionTimeout = "10";

        [PluginConfigure(ConfigType.ContextFile)]
        public string ContextFile
        {
            get { return _ContextFile; }
            set { _ContextFile = value; }
        }

        public string DestinationPath
        {
            get { return _destinationPath; }
            set { _destinationPath = value; }
        }

        public string ConnectionTimeout
        {
            get { return _connectionTimeout; }
            set { _connectionTimeout = value; }
        }

        protected override string GetDescription()
        {
            return string.Format("Copy the file in Context[\"{0}\"] to \"{1}\" on the connected PPC", ContextFile, DestinationPath);
        }

        public override void Process()
        {
            string srcFile = (string)Context[ContextFile];
            // Only the source file name is kept. For example, C:\rec\show.wmv with the default
            // destination gives \Storage Card\show.wmv.
            string outPath = Path.Combine(DestinationPath, Path.GetFileName(srcFile));
            try
            {
                RAPIWrap rw = new RAPIWrap();
                rw.Status += new CopyFileStatus(rw_Status);
                rw.Complete += new CopyFileComplete(rw_Complete);
                // ConnectionTimeout is kept as text. A non-numeric value makes Convert.ToInt32
                // throw here, and the catch turns that into a logged failure.
                rw.ConnectionTimeout = Convert.ToInt32(ConnectionTimeout);
                Success = rw.copyFileToPDA(srcFile, outPath);
            }
            catch (Exception e)
            {
                lows.Info(e.Message);
                Success = false;
            }
        }

        private void rw_Status(ProgressEventArgs e)
        {
            // Progress is logged only when Context["HideProgress"] holds false. The value is cast
            // directly to bool.
            if (!(bool)Context["HideProgress"])
                lows.Info("{0:##.##}%", e.ProgressPercentage);
        }

        private void rw_Complete(CompletedEventArgs e)
        {
            if (e.Error == null)
                lows.Info("Copy Complete");
            else
                lows.Info(e.Error.Message);
        }
    }
}
