using System;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace Wellenor.Common
{
    public delegate void AProgressChangedEventHandler(object sender, AProgressChangedEventArgs e);

    public delegate void AProcessCompletedEventHandler(object sender, AProcessCompletedEventArgs e);

    /// <summary>
    /// One line of a program's output.
    /// </summary>
    public class AProgressChangedEventArgs : EventArgs
    {
        private string _status;

        public AProgressChangedEventArgs(string status)
        {
            _status = status;
        }

        public string Status
        {
            get { return _status; }
        }
    }

    /// <summary>
    /// The end of a program: Result is its output, or its exit code when the output was not
    /// read; Error is set when it could not be run.
    /// </summary>
    public class AProcessCompletedEventArgs : EventArgs
    {
        private object _result;
        private Exception _error;

        public AProcessCompletedEventArgs(object result, Exception error)
        {
            _result = result;
            _error = error;
        }

        public object Result
        {
            get { return _result; }
        }

        public Exception Error
        {
            get { return _error; }
        }
    }

    /// <summary>
    /// Runs a program without a window and reports each output line through ProgressChanged and
    /// the end through ProcessComplete.
    /// </summary>
    public class AsyncProcess
    {
        private string _fileName;
        private string _arguments;
        private bool _noRead;
        private bool _readError;
        private bool _deprioritizeIO;

        public event AProgressChangedEventHandler ProgressChanged;
        public event AProcessCompletedEventHandler ProcessComplete;

        public AsyncProcess(string fileName, string arguments)
        {
            _fileName = fileName;
            _arguments = arguments;
        }

        /// <summary>
        /// Leaves the program's output alone.
        /// </summary>
        public bool NoRead
        {
            get { return _noRead; }
            set { _noRead = value; }
        }

        /// <summary>
        /// Also reads the error output.
        /// </summary>
        public bool ReadError
        {
            get { return _readError; }
            set { _readError = value; }
        }

        /// <summary>
        /// Runs the program at the lowest priority, so it leaves the disk and processor to others.
        /// </summary>
        public bool DeprioritizeIO
        {
            get { return _deprioritizeIO; }
            set { _deprioritizeIO = value; }
        }

        /// <summary>
        /// Starts the program (a failure to start throws here) and returns at once.
        /// </summary>
        public void RunAsync()
        {
            ProcessStartInfo psi = new ProcessStartInfo(_fileName, _arguments);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = !_noRead;
            psi.RedirectStandardError = !_noRead && _readError;
            Process proc = Process.Start(psi);
            if (_deprioritizeIO)
                proc.PriorityClass = ProcessPriorityClass.Idle;
            Thread t = new Thread(delegate () { Wait(proc); });
            t.IsBackground = true;
            t.Start();
        }

        private void Wait(Process proc)
        {
            StringBuilder output = new StringBuilder();
            object result = string.Empty;
            Exception error = null;
            try
            {
                using (proc)
                {
                    if (!_noRead)
                    {
                        if (_readError)
                        {
                            proc.ErrorDataReceived += delegate (object s, DataReceivedEventArgs e) { Line(output, e.Data); };
                            proc.BeginErrorReadLine();
                        }
                        string line;
                        while ((line = proc.StandardOutput.ReadLine()) != null)
                            Line(output, line);
                    }
                    proc.WaitForExit();
                    result = _noRead ? (object)proc.ExitCode : output.ToString().Trim();
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }
            if (ProcessComplete != null)
                ProcessComplete(this, new AProcessCompletedEventArgs(result, error));
        }

        private void Line(StringBuilder output, string line)
        {
            if (line == null)
                return;
            lock (output)
                output.AppendLine(line);
            if (ProgressChanged != null)
                ProgressChanged(this, new AProgressChangedEventArgs(line));
        }
    }
}
