using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace babgVant.DvrmsToolbox.Shared.Win32Process
{
    /// <summary>
    /// Watches for a program of the given name to start, and then raises Started once with its
    /// ProcessId.
    /// </summary>
    public class ProcessInfo : IDisposable
    {
        public delegate void StartedEventHandler(object sender, EventArgs e);

        public event StartedEventHandler Started;

        private string _name;
        private int _processId;
        private Timer _poll;

        /// <summary>
        /// processName as the program's file name, e.g. "comskip.exe".
        /// </summary>
        public ProcessInfo(string processName)
        {
            _name = Path.GetFileNameWithoutExtension(processName);
            _poll = new Timer(Poll, null, 0, 250);
        }

        public int ProcessId
        {
            get { return _processId; }
        }

        private void Poll(object notUsed)
        {
            Process[] found = Process.GetProcessesByName(_name);
            try
            {
                if (found.Length == 0 || _processId != 0)
                    return;
                _processId = found[0].Id;
                _poll.Change(Timeout.Infinite, Timeout.Infinite);
                if (Started != null)
                    Started(this, EventArgs.Empty);
            }
            finally
            {
                foreach (Process p in found)
                    p.Dispose();
            }
        }

        public void Dispose()
        {
            _poll.Dispose();
        }
    }
}
