using System;
using System.Runtime.InteropServices;
using System.Threading;
using DirectShowLib;

namespace Wellenor.Common
{
    /// <summary>
    /// Base of a conversion from one file to another: a subclass does the work in DoWork, which runs
    /// either on the calling thread (Convert) or on a worker thread (ConvertAsync), usually by
    /// building a DirectShow graph and running it with RunGraph.
    /// </summary>
    public abstract class FileConverter : MarshalByRefObject
    {
        // WaitForCompletion's answer when its timeout ends before the graph does.
        private const int E_ABORT = unchecked((int)0x80004004);
        private const int PollMilliseconds = 1000;

        private string _inputFilePath;
        private string _outputFilePath;
        private DisposalCleanup _disposalCleanup;
        private volatile bool _cancellationPending;
        private int _busy;

        public event ProgressChangedEventHandler ProgressChanged;
        public event ConversionCompletedEventHandler ConversionComplete;

        protected FileConverter()
        {
        }

        protected FileConverter(string inputFile, string outputFile)
        {
            if (inputFile == null)
            {
                throw new ArgumentNullException("inputFile");
            }
            if (outputFile == null)
            {
                throw new ArgumentNullException("outputFile");
            }
            _inputFilePath = inputFile;
            _outputFilePath = outputFile;
        }

        public string InputFilePath
        {
            get { return _inputFilePath; }
        }

        public string OutputFilePath
        {
            get { return _outputFilePath; }
        }

        /// <summary>
        /// What DoWork adds here is released when DoWork ends, however it ends.
        /// </summary>
        protected DisposalCleanup DisposalCleanup
        {
            get { return _disposalCleanup; }
        }

        protected bool CancellationPending
        {
            get { return _cancellationPending; }
        }

        /// <summary>
        /// Does the work on this thread and returns DoWork's result. ConversionComplete is raised
        /// either way; an exception of DoWork is thrown on after it.
        /// </summary>
        public object Convert()
        {
            BeginWork();
            object result;
            try
            {
                result = Work();
            }
            catch (Exception e)
            {
                EndWork();
                OnConversionComplete(new ConversionCompletedEventArgs(e, null));
                throw;
            }
            EndWork();
            OnConversionComplete(new ConversionCompletedEventArgs(null, result));
            return result;
        }

        /// <summary>
        /// Does the work on a worker thread; its end, and any exception, are reported only through
        /// ConversionComplete.
        /// </summary>
        public void ConvertAsync()
        {
            BeginWork();
            Thread worker = new Thread(new ThreadStart(WorkAsync));
            worker.IsBackground = true;
            worker.Name = GetType().Name;
            try
            {
                worker.Start();
            }
            catch
            {
                EndWork();
                throw;
            }
        }

        /// <summary>
        /// Asks the work in progress to stop; a running graph is stopped at its next poll and the
        /// work ends with an OperationCanceledException.
        /// </summary>
        public void CancelAsync()
        {
            _cancellationPending = true;
        }

        protected abstract object DoWork();

        private void BeginWork()
        {
            if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
            {
                throw new InvalidOperationException("The conversion is already running.");
            }
            _cancellationPending = false;
        }

        private void EndWork()
        {
            Interlocked.Exchange(ref _busy, 0);
        }

        private object Work()
        {
            using (DisposalCleanup cleanup = new DisposalCleanup())
            {
                _disposalCleanup = cleanup;
                try
                {
                    return DoWork();
                }
                finally
                {
                    _disposalCleanup = null;
                }
            }
        }

        private void WorkAsync()
        {
            object result = null;
            Exception error = null;
            try
            {
                result = Work();
            }
            catch (Exception e)
            {
                error = e;
            }
            EndWork();
            try
            {
                OnConversionComplete(new ConversionCompletedEventArgs(error, result));
            }
            catch (Exception e)
            {
                // Nobody is left to catch it on this thread, and it would end the process.
                lows.Info("Error in a ConversionComplete handler: {0}", e.Message);
            }
        }

        protected void OnProgressChanged(int percentage)
        {
            ProgressChangedEventHandler handler = ProgressChanged;
            if (handler != null)
            {
                handler(this, new ProgressChangedEventArgs(percentage));
            }
        }

