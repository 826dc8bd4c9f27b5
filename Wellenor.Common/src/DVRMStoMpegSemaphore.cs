using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;

namespace Wellenor.Common
{
    /// <summary>
    /// Lets at most maxWorkers holders across all processes of the machine run at once. Each
    /// worker slot is a locked lock file in the temp folder; a process that ends frees its slot.
    /// Slots held in this process are also kept in a list, as some systems lock per process.
    /// </summary>
    public class DVRMStoMpegSemaphore : IDisposable
    {
        private int _maxWorkers;
        private FileStream _slot;
        private int _slotIndex;
        private static List<int> _heldHere = new List<int>();

        public DVRMStoMpegSemaphore(int maxWorkers)
        {
            _maxWorkers = Math.Max(1, maxWorkers);
        }

        /// <summary>
        /// Blocks until a worker slot is free and holds it.
        /// </summary>
        public bool WaitOne()
        {
            while (_slot == null)
            {
                for (int i = 0; i < _maxWorkers && _slot == null; i++)
                {
                    lock (_heldHere)
                    {
                        if (_heldHere.Contains(i))
                            continue;
                        FileStream fs = new FileStream(Path.Combine(Path.GetTempPath(), string.Format("DVRMStoMPEG.worker{0}.lock", i)), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                        try
                        {
                            fs.Lock(0, 1);
                            _slot = fs;
                            _slotIndex = i;
                            _heldHere.Add(i);
                        }
                        catch (IOException)
                        {
                            fs.Dispose();
                        }
                    }
                }
                if (_slot == null)
                    Thread.Sleep(1000);
            }
            return true;
        }

        /// <summary>
        /// Frees the slot held; does nothing when none is held.
        /// </summary>
        public void ReleaseLock()
        {
            lock (_heldHere)
            {
                if (_slot != null)
                {
                    _slot.Unlock(0, 1);
                    _slot.Dispose();
                    _slot = null;
                    _heldHere.Remove(_slotIndex);
                }
            }
        }

        public void Dispose()
        {
            ReleaseLock();
        }
    }
}
