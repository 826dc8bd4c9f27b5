/*
 * Turns a list of commercial start and stop times from the context into spans of one DVR-MS file,
 * then splices them into a new file. The new file holds either the program between the commercials
 * or the commercials themselves. Process builds the spans and splices into a uniquely named temp
 * file, then replaces the output file with it. If the splice fails or is judged hung, Process
 * copies the input minus RetryOffset seconds at each end, shifts the spans onto that copy and
 * splices once more. DoSplice runs the splicer in its own AppDomain and blocks on a
 * ManualResetEvent, which the completion handler or the hang check in the progress handler sets.
 * CutDVRMSFile adds an option to leave metadata out.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Collections;
using System.Runtime.Remoting;
using Wellenor.Common;

using babgVant.DvrmsToolbox.Shared;


namespace Wellenor.Plugins
{
    [Serializable]
    public class DvrmsCutOutCommercials : BaseAction
    {
        #region Config variables
        /// <summary>
        /// Seconds trimmed from both ends of the input when the retry copy is built; the value is
        /// stored as an int, so the setter throws on a non-integer string.
        /// </summary>
        public string RetryOffset
        {
            get {return _retryOffset.ToString();}
            set {_retryOffset = Convert.ToInt32(value);}
        }

        /// <summary>
        /// Consecutive progress reports at an unchanged percentage that are tolerated before a
        /// splice is judged hung; the default is 10.
        /// </summary>
        public string AllowedIterations
        {
            get {return _allowedIterations.ToString();}
            set {_allowedIterations = Convert.ToInt32(value);}
        }

        private int _allowedIterations = 10;
        private int _retryOffset = 1;
        /// <summary>
        /// Counts repeated reports at _currentPct; DoSplice resets it, and so does every change of
        /// percentage, while _currentPct itself carries over between DoSplice calls.
        /// </summary>
        private int _iterationsAtCurrent = 0;
        private double _currentPct = 0.0;
        #endregion
        bool _outputCommercials;
        bool _saveOutput;
        /// <summary>
        /// A new event is created for each DoSplice call and closed in its finally block; it is
        /// marked NonSerialized, so it is not part of the serialized action.
        /// </summary>
        [NonSerialized]
        private ManualResetEvent _wait;
        /// <summary>
        /// When true, DoSplice passes false as the last DoWork argument; here it is set only
        /// through CutDVRMSFile.RemoveMetaData.
        /// </summary>
        protected bool _removeMetaData;

        public bool SaveOutput
        {
            get { return _saveOutput; }
            set { _saveOutput = value; }
        }

        public bool OutputCommercials
        {
            get { return _outputCommercials; }
            set { _outputCommercials = value; }
        }

        /// <summary>
        /// when true the last segment is ignored.
        /// </summary>
        bool _skipLastSpan;
        public bool SkipLastSpan
        {
            get { return _skipLastSpan; }
            set { _skipLastSpan = value; }
        }

        protected override string GetDescription()
        {

            if (OutputCommercials)
                return "Output commercials from DVR-MS file";
            return "Cut commercials out of DVR-MS file";
        }

        /// <summary>
        /// The result is reported through Success; every exception thrown inside, including those
        /// for missing context values, is logged and ends as Success = false.
        /// </summary>
        public override void Process()
        {
            double curEndPos = 0;
            string inFile = (string)Context["InputFile"];
            string outFile;
            // Each entry is cast to double[] and read as {start, stop} in seconds; cut mode chains
            // entries, so they are expected in time order.
            ArrayList comList = (ArrayList)Context["Commercials"];
            VideoSpanCollection spans = new VideoSpanCollection();
            double duration = 0;
            try
            {
                // Both the output path and the input file must be valid to continue.
                base.Success = ValidateOutputPath() && BaseSettings.ValidateDvrmsFile(inFile);
                if (!base.Success)
                    return;


                

                // With SaveOutput the output keeps its directory, takes a .dvr-ms extension and is
                // written back to the context; otherwise it goes into the temp directory and
                // Context["OutputFile"] is left as it was.
                if (SaveOutput)
                {
                    outFile = ChangeFileExtension((string)Context["OutputFile"], "dvr-ms");
                    Context["OutputFile"] = outFile;
                }
                else
                    outFile = Path.Combine(mySettings.TempDirectory,
                        ChangeFileExtension((string)Context["OutputFile"], "dvr-ms", false));

                if (comList == null)
                    throw new ArgumentNullException("Commercials", "Commercials list cannot be null.");

                if (inFile == null)
                    throw new ArgumentNullException("InputFile", "InputFile cannot be null.");

                if (!File.Exists(inFile))
                    throw new ArgumentException("InputFile must exist.", "InputFile");

                if (outFile == null)
                    throw new ArgumentNullException("OutputFile", "OutputFile cannot be null.");

                //get the Duration of the dvr-ms file currently being processed
                AsfParse parser = new AsfParse(inFile);
                AsfMetadataItem durItem = parser.GetAttributes()["Duration"];
                // The Duration attribute is in 100-nanosecond units, so dividing by 10,000,000
                // gives seconds; for example, 18,000,000,000 becomes 1800 s.
                duration = ((ulong)durItem.Value) / 10000000.0;
                lows.Info("Duration = {0}", duration);

                // In cut mode each span runs from the end of the previous commercial to the start
                // of the current one. For example, commercials {300,420} and {900,1020} give spans
                // 0–300 and 420–900, and curEndPos ends at 1020. In output mode each commercial
                // becomes a span as it is.
                for (int i = 0; i < comList.Count; i++)
                {
                    VideoSpan curSpan = new VideoSpan();
                    double[] curCom = (double[])comList[i];

                    // When the final entry is skipped in cut mode, curEndPos stays at the previous
                    // commercial's end, so the trailing span below starts there.
                    if (SkipLastSpan && i == comList.Count - 1)
                        lows.Info("Skip Span - {0}, {1}", curCom[0], curCom[1]);
                    else
                    {

                        if (OutputCommercials)
                        {
                            curSpan.File = new FileInfo(inFile);
                            curSpan.StartPosition = curCom[0];
                            curSpan.StopPosition = curCom[1];
                        }
                        else
                        {
                            curSpan.File = new FileInfo(inFile);
                            curSpan.StartPosition = curEndPos;
                            curSpan.StopPosition = curCom[0];
                            curEndPos = curCom[1];
                        }

                        // Only spans longer than 2 seconds are kept; spans between 0.01 and 2
                        // seconds are logged, and shorter ones are dropped without a message.
                        if ((curSpan.StopPosition - curSpan.StartPosition) > 2)
                        {
                            spans.Add(curSpan);
                            LogSpan(curSpan);
                        }
                        else if (((curSpan.StopPosition - curSpan.StartPosition) > .01)) //Just filter out true zero span. Should not be any
                            lows.Info("Span is smaller than 2 seconds : span length = {0}", (curSpan.StopPosition - curSpan.StartPosition));
                    }
                }

                // In cut mode the program after the last commercial is added, from curEndPos to
                // the duration; with a duration of 1800 the example above gives 1020–1800.
                if (!OutputCommercials)
                {
                    VideoSpan lastSpan = new VideoSpan();
                    lastSpan.File = new FileInfo(inFile);
                    lastSpan.StartPosition = curEndPos;
                    lastSpan.StopPosition = duration;
                    // Both ends are truncated to whole seconds, so a start and stop within one
                    // second, such as 1799.2 and 1799.8, add nothing and log nothing.
                    if ((int)lastSpan.StartPosition != (int)lastSpan.StopPosition)
                    {
                        if ((lastSpan.StopPosition - lastSpan.StartPosition) > 2)
                        {
                            spans.Add(lastSpan);
                            LogSpan(lastSpan);
                        }
                        else
                            lows.Info("Span is smaller than 2 seconds : span length {0} - {1} = {2}", lastSpan.StopPosition, lastSpan.StartPosition, (lastSpan.StopPosition - lastSpan.StartPosition));
                    }

                    Context["CutDvrmsFile"] = outFile;
                }
                else
                {
                    // Output mode appends "_commercials" to the name, so the cut file and the
                    // commercials file of one recording get different names.
                    outFile = AppendToFileName(outFile, "_commercials", true);
                    Context["CutCommercialsDvrmsFile"] = outFile;
                }

                // The exception goes to the catch below, so no splice runs and Success becomes
                // false.
                if (spans.Count == 0)
                    throw new Exception("No Spans greater then 2 seconds found");

                //use unique temp name to eliminate conflict between threads
                string tempFile = AppendToFileName(outFile, Guid.NewGuid().ToString(), true);
                FileInfo outFileInfo = new FileInfo(tempFile);


                // Write access is checked on the final path, even though the splice first goes to
                // the temp name.
                BaseSettings.CheckWriteAccess(outFile);

                lows.Info("OutputFile={0}", tempFile);

                // DoSplice sets Success through the event handlers; exceptions from it reach the
                // outer catch.
                DoSplice(outFileInfo, spans);

                if (!Success)
                {
                    lows.Info("Adjust file by {0}", _retryOffset);

                    try
                    {
                        // A failed delete of the temp file is only logged, and the retry goes on
                        // either way.
                        GC.Collect();
                        lows.Info("Try to delete {0}", tempFile);
                        if (File.Exists(tempFile))
                            File.Delete(tempFile);
                        lows.Info("{0} deleted", tempFile);
                    }
                    catch (Exception exc)
                    {
                        lows.Info(exc.Message);
                        lows.Info("Could not delete file");
                    }


                    VideoSpanCollection retrySpans = new VideoSpanCollection();
                     
                    // The retry copy has a unique temp name, so concurrent retries in the same temp
                    // directory do not share it; it is deleted once the retry is done.
                    FileInfo tempFileInfo = new FileInfo(Path.Combine(mySettings.TempDirectory, @"tempDVRMS" + Guid.NewGuid().ToString() + ".dvr-ms"));
                    // The retry copy covers the input from _retryOffset to duration minus
                    // _retryOffset; with a duration of 1800 and an offset of 1, that is seconds 1
                    // to 1799, a copy 1798 s long.
                    VideoSpan tempSpan = new VideoSpan();
                    tempSpan.File = new FileInfo(inFile);

                    tempSpan.StartPosition = _retryOffset;
                    // The retry copy drops _retryOffset seconds at both ends, so the original
                    // spans are shifted by the start offset and kept inside the copy.
                    tempSpan.StopPosition = duration - _retryOffset;
                    retrySpans.Add(tempSpan);
                    LogSpan(tempSpan);

                    DoSplice(tempFileInfo, retrySpans);

                    if (Success)
                    {
                        // Success is cleared so that only the second splice decides the result.
                        Success = false;
                        foreach (VideoSpan newSpan in spans)
                        {
                            // The spans are changed in place, so the collection now points at the
                            // copy instead of the input.
                            newSpan.File = tempFileInfo;
                            // Worked example with offset 1: span 420–900 becomes 419–899. A start
                            // of 0 is clamped to 0, and a stop of 1800 is clamped to 1799 − 1 =
                            // 1798, the end of the copy.
                            newSpan.StartPosition = Math.Max(0, newSpan.StartPosition - _retryOffset);
                            newSpan.StopPosition = Math.Min(tempSpan.StopPosition - _retryOffset, newSpan.StopPosition - _retryOffset);
                        }

                        tempFile = AppendToFileName(outFile, Guid.NewGuid().ToString(), true);
                        outFileInfo = new FileInfo(tempFile);
                        lows.Info("Retry Splice");
                        DoSplice(outFileInfo, spans);

                        if (Success)
                        {
                            // The existing output is removed first because File.Move throws when
                            // the destination exists. After each IOException,
                            // ReleaseFileHandle.Release is called and the delete is tried again,
                            // with no limit on attempts.
                            if (File.Exists(outFile))
                            {
                                while (true)
                                {
                                    try
                                    {
                                        File.Delete(outFile);
                                        break;
                                    }
                                    catch (IOException exc)
                                    {
                                        lows.Info(exc.Message);
                                        ReleaseFileHandle.Release(outFile);
                                    }
                                }
                            }

                            File.Move(tempFile, outFile);
                        }
                    }
                    else
                        lows.Info("Failed to create new dvr-ms to splice");
                    // The copy is deleted whether or not the second splice worked; FileInfo.Delete
                    // does nothing if the file is absent.
                    tempFileInfo.Delete();
                }
                else
                {
                    // Same replace-then-move step as the retry path, applied to the first splice's
                    // temp file.
                    if (File.Exists(outFile))
                    {
                        while (true)
                        {
                            try
                            {
                                File.Delete(outFile);
                                break;
                            }
                            catch (IOException exc)
                            {
                                lows.Info(exc.Message);
                                ReleaseFileHandle.Release(outFile);
                            }
                        }
                    }
                    File.Move(tempFile, outFile);
                }


                //exit function
                return;

            }
            // handle any exceptions appropriately
            catch (Exception e)
            {
                lows.Info(e.Message);
                base.Success = false;
            }
        }


        /// <summary>
        /// Each call creates a fresh, uniquely named AppDomain, creates the Splicer from the
        /// Wellenor.Plugins assembly inside it, and unloads the domain in finally. Any exception is
        /// wrapped as "Error in splicer", and the outer catch of Process turns it into Success =
        /// false.
        /// </summary>
        protected void DoSplice(FileInfo OutFile, VideoSpanCollection spans)
        {
            using (DisposalCleanup dc = new DisposalCleanup())
            {
                AppDomain domain = null;
                Splicer splicer;
                try
                {
                    ProgressChangedEventHandler progressChangedEventHandler = new ProgressChangedEventHandler(gen_ProgressChanged);
                    ConversionCompletedEventHandler conversionCompletedEventHandler = new ConversionCompletedEventHandler(gen_ConversionComplete);

                    domain = AppDomain.CreateDomain(Guid.NewGuid().ToString());
                    _wait = new ManualResetEvent(false);
                    // Resetting the count makes the hang check of this splice start from zero.
                    _iterationsAtCurrent = 0;

                    // The Splicer lives in the other domain; the two handlers are handed to it and
                    // detached by UnHook once the wait ends.
                    splicer = (Splicer)domain.CreateInstanceAndUnwrap("Wellenor.Plugins", "Wellenor.Plugins.Splicer");
                    dc.Add(splicer);


                    lows.Info("Begin splice");
                    // Passing !_removeMetaData means true keeps metadata and false drops it.
                    splicer.DoWork(OutFile, spans, progressChangedEventHandler, conversionCompletedEventHandler, !_removeMetaData);

                    // Waits with no timeout; only completion or the hang check in
                    // gen_ProgressChanged, which runs whether or not progress is shown, releases it.
                    _wait.WaitOne();
                    splicer.UnHook(progressChangedEventHandler, conversionCompletedEventHandler);
                }
                catch (Exception exc)
                {
                    throw new Exception("Error in splicer", exc);
                }
                finally
                {
                    splicer = null;
                    if (domain != null)
                        AppDomain.Unload(domain);
                    if (_wait != null)
                        _wait.Close();
                }
            }
        }

        /// <summary>
        /// A new percentage resets the repeat count and returns. Each repeat of the same percentage
        /// adds one, and when the count reaches _allowedIterations the splice is marked failed and
        /// the wait is released. With 10, the tenth repeat at 42% triggers it, and later repeats
        /// pass the check without effect.
        /// </summary>
        protected void gen_ProgressChanged(
            object sender,
            ProgressChangedEventArgs e)
        {
            // Only the logging depends on HideProgress; the hang check always runs.
            bool show = !(bool)Context["HideProgress"];
            if (e.ProgressPercentage != _currentPct)
            {
                _currentPct = e.ProgressPercentage;
                _iterationsAtCurrent = 0;
                if (show)
                    lows.Info(string.Format("{0:##.##}%", e.ProgressPercentage));
                return;
            }

            _iterationsAtCurrent++;
            if (_iterationsAtCurrent < _allowedIterations)
            {
                if (show)
                    lows.Info(string.Format("{0:##.##}%", e.ProgressPercentage));
                return;
            }


            if (_iterationsAtCurrent == _allowedIterations)
            {
                lows.Info("DvrmsCutOutCommercials has hung, ending process");
                Success = false;
                
                
                if (_wait != null)
                    _wait.Set();
            }

        }

        /// <summary>
        /// Success is set here only when the event is not already signalled; the event is then set
        /// so DoSplice stops waiting.
        /// </summary>
        private void gen_ConversionComplete(
            object sender,
            ConversionCompletedEventArgs e)
        {
            if (e.Error != null)
                lows.Info(e.Error.Message);

            // An error, or a splice already judged hung, leaves Success false.
            if (!_wait.WaitOne(0))
                Success = e.Error == null;
            lows.Info("End Splice");
            if (_wait != null)
                _wait.Set();
        }

        /// <summary>
        /// Writes a span's start and stop seconds to the log; it is static, so callers outside an
        /// instance can use it.
        /// </summary>
        internal static void LogSpan(VideoSpan newSpan)
        {
            lows.Info("Span created - {0}, {1}", newSpan.StartPosition, newSpan.StopPosition); 
        }
    }

    /// <summary>
    /// Same cutting and output behaviour as the base class, but it exposes RemoveMetaData, which
    /// DoSplice reads through _removeMetaData.
    /// </summary>
    [Serializable]
    public class CutDVRMSFile : DvrmsCutOutCommercials
    {
        public bool RemoveMetaData
        {
            get { return _removeMetaData; }
            set { _removeMetaData = value; }
        }

        protected override string GetDescription()
        {
            string meta = string.Empty;
            if (RemoveMetaData) 
                meta = " w/o metadata";

            // The description gets a " w/o metadata" suffix when RemoveMetaData is set, in either
            // mode.
            if (OutputCommercials)
                return string.Format("Output commercials from DVR-MS file{0}", meta);
            return string.Format("Cut commercials out of DVR-MS file{0}", meta);
        }
    }
}
