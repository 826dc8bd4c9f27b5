/*
 * Splices the spans of a DVR-MS recording into a new file, running the work in a separate
 * AppDomain and blocking until the work reports completion or a stall. Splice writes to a
 * temporary file named from the target plus a new GUID, and replaces the target only once Success
 * is true. DoSplice creates the domain, hands the Splicer its progress and completion handlers,
 * waits on _wait and then unloads the domain. The two handlers share _wait and Success: whichever
 * sets _wait first decides the result, and the completion handler leaves Success alone when a
 * stall has already decided it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Wellenor.Common;

namespace Wellenor.Plugins
{
    public class DVRMSSplicer
    {
        private VideoSpanCollection spans;
        private string outFilePath;
        private bool Success;
        private ManualResetEvent _wait;
        private int _iterationsAtCurrent = 0;
        private double _currentPct = 0d;
        private bool hideProgress = false;
        private int _retryOffset = 1;
        private int _allowedIterations = 10;
        protected bool _removeMetaData = false;

        private Settings mySettings = new Settings();

        public bool RemoveMetaData
        {
            get { return this._removeMetaData; }
            set { this._removeMetaData = value; }
        }

        /// <summary>
        /// These settings are exposed as strings; Convert.ToInt32 throws FormatException for text
        /// that is not a number.
        /// </summary>
        public string RetryOffset 
        {
            get 
            { 
                return _retryOffset.ToString(); 
            }
            set 
            { 
                _retryOffset = Convert.ToInt32(value); 
            } 
        }

        /// <summary>
        /// Sets how many consecutive equal progress reports gen_ProgressChanged accepts before it
        /// ends the splice.
        /// </summary>
        public string AllowedIterations
        {
            get
            {
                return this._allowedIterations.ToString();
            }
            set
            {
                this._allowedIterations = Convert.ToInt32(value);
            }
        }

        public DVRMSSplicer(VideoSpanCollection spans, string outFilePath)
        {
            this.spans = spans;
            this.outFilePath = outFilePath;
        }

        public bool Splice(bool hideProgress)
        {
            this.hideProgress = hideProgress;

            // The final file is replaced only after a successful splice. A failed or hung splice
            // leaves any existing output untouched, and its temporary file is removed.
            string prepOutputFile = BaseAction.AppendToFileName(outFilePath, Guid.NewGuid().ToString(), true);

            FileInfo OutFile = new FileInfo(prepOutputFile);

            BaseSettings.CheckWriteAccess(outFilePath);

            lows.Info("OutputFile={0}", prepOutputFile);

            // This check runs after CheckWriteAccess; a missing directory returns false without
            // splicing.
            if (!Directory.Exists(Path.GetDirectoryName(outFilePath)))
            {
                lows.Info("Directory: {0} does not exist",Path.GetDirectoryName(outFilePath));
                return false;
            }
            DoSplice(OutFile, spans);

            if (Success)
            {
                if (File.Exists(outFilePath)) File.Delete(outFilePath);
                // Any existing file at the target is deleted first because File.Move does not
                // overwrite.
                File.Move(prepOutputFile, outFilePath);
            }
            else if (File.Exists(prepOutputFile)) File.Delete(prepOutputFile);

            return Success;
        }
        
        protected void DoSplice(FileInfo OutFile, VideoSpanCollection spans)
        {
            Splicer gen = null;
            AppDomain appDomain = null;

            using (DisposalCleanup disp = new DisposalCleanup())
            {
                try
                {
                    ProgressChangedEventHandler pceh = new ProgressChangedEventHandler(gen_ProgressChanged);
                    ConversionCompletedEventHandler ccceh = new ConversionCompletedEventHandler(gen_ConversionComplete);

                    // A fresh, uniquely named domain lets AppDomain.Unload in the finally block
                    // release what the Splicer loaded, even after a hang.
                    appDomain = AppDomain.CreateDomain(Guid.NewGuid().ToString());
                    _wait = new ManualResetEvent(false);

                    gen = (Splicer)appDomain.CreateInstanceAndUnwrap("Wellenor.Plugins", "Wellenor.Plugins.Splicer", true, BindingFlags.Default, null, null, null, null, null);
                    disp.Add(gen);

                    lows.Info("Begin splice");

                    // The handlers are passed into the other domain so the Splicer can call back
                    // into this object; metadata is kept unless RemoveMetaData is set.
                    gen.DoWork(OutFile, spans, pceh, ccceh, !_removeMetaData);

                    // Blocks until a handler sets _wait; after a hang, the domain is unloaded
                    // without waiting for the Splicer to finish.
                    _wait.WaitOne();

                    gen.UnHook(pceh, ccceh);
                }
                catch (Exception ex)
                {
                    // Any failure, including one from creating the domain, reaches Splice as a
                    // wrapped exception rather than as a false result.
                    throw new Exception("Error in splicer", ex);
                }
                finally
                {
                    gen = null;
                    if (!(appDomain == null)) AppDomain.Unload(appDomain);
                    if (_wait != null) _wait.Close();
                }
            }
        }

        /// <summary>
        /// Hang detection runs whether or not progress is shown; hideProgress only stops the
        /// logging.
        /// </summary>
        protected void gen_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // With the default limit of 10, a new value resets the count. The next nine equal
            // reports are logged, the tenth ends the splice, and any later ones are ignored.
            if (e.ProgressPercentage != _currentPct)
            {
                // No problem has occurred.
                _currentPct = e.ProgressPercentage;
                _iterationsAtCurrent = 0;
                if (!hideProgress) lows.Info(string.Format("{0:##.##}%",e.ProgressPercentage));
            }
            // The generator has hit a problem state or has hung. If the percentage value remains the same for
            // the allowed number of iterations, the process is ended.

            else
            {
                _iterationsAtCurrent++;

                if (_iterationsAtCurrent < _allowedIterations)
                {
                    //Continue Processing
                    if (!hideProgress) lows.Info(string.Format("{0:##.##}%",e.ProgressPercentage));
                }
                else if (_iterationsAtCurrent == _allowedIterations)
                {
                    // Don't waste any time trying to process.
                    lows.Info("DvrmsCutOutCommercials has hung, ending process");
                    Success = false;
                    if (_wait != null) _wait.Set();
                    return;
                }
            }
        }

        /// <summary>
        /// Success is true only when no error was reported and the splice was not already judged
        /// hung.
        /// </summary>
        private void gen_ConversionComplete(object sender, ConversionCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                lows.Info(e.Error.Message);
            }
            // WaitOne(0) tests the event without waiting. If _wait is already set, the stall
            // handler has already set Success to false, and that result stands.
            if (!_wait.WaitOne(0)) Success = e.Error == null;
            lows.Info("End Splice");
            if (_wait != null) _wait.Set();
        }

    }
}
