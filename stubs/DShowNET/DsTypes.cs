// Stand-in for the DShowNET DirectShow interop library: its data types and exception,
// declarations only, written from the callers.
using System;
using System.Runtime.InteropServices;

namespace DShowNET
{
    /// <summary>AM_MEDIA_TYPE.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public class AmMediaType
    {
        public Guid majorType;
        public Guid subType;
        [MarshalAs(UnmanagedType.Bool)] public bool fixedSizeSamples;
        [MarshalAs(UnmanagedType.Bool)] public bool temporalCompression;
        public int sampleSize;
        public Guid formatType;
        public IntPtr pUnk;
        public int formatSize;
        public IntPtr formatPtr;
    }

    /// <summary>PIN_DIRECTION.</summary>
    public enum PinDirection
    {
        Input = 0,
        Output = 1
    }

    /// <summary>FILTER_INFO.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct FilterInfo
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string achName;
        [MarshalAs(UnmanagedType.IUnknown)]
        public object pGraph;
    }

    /// <summary>EC_* event codes; None is what WaitForCompletion leaves on a time-out.</summary>
    public enum EventCode
    {
        None = 0x00,
        Complete = 0x01
    }

    /// <summary>AM_SEEKING_SEEKING_CAPABILITIES.</summary>
    [Flags]
    public enum SeekingCapabilities
    {
        CanGetCurrentPos = 0x08,
        CanGetDuration = 0x100
    }

    /// <summary>A failure HRESULT from a DirectShow call.</summary>
    [Serializable]
    public class DirectShowException : Exception
    {
        public DirectShowException(int hr, string message)
            : base(message ?? string.Format("DirectShow error 0x{0:X8}", hr))
        {
            HResult = hr;
        }

        protected DirectShowException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }
}
