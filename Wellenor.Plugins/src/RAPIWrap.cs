/*
 * Copies a desktop file to a connected device through the RAPI library. copyFileToPDA starts the
 * RAPI connection, waits up to ConnectionTimeout seconds for it to finish, creates the device
 * file, and streams the local file across in 32 KB chunks. Progress goes out through the Status
 * event after each chunk and the outcome through Complete. Both events keep their delegates in
 * private fields behind synchronized add/remove accessors. The finally block runs on every exit
 * path and closes the device handle, the RAPI session and the local streams as their checks allow.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.IO;
using Wellenor.Common;

namespace Wellenor.Plugins
{
    public class RAPIWrap
    {
        public RAPIWrap()
        { }

        /// <summary>
        /// Seconds; copyFileToPDA multiplies it by 1000 for the millisecond wait on the connection
        /// event.
        /// </summary>
        private int _connectionTimeout = 10;
        public int ConnectionTimeout
        {
            get { return this._connectionTimeout; }
            set { this._connectionTimeout = value; }
        }

        #region RAPI Stuff
        //Structures
        private struct RAPIINIT
        {
            /// <summary>
            /// Must hold the structure's marshalled size before CeRapiInitEx is called;
            /// copyFileToPDA sets it just before the call.
            /// </summary>
            public Int32 cbSize;
            /// <summary>
            /// Event handle that copyFileToPDA waits on to learn that the connection attempt has
            /// finished.
            /// </summary>
            public IntPtr heRapiInit;
            /// <summary>
            /// Result of the connection attempt, read after the wait: a negative value is reported
            /// as a connect failure, and the finally block calls CeRapiUninit only when it is zero
            /// or more.
            /// </summary>
            public Int32 hrRapiInit;
        }

        //Functions
        [DllImport("rapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern Int32 CeRapiInit();

        [DllImport("rapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern Int32 CeRapiInitEx(ref RAPIINIT pInit);

        [DllImport("rapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern Int32 CeRapiUninit();

        [DllImport("rapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CeCreateFile(string lpFileName, UInt32 dwDesiredAccess, Int32 dwShareMode, Int32 lpSecurityAttributes, Int32 dwCreationDisposition, Int32 dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("rapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CeReadFile(IntPtr hFile, byte[] lpBuffer, int nNumberOfbytesToRead, out int lpNumberOfbytesRead, int lpOverlapped);

        [DllImport("rapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CeWriteFile(IntPtr hFile, byte[] lpBuffer, int nNumberOfbytesToWrite, out int lpNumberOfbytesWritten, int lpOverlapped);

        [DllImport("rapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetLastError();

        [DllImport("rapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CeCloseHandle(IntPtr hObject);

        [DllImport("rapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern Int32 CeGetFileSize(IntPtr hFile, Int32 lpFileSizeHigh);

        [DllImport("kernel32", SetLastError = true, ExactSpelling = true)]
        static extern Int32 WaitForSingleObject(IntPtr handle, Int32 milliseconds);

        //Constants
        const short FILE_ATTRIBUTE_NORMAL = 0x80;
        const short INVALID_HANDLE_VALUE = -1;
        const uint GENERIC_READ = (0x80000000);
        const uint GENERIC_WRITE = (0x40000000);
        const short CREATE_NEW = 1;
        const short CREATE_ALWAYS = 2;
        const short OPEN_EXISTING = 3;
        const short ERROR_FILE_EXISTS = 80;
        const short ERROR_INVALID_PARAMETER = 87;
        const short ERROR_DISK_FULL = 112;

        #endregion

        private CopyFileStatus _statusHandler;
        /// <summary>
        /// The Synchronized attribute locks on the instance for each add and remove, so concurrent
        /// subscribers don't lose each other's delegates when the combined delegate is rebuilt.
        /// </summary>
        public event CopyFileStatus Status
        {
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                _statusHandler = (CopyFileStatus)Delegate.Combine(_statusHandler, value);
            }
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                _statusHandler = (CopyFileStatus)Delegate.Remove(_statusHandler, value);
            }
        }

        private CopyFileComplete _completeHandler;
        public event CopyFileComplete Complete
        {
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                _completeHandler = (CopyFileComplete)Delegate.Combine(_completeHandler, value);
            }
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                _completeHandler = (CopyFileComplete)Delegate.Remove(_completeHandler, value);
            }
        }

        /// <summary>
        /// Copies the delegate to a local before testing it, so a concurrent remove can't null it
        /// between the check and the call. Exceptions thrown by handlers are swallowed. result is 1
        /// on success and 0 on each failure path.
        /// </summary>
        private void OnComplete(Exception error, int result)
        {
            try
            {
                CopyFileComplete handler = _completeHandler;
                if (handler != null)
                    handler(new CompletedEventArgs(error, result));
            }
            catch { }
        }
        /// <summary>
        /// Reports a percentage: 32768 of 70000 bytes gives about 46.8. It is only called inside
        /// the copy loop, which does not run for an empty file, so totalBytes is never zero here.
        /// </summary>
        private void OnStatusUpdate(int bytesCopied, int totalBytes)
        {
            try
            {
                CopyFileStatus handler = _statusHandler;
                if (handler != null)
                    handler(new ProgressEventArgs((((double)bytesCopied) / ((double)totalBytes)) * 100.0));
            }
            catch { }
        }

        /// <summary>
        /// Returns false without raising Complete when the desktop file is missing; connection
        /// failures and a device file that cannot be created or written raise Complete with an
        /// error.
        /// </summary>
        public bool copyFileToPDA(string deskTopFileName, string PDAFileName)
        {
            IntPtr fileOut = IntPtr.Zero;
            int bufferSize = 32768; // 32KB of 'working' buffer
            byte[] localBuffer = new byte[bufferSize];
            int itemp;
            FileStream fileRead = null;
            BinaryReader inStream = null;

            // Structure used to initialize the RAPI connection.
            RAPIINIT rapinit = new RAPIINIT();

            try
            {
                if (File.Exists(deskTopFileName))
                {
                    int hr;

                    // Initialize and connect.      
                    rapinit.cbSize = Marshal.SizeOf(rapinit);

                    // A nonzero result means the connection attempt could not even start, so there
                    // is nothing to wait for.
                    hr = CeRapiInitEx(ref rapinit);

                    if (hr != 0)
                    {
                        OnComplete(new Exception(String.Format("Could not initialize PPC - {0}", GetError())), 0);
                        return false;
                    }

                    int length;
                    int progress;
                    int sCount;
                    // A return of 0 means the event was signalled within the timeout; a timeout or
                    // failed wait goes to the else branch and is reported as a connect failure.
                    if (WaitForSingleObject(rapinit.heRapiInit, ConnectionTimeout * 1000) == 0)
                    {
                        if (rapinit.hrRapiInit < 0)
                        {
                            OnComplete(new Exception(String.Format("Could not connect to PPC - {0}", GetError())), 0);
                            return false;
                        }

                        // CREATE_ALWAYS replaces any existing device file of that name, and share
                        // mode 0 keeps it unshared while the copy runs.
                        fileOut = CeCreateFile(PDAFileName, GENERIC_READ | GENERIC_WRITE, 0, 0, CREATE_ALWAYS, FILE_ATTRIBUTE_NORMAL, IntPtr.Zero);
                        if (fileOut == new IntPtr(INVALID_HANDLE_VALUE))
                        {
                            OnComplete(new Exception(String.Format("Could not create {0} on the PPC - {1}", PDAFileName, GetError())), 0);
                            return false;
                        }
                        fileRead = new FileStream(deskTopFileName, FileMode.Open, FileAccess.Read);
                        length = (int)fileRead.Length;
                        progress = 0;
                        // The first chunk is the smaller of the file length and the buffer size.
                        sCount = bufferSize;

                        if (length < bufferSize)
                        {
                            sCount = length;
                        }

                        inStream = new BinaryReader(fileRead);
                        // A zero-length file skips the loop and still reports success, leaving an
                        // empty file on the device.
                        while (progress < length)
                        {
                            localBuffer = inStream.ReadBytes(sCount);
                            if (!CeWriteFile(fileOut, localBuffer, sCount, out itemp, 0))
                            {
                                OnComplete(new Exception(String.Format("Could not write {0} on the PPC - {1}", PDAFileName, GetError())), 0);
                                return false;
                            }
                            progress = progress + sCount;
                            // Trims the last chunk: for 70000 bytes the loop writes 32768, 32768,
                            // then 70000 − 65536 = 4464, after which progress equals length and
                            // the loop ends.
                            if (length - progress < bufferSize)
                            {
                                sCount = length - progress;
                            }
                            OnStatusUpdate(progress, length);
                        }

                        OnComplete(null, 1);
                        return true;
                    }
                    else
                    {
                        OnComplete(new Exception(String.Format("Could not connect to PPC - {0}", GetError())), 0);
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            finally
            {
                //always clean up Windows CE and Local Objects
                if (fileOut != IntPtr.Zero)
                    CeCloseHandle(fileOut);

                if (rapinit.hrRapiInit >= 0)
                    CeRapiUninit();

                if (inStream != null)
                    inStream.Close();

                if (fileRead != null)
                    fileRead.Close();
            }
        }

        /// <summary>
        /// Reads the error recorded by the last P/Invoke declared with SetLastError = true, then
        /// turns the code into a name via Win32Error. It must be called straight after the failing
        /// call, before any other P/Invoke overwrites it.
        /// </summary>
        private string GetError()
        {
            int eResult = Marshal.GetLastWin32Error();
            return Win32Error.GetErrorName(eResult);
        }
    }
}
