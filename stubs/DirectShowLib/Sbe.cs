// Stand-in for the DirectShowLib interop library, namespace DirectShowLib.SBE (Stream Buffer
// Engine): declarations only, written from the callers. MetadataItemType is in DsTypes.cs.
using System;
using System.Runtime.InteropServices;

namespace DirectShowLib.SBE
{
    /// <summary>CLSID_StreamBufferSink.</summary>
    [ComImport, Guid("2db47ae5-cf39-43c2-b4d6-0cd8d90946f4")]
    public class StreamBufferSink
    {
    }

    /// <summary>CLSID_StreamBufferConfig.</summary>
    [ComImport, Guid("fa8a68b2-c864-4ba2-ad53-d3876a87494b")]
    public class StreamBufferConfig
    {
    }

    /// <summary>CLSID_StreamBufferComposeRecording, which joins parts of recordings into one.</summary>
    [ComImport, Guid("d682c4ba-a90a-42fe-b9e1-03109849c423")]
    public class StreamBufferComposeRecording
    {
    }

    /// <summary>RECORD_CONTENT / RECORD_REFERENCE of IStreamBufferSink.CreateRecorder.</summary>
    public enum RecordingType
    {
        /// <summary>
        /// Only Content is declared in this stub; the library's enum also has Reference, with the
        /// value 1 (RECORD_REFERENCE).
        /// </summary>
        Content = 0
    }

