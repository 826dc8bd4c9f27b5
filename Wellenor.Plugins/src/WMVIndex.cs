/*
 * Indexes the file named by a Context entry through the Windows Media Format indexer and blocks
 * until indexing ends. Process creates a ManualResetEvent, hands it to a StatusCallback, starts
 * indexing and waits. The callback sets the event on an error or stop status and records whether
 * it succeeded, which Process copies into Success. The indexer and callback are registered with
 * DisposalCleanup so they are released when the using block ends.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.IO;
using Wellenor.Common;
using System.Xml.Serialization;

namespace Wellenor.Plugins
{
    [Serializable]
    public class WMVIndex : BaseAction
    {
        #region WMCreateIndexer
        [DllImport("WMVCore.dll", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true, PreserveSig = false)]
        static extern IWMIndexer WMCreateIndexer();
        #endregion

        private string _fileContext = "InputFile";
        [PluginConfigure(ConfigType.PropertyContextTextbox)]
        public string FileContext
        {
            get { return _fileContext; }
            set { _fileContext = value; }
        }

        [NonSerialized]
        private ManualResetEvent mr;
        
        protected override string GetDescription()
        {
            return "Indexes a WMV file";
        }

        public override void Process()
        {

            string input = (string)Context[this.FileContext];


            // A missing file returns before the try block, so Success keeps whatever value it
            // already had.
            if (!File.Exists(input))
            {
                lows.Info("Cannot locate {0}", input);
                return;
            }

            try
            {
                this.mr = new ManualResetEvent(false);
                DisposalCleanup dc = new DisposalCleanup();
                using (dc)
                {
                    IWMIndexer Indexer = WMCreateIndexer();
                    dc.Add(Indexer);
                    StatusCallback cb = new StatusCallback(mr);
                    dc.Add(cb);
                    IntPtr context = IntPtr.Zero;

                    Indexer.StartIndexing(input, cb, context);
                    // The wait has no timeout; it ends only when the callback sets the event on
                    // WMT_ERROR or WMT_STOPPED.
                    mr.WaitOne();

                    this.Success = cb.Success;
                }
            }
            catch (Exception ex)
            {
                // An exception is logged and Success is left unchanged; the finally block still
                // closes the event.
                lows.Info(ex.Message);
            }
            finally
            {
                if (this.mr != null)
                    this.mr.Close();
            }
        }

        /// <summary>
        /// Receives indexer status calls and turns the first error or stop into a success flag plus
        /// a signal on the shared event. Afterwards it drops its reference, so the event is set
        /// only once.
        /// </summary>
        private class StatusCallback : MarshalByRefObject, IWMStatusCallback
        {
            private ManualResetEvent _mr;
            private bool _success = false;
            public bool Success
            {
                get { return this._success; }
            }
            public StatusCallback(ManualResetEvent mr)
            {
                this._mr = mr;
            }

            public void OnStatus(WMT_STATUS Status, int hr, WMT_ATTR_DATATYPE dwType, byte[] pValue, IntPtr pvContext)
            {
                int percentCompleted = 0;
                // The first byte of pValue is treated as the percentage; other statuses may carry
                // no payload (null or empty), hence the check.
                if (pValue != null && pValue.Length > 0)
                    percentCompleted = pValue[0];

                // This only logs; a value of 100 decides nothing about success or signalling.
                if (percentCompleted == 100)
                {
                    lows.Info("Done Indexing");
                }

                switch (Status)
                {
                    case WMT_STATUS.WMT_ERROR:
                        lows.Info("Error Indexing File");
                        this._success = false;
                        if (this._mr != null) this._mr.Set();
                        // A status that follows keeps the failure and sets no event.
                        this._mr = null;
                        break;
                    // WMT_STOPPED counts as success unless an error came first.
                    case WMT_STATUS.WMT_STOPPED:
                        if (this._mr != null)
                        {
                            this._success = true;
                            this._mr.Set();
                            this._mr = null;
                        }
                        break;
                }
            }
        }
    }
}