        private void OnConversionComplete(ConversionCompletedEventArgs e)
        {
            ConversionCompletedEventHandler handler = ConversionComplete;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        protected void RunGraph(IGraphBuilder graphBuilder, CompleteBehaviour behaviour)
        {
            RunGraph(graphBuilder, null, behaviour);
        }

        protected void RunGraph(Toub.MediaCenter.Dvrms.DirectShow.IGraphBuilder graphBuilder)
        {
            RunGraph((IGraphBuilder)graphBuilder, null, CompleteBehaviour.Stop);
        }

        /// <summary>
        /// Runs the graph until it completes, polling once a second. Progress is the position of
        /// seekableFilter (or else of the graph) in its duration: it is raised as 0 at the start,
        /// whenever it changes, again at each poll in which the position has not moved (so a caller
        /// that counts repeats sees a stall), and as 100 at the end. A cancel stops the graph and
        /// throws OperationCanceledException; any other end than completion throws.
        /// </summary>
        protected void RunGraph(IGraphBuilder graphBuilder, IBaseFilter seekableFilter, CompleteBehaviour behaviour)
        {
            if (graphBuilder == null)
            {
                throw new ArgumentNullException("graphBuilder");
            }
            IMediaControl control = (IMediaControl)graphBuilder;
            IMediaEvent mediaEvent = (IMediaEvent)graphBuilder;
            IMediaSeeking seeking = SeekingOf(seekableFilter);
            if (seeking == null)
            {
                seeking = SeekingOf(graphBuilder);
            }

            int hr = control.Run();
            DsError.ThrowExceptionForHR(hr);
            bool stop = true;
            try
            {
                OnProgressChanged(0);
                int percentage = 0;
                long lastPosition = -1;
                while (true)
                {
                    if (_cancellationPending)
                    {
                        throw new OperationCanceledException("The conversion was cancelled.");
                    }

                    EventCode code;
                    hr = mediaEvent.WaitForCompletion(PollMilliseconds, out code);
                    if (hr == E_ABORT)
                    {
                        long position, duration;
                        if (seeking != null
                            && seeking.GetCurrentPosition(out position) >= 0
                            && seeking.GetDuration(out duration) >= 0
                            && duration > 0)
                        {
                            int now = (int)Math.Max(0, Math.Min(100, position * 100 / duration));
                            if (now != percentage || position == lastPosition)
                            {
                                percentage = now;
                                OnProgressChanged(now);
                            }
                            lastPosition = position;
                        }
                        continue;
                    }
                    DsError.ThrowExceptionForHR(hr);
                    if (code != EventCode.Complete)
                    {
                        throw new COMException(string.Format("The graph ended with event code 0x{0:x}.", (int)code));
                    }
                    OnProgressChanged(100);
                    stop = behaviour == CompleteBehaviour.Stop;
                    return;
                }
            }
            finally
            {
                if (stop)
                {
                    control.Stop();
                }
            }
        }

        private static IMediaSeeking SeekingOf(object filterOrGraph)
        {
            IMediaSeeking seeking = filterOrGraph as IMediaSeeking;
            if (seeking == null)
            {
                return null;
            }
            AMSeekingSeekingCapabilities needed = AMSeekingSeekingCapabilities.CanGetCurrentPos | AMSeekingSeekingCapabilities.CanGetDuration;
            AMSeekingSeekingCapabilities caps;
            if (seeking.GetCapabilities(out caps) < 0 || (caps & needed) != needed)
            {
                return null;
            }
            return seeking;
        }

        /// <summary>
        /// Connects the output pin of source named outPinName to the input pin of destination named
        /// inPinName: directly if the two pins agree on a media type, otherwise through whatever
        /// filters the graph inserts.
        /// </summary>
        protected void Connect(IGraphBuilder graph, IBaseFilter source, string outPinName, IBaseFilter destination, string inPinName)
        {
            if (graph == null)
            {
                throw new ArgumentNullException("graph");
            }
            IPin outPin = FindPin(source, outPinName);
            try
            {
                IPin inPin = FindPin(destination, inPinName);
                try
                {
                    int hr = graph.ConnectDirect(outPin, inPin, null);
                    if (hr < 0)
                    {
                        hr = graph.Connect(outPin, inPin);
                    }
                    DsError.ThrowExceptionForHR(hr);
                }
                finally
                {
                    Marshal.ReleaseComObject(inPin);
                }
            }
            finally
            {
                Marshal.ReleaseComObject(outPin);
            }
        }

        private static IPin FindPin(IBaseFilter filter, string name)
        {
            if (filter == null)
            {
                throw new ArgumentNullException("filter");
            }
            IEnumPins pins;
            int hr = filter.EnumPins(out pins);
            DsError.ThrowExceptionForHR(hr);
            try
            {
                IPin[] pin = new IPin[1];
                while (pins.Next(1, pin, IntPtr.Zero) == 0 && pin[0] != null)
                {
                    if (PinName(pin[0]) == name)
                    {
                        return pin[0];
                    }
                    Marshal.ReleaseComObject(pin[0]);
                }
            }
            finally
            {
                Marshal.ReleaseComObject(pins);
            }
            throw new ArgumentException(string.Format("The filter has no pin named \"{0}\".", name), "name");
        }

        /// <summary>
        /// The name in the pin's PIN_INFO { IBaseFilter *pFilter; PIN_DIRECTION dir; WCHAR achName[128]; }.
        /// </summary>
        private static string PinName(IPin pin)
        {
            int nameOffset = IntPtr.Size + 4;
            IntPtr info = Marshal.AllocCoTaskMem(nameOffset + 128 * 2 + IntPtr.Size);
            try
            {
                int hr = pin.QueryPinInfo(info);
                DsError.ThrowExceptionForHR(hr);
                IntPtr owner = Marshal.ReadIntPtr(info);
                if (owner != IntPtr.Zero)
                {
                    Marshal.Release(owner);
                }
                return Marshal.PtrToStringUni(new IntPtr(info.ToInt64() + nameOffset));
            }
            finally
            {
                Marshal.FreeCoTaskMem(info);
            }
        }
    }
}