    /// <summary>IStreamBufferSink3 : IStreamBufferSink2 : IStreamBufferSink; slots of IStreamBufferSink.</summary>
    [ComImport, Guid("974723f2-887a-4452-9366-2cff3057bc8f"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IStreamBufferSink3
    {
        [PreserveSig]
        int LockProfile([In, MarshalAs(UnmanagedType.LPWStr)] string pszStreamBufferFilename);
        [PreserveSig]
        int CreateRecorder([In, MarshalAs(UnmanagedType.LPWStr)] string pszFilename, [In] RecordingType dwRecordType,
            [MarshalAs(UnmanagedType.IUnknown)] out object pRecordingIUnknown);
    }

    /// <summary>Times are in 100-nanosecond units; GetCurrentLength gives the seconds written so far.</summary>
    [ComImport, Guid("9e259a9b-8815-42ae-b09f-221970b154fd"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IStreamBufferRecComp
    {
        [PreserveSig]
        int Initialize([In, MarshalAs(UnmanagedType.LPWStr)] string pszTargetFilename, [In, MarshalAs(UnmanagedType.LPWStr)] string pszSBRecProfileRef);
        [PreserveSig]
        int Append([In, MarshalAs(UnmanagedType.LPWStr)] string pszSBRecording);
        [PreserveSig]
        int AppendEx([In, MarshalAs(UnmanagedType.LPWStr)] string pszSBRecording, [In] long rtStart, [In] long rtStop);
        [PreserveSig]
        int GetCurrentLength(out int pcSeconds);
        [PreserveSig]
        int Close();
        [PreserveSig]
        int Cancel();
    }

    /// <summary>
    /// In this stub the interface declares only SetHKEY; the library's IStreamBufferInitialize also
    /// has SetSIDs in the slot after it.
    /// </summary>
    [ComImport, Guid("9ce50f2d-6ba7-40fb-a034-50b1a674ec78"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IStreamBufferInitialize
    {
        [PreserveSig]
        int SetHKEY([In] IntPtr hkeyRoot);
    }

    /// <summary>IStreamBufferConfigure2 : IStreamBufferConfigure; SetDirectory is slot 1 of IStreamBufferConfigure.</summary>
    [ComImport, Guid("53e037bf-3992-4282-ae34-2487b4dae06b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IStreamBufferConfigure2
    {
        [PreserveSig]
        int SetDirectory([In, MarshalAs(UnmanagedType.LPWStr)] string pszDirectoryName);
    }

    /// <summary>IStreamBufferConfigure3 : IStreamBufferConfigure2 : IStreamBufferConfigure, every slot up to SetNamespace.</summary>
    [ComImport, Guid("7e2d2a1e-7192-4bd7-80c1-061fd1d10402"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IStreamBufferConfigure3 : IStreamBufferConfigure2
    {
        // IStreamBufferConfigure
        [PreserveSig]
        new int SetDirectory([In, MarshalAs(UnmanagedType.LPWStr)] string pszDirectoryName);
        [PreserveSig]
        int GetDirectory([MarshalAs(UnmanagedType.LPWStr)] out string pszDirectoryName);
        [PreserveSig]
        int SetBackingFileCount([In] int dwMin, [In] int dwMax);
        [PreserveSig]
        int GetBackingFileCount(out int dwMin, out int dwMax);
        [PreserveSig]
        int SetBackingFileDuration([In] int dwSeconds);
        [PreserveSig]
        int GetBackingFileDuration(out int pdwSeconds);

        // IStreamBufferConfigure2
        [PreserveSig]
        int SetMultiChannelRecording([In] int dwMaxMultiChannelRecordings);
        [PreserveSig]
        int GetMultiChannelRecording(out int pdwMaxMultiChannelRecordings);
        [PreserveSig]
        int SetFFTransitionRates([In] int dwMaxFullFrameRate, [In] int dwMaxNonSkippingRate);
        [PreserveSig]
        int GetFFTransitionRates(out int pdwMaxFullFrameRate, out int pdwMaxNonSkippingRate);

        // IStreamBufferConfigure3
        [PreserveSig]
        int SetStartRecConfig([In, MarshalAs(UnmanagedType.Bool)] bool fStartStopsCur);
        [PreserveSig]
        int GetStartRecConfig([MarshalAs(UnmanagedType.Bool)] out bool pfStartStopsCur);
        [PreserveSig]
        int SetNamespace([In, MarshalAs(UnmanagedType.LPWStr)] string pszNamespace);
    }

    /// <summary>
    /// In this stub the interface declares only Start and Stop; the library's
    /// IStreamBufferRecordControl also has GetRecordingStatus after Stop.
    /// </summary>
    [ComImport, Guid("ba9b6c99-f3c7-4ff2-92db-cfdd4851bf31"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IStreamBufferRecordControl
    {
        [PreserveSig]
        int Start([In, Out] ref long prtStart);
        [PreserveSig]
        int Stop([In] long rtStop);
    }

    /// <summary>
    /// IStreamBufferMediaSeeking2 : IStreamBufferMediaSeeking : IMediaSeeking; the IMediaSeeking
    /// slots up to GetCurrentPosition.
    /// </summary>
    [ComImport, Guid("3a439ab0-155f-470a-86a6-9ea54afd6eaf"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IStreamBufferMediaSeeking2
    {
        [PreserveSig]
        int GetCapabilities(out AMSeekingSeekingCapabilities pCapabilities);
        [PreserveSig]
        int CheckCapabilities([In, Out] ref AMSeekingSeekingCapabilities pCapabilities);
        [PreserveSig]
        int IsFormatSupported([In, MarshalAs(UnmanagedType.LPStruct)] Guid pFormat);
        [PreserveSig]
        int QueryPreferredFormat(out Guid pFormat);
        [PreserveSig]
        int GetTimeFormat(out Guid pFormat);
        [PreserveSig]
        int IsUsingTimeFormat([In, MarshalAs(UnmanagedType.LPStruct)] Guid pFormat);
        [PreserveSig]
        int SetTimeFormat([In, MarshalAs(UnmanagedType.LPStruct)] Guid pFormat);
        [PreserveSig]
        int GetDuration(out long pDuration);
        [PreserveSig]
        int GetStopPosition(out long pStop);
        [PreserveSig]
        int GetCurrentPosition(out long pCurrent);
    }
}
