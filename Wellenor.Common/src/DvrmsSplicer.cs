using System;
using System.IO;
using System.Threading;
using DirectShowLib;
using DirectShowLib.SBE;

namespace Wellenor.Common
{
    /// <summary>
    /// Joins spans of DVR-MS recordings, in their order, into one new recording through the Stream
    /// Buffer Engine's recording composer, which copies without re-encoding. It may be created in
    /// another AppDomain: it is used there by reference, and its spans and event arguments are
    /// serializable.
    /// </summary>
    public class DvrmsSplicer : FileConverter
    {
        private FileInfo _target;
        private VideoSpanCollection _spans;
        private bool _copyMetadata;
        private bool _overwriteMetadata;
        private int _lastPercentage;
        private int _lastSeconds;

        /// <summary>
        /// copyMetadata: the joined file gets the attributes (title, description, ...) of the first
        /// span's recording; overwriteMetadata: those replace the attributes that the joined file
        /// already has, rather than only adding the ones it lacks.
        /// </summary>
        public DvrmsSplicer(FileInfo target, VideoSpanCollection spans, bool copyMetadata, bool overwriteMetadata)
            : base(FirstFile(spans).FullName, TargetPath(target))
        {
            foreach (VideoSpan span in spans)
            {
                if (span == null || span.File == null)
                {
                    throw new ArgumentException("Every span must name its recording.", "spans");
                }
                if (span.StartPosition < 0 || span.StopPosition <= span.StartPosition)
                {
                    throw new ArgumentException(string.Format("The span {0} - {1} of {2} is empty or negative.", span.StartPosition, span.StopPosition, span.File.FullName), "spans");
                }
            }
            _target = target;
            _spans = spans;
            _copyMetadata = copyMetadata;
            _overwriteMetadata = overwriteMetadata;
        }

        private static FileInfo FirstFile(VideoSpanCollection spans)
        {
            if (spans == null)
            {
                throw new ArgumentNullException("spans");
            }
            foreach (VideoSpan span in spans)
            {
                if (span == null || span.File == null)
                {
                    throw new ArgumentException("Every span must name its recording.", "spans");
                }
                return span.File;
            }
            throw new ArgumentException("There must be at least one span.", "spans");
        }

        private static string TargetPath(FileInfo target)
        {
            if (target == null)
            {
                throw new ArgumentNullException("target");
            }
            return target.FullName;
        }

        /// <summary>Used from another AppDomain, it lives as long as that domain keeps it.</summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        protected override object DoWork()
        {
            double totalSeconds = 0;
            foreach (VideoSpan span in _spans)
            {
                if (!span.File.Exists)
                {
                    throw new FileNotFoundException("File not found", span.File.FullName);
                }
                totalSeconds += span.StopPosition - span.StartPosition;
            }

            IStreamBufferRecComp composer = (IStreamBufferRecComp)new StreamBufferComposeRecording();
            DisposalCleanup.Add(composer);

            // The first recording is the template of the new one's streams.
            int hr = composer.Initialize(OutputFilePath, InputFilePath);
            DsError.ThrowExceptionForHR(hr);

            bool closed = false;
            // Each AppendEx returns only when its span is copied, so the progress (and a cancel) is
            // polled beside it.
            Timer poll = null;
            try
            {
                OnProgressChanged(0);
                _lastPercentage = 0;
                _lastSeconds = -1;
                poll = new Timer(delegate { Poll(composer, totalSeconds); }, null, 1000, 1000);
                foreach (VideoSpan span in _spans)
                {
                    if (CancellationPending)
                    {
                        throw new OperationCanceledException("The splice was cancelled.");
                    }
                    hr = composer.AppendEx(span.File.FullName, ToReferenceTime(span.StartPosition), ToReferenceTime(span.StopPosition));
                    if (hr < 0 && CancellationPending)
                    {
                        throw new OperationCanceledException("The splice was cancelled.");
                    }
                    DsError.ThrowExceptionForHR(hr);
                }
                StopPolling(ref poll);
                hr = composer.Close();
                closed = true;
                DsError.ThrowExceptionForHR(hr);
            }
            finally
            {
                StopPolling(ref poll);
                if (!closed)
                {
                    composer.Close();
                }
            }

            if (_copyMetadata)
            {
                using (DvrmsMetadataEditor source = new DvrmsMetadataEditor(InputFilePath))
                using (DvrmsMetadataEditor target = new DvrmsMetadataEditor(OutputFilePath))
                {
                    target.CopyMetadataFromSource(source, _overwriteMetadata, true);
                }
            }
            OnProgressChanged(100);
            _target.Refresh();
            return null;
        }

        /// <summary>
        /// Raises the share of the seconds written so far when it changes, and again when nothing
        /// was written since the last poll (so a caller that counts repeats sees a stall); passes a
        /// cancel on to the composer.
        /// </summary>
        private void Poll(IStreamBufferRecComp composer, double totalSeconds)
        {
            try
            {
                if (CancellationPending)
                {
                    composer.Cancel();
                    return;
                }
                int seconds;
                if (composer.GetCurrentLength(out seconds) < 0)
                {
                    return;
                }
                int percentage = (int)Math.Max(0, Math.Min(99, seconds * 100 / totalSeconds));
                if (percentage != _lastPercentage || seconds == _lastSeconds)
                {
                    _lastPercentage = percentage;
                    OnProgressChanged(percentage);
                }
                _lastSeconds = seconds;
            }
            catch (Exception e)
            {
                // A timer thread has no caller to take it; the splice itself goes on.
                lows.Info("Splice progress: {0}", e.Message);
            }
        }

        /// <summary>Stops the timer and waits for a poll in progress, so none reaches a closed composer.</summary>
        private static void StopPolling(ref Timer poll)
        {
            if (poll == null)
            {
                return;
            }
            using (ManualResetEvent done = new ManualResetEvent(false))
            {
                if (poll.Dispose(done))
                {
                    done.WaitOne();
                }
            }
            poll = null;
        }

        /// <summary>Seconds to DirectShow's 100-nanosecond units.</summary>
        private static long ToReferenceTime(double seconds)
        {
            return (long)Math.Round(seconds * 10000000);
        }
    }
}
