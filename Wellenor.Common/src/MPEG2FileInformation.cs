/*
 * Reads video details of an existing MPEG-2 file through the native library and keeps them in
 * memory. The constructor checks that the file exists, opens it, has the library fill a frame-info
 * struct held in a field, and closes the file in its finally block. The properties then read only
 * that stored struct, so they make no further native calls.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;

namespace Wellenor.Common
{
    /// <summary>
    /// Reads the frame size, rate and aspect ratio of an MPEG-2 file through mpeg2lib.dll, whose
    /// decorated export names are bound here.
    /// </summary>
    public class MPEG2FileInformation
    {
        /// <summary>
        /// Sequential layout keeps the fields in declared order, so the native call can fill the
        /// struct in place when it is passed by ref.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct TVideoFrameInfo
        {
            public int Width;
            public int Height;
            public double FrameRate;
            public double AspectRatio;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct TVideoFileInfo
        {
            public long Size;
            public long Position;
            public int Frame;
            public int VideoPTS;
        }
        
        /// <summary>
        /// EntryPoint binds the decorated export name, so the C# method name does not need to match
        /// the export.
        /// </summary>
        [DllImport("mpeg2lib.dll", EntryPoint = "?GetMPEG2FrameInfo@@YGXPAUTVideoFrameInfo@@@Z")]
        static extern private void GetMPEG2FrameInfo(ref TVideoFrameInfo FrameInfo);
        
        [DllImport("mpeg2lib.dll", EntryPoint = "?GetMPEG2FileInfo@@YGXPAUTVideoFileInfo@@@Z")]
        static extern void GetMPEG2FileInfo(ref TVideoFileInfo FileInfo);
        
        [DllImport("mpeg2lib.dll", EntryPoint = "?OpenMPEG2File@@YGHPAD_J1@Z")]
        static extern int OpenMPEG2File(string MPEGFile, long Offset, long Size);
        
        [DllImport("mpeg2lib.dll", EntryPoint = "?CloseMPEG2File@@YGXXZ")]
        static extern void CloseMPEG2File();

        /// <summary>
        /// Filled once by the constructor and never changed afterwards.
        /// </summary>
        private TVideoFrameInfo m_TVideoFrameInfo;

        public MPEG2FileInformation(string MPEGFile)
        {
            // A missing file throws ArgumentException naming the MPEGFile parameter before any
            // native call is made.
            if (File.Exists(MPEGFile))
            {
                int iResult = 0;
                try
                {
                    // Opens from offset 0. Size -1 is passed as the length.
                    iResult = OpenMPEG2File(MPEGFile, 0, -1);
                    // A zeroed struct is passed in, and the native call writes the values into it
                    // by reference.
                    m_TVideoFrameInfo = new TVideoFrameInfo();
                    GetMPEG2FrameInfo(ref m_TVideoFrameInfo);
                }
                catch (Exception ex)
                {
                    // Failures from the native calls are wrapped with the file name, and the
                    // finally block below still runs.
                    throw new Exception("Failed to extract file information from " + MPEGFile, ex);
                }
                finally
                {
                    // Closes only if the open returned non-zero, so the file is already closed
                    // when the constructor returns.
                    if (iResult != 0)
                    {
                        CloseMPEG2File();
                    }
                }
            }
            else
            {
                throw new ArgumentException(string.Format("File - {0} - does not exisit.", MPEGFile), "MPEGFile");
            }
        }
        public void Close()
        {
            CloseMPEG2File();
        }

        /// <summary>
        /// Reads from the struct stored at construction, so no file access happens here.
        /// </summary>
        public double FrameRate
        {
            get
            {
                return m_TVideoFrameInfo.FrameRate;
            }
        }
        public int Width
        {
            get
            {
                return m_TVideoFrameInfo.Width;
            }
        }
        public int Height
        {
            get
            {
                return m_TVideoFrameInfo.Height;
            }
        }
        public double AspectRatio
        {
            get
            {
                return m_TVideoFrameInfo.AspectRatio;
            }
        }
    }
}
