// Stand-in for the DirectShowLib interop library: declarations only, written from the callers.
// COM classes register nothing here; interfaces keep the Windows SDK member order up to the last
// slot that a caller uses, so their vtables match DirectShow's.
using System;
using System.Runtime.InteropServices;

namespace DirectShowLib
{
    /// <summary>CLSID_FilterGraph, the filter graph manager.</summary>
    [ComImport, Guid("e436ebb3-524f-11ce-9f53-0020af0ba770")]
    public class FilterGraph
    {
    }

    /// <summary>CLSID_WMAsfWriter, the WM ASF Writer filter.</summary>
    [ComImport, Guid("7c23220e-55bb-11d3-8b16-00c04fb6bd3d")]
    public class WMAsfWriter
    {
    }

    /// <summary>CLSID_DTFilter, the decrypter/detagger filter.</summary>
    [ComImport, Guid("c4c4c4f2-0049-4e2b-98fb-9537f6ce516d")]
    public class DTFilter
    {
    }

    /// <summary>AM_MEDIA_TYPE.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public class AMMediaType
    {
        public Guid majorType;
        public Guid subType;
        [MarshalAs(UnmanagedType.Bool)] public bool fixedSizeSamples;
        [MarshalAs(UnmanagedType.Bool)] public bool temporalCompression;
        public int sampleSize;
        public Guid formatType;
        public IntPtr unkPtr;
        public int formatSize;
        public IntPtr formatPtr;
    }

    /// <summary>EC_* event codes.</summary>
    public enum EventCode
    {
        /// <summary>
        /// Only EC_COMPLETE is named here, unlike DirectShowLib, whose EventCode also names the
        /// other EC_ codes. Any other code read from GetEvent still arrives, but as an unnamed
        /// number.
        /// </summary>
        Complete = 0x01
    }

    /// <summary>AM_SEEKING_SEEKING_CAPABILITIES.</summary>
    [Flags]
    public enum AMSeekingSeekingCapabilities
    {
        /// <summary>
        /// Only two flags are named here, unlike DirectShowLib, which also names the seek and
        /// stop-position bits. Other bits returned by GetCapabilities still appear in the value.
        /// </summary>
        CanGetCurrentPos = 0x08,
        CanGetDuration = 0x100
    }

    [ComImport, Guid("56a8689f-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IFilterGraph
    {
        [PreserveSig]
        int AddFilter([In] IBaseFilter pFilter, [In, MarshalAs(UnmanagedType.LPWStr)] string pName);
    }

    [ComImport, Guid("56a868a9-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IGraphBuilder : IFilterGraph
    {
        // IFilterGraph slots, repeated so that this vtable is complete.
        [PreserveSig]
        new int AddFilter([In] IBaseFilter pFilter, [In, MarshalAs(UnmanagedType.LPWStr)] string pName);
        [PreserveSig]
        int RemoveFilter([In] IBaseFilter pFilter);
        /// <summary>
        /// EnumFilters gives a plain object here, unlike DirectShowLib, which types it as
        /// IEnumFilters. This stub declares no IEnumFilters, so callers must query the object
        /// themselves.
        /// </summary>
        [PreserveSig]
        int EnumFilters([MarshalAs(UnmanagedType.IUnknown)] out object ppEnum);
        [PreserveSig]
        int FindFilterByName([In, MarshalAs(UnmanagedType.LPWStr)] string pName, out IBaseFilter ppFilter);
        [PreserveSig]
        int ConnectDirect([In] IPin ppinOut, [In] IPin ppinIn, [In] AMMediaType pmt);
        [PreserveSig]
        int Reconnect([In] IPin ppin);
        [PreserveSig]
        int Disconnect([In] IPin ppin);
        [PreserveSig]
        int SetDefaultSyncSource();

        // IGraphBuilder
        [PreserveSig]
        int Connect([In] IPin ppinOut, [In] IPin ppinIn);
        [PreserveSig]
        int Render([In] IPin ppinOut);
        [PreserveSig]
        int RenderFile([In, MarshalAs(UnmanagedType.LPWStr)] string lpcwstrFile, [In, MarshalAs(UnmanagedType.LPWStr)] string lpcwstrPlayList);
        [PreserveSig]
        int AddSourceFilter([In, MarshalAs(UnmanagedType.LPWStr)] string lpcwstrFileName, [In, MarshalAs(UnmanagedType.LPWStr)] string lpcwstrFilterName, out IBaseFilter ppFilter);
    }

    [ComImport, Guid("56a86895-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IBaseFilter
    {
        // IPersist
        [PreserveSig]
        int GetClassID(out Guid pClassID);

        // IMediaFilter
        [PreserveSig]
        int Stop();
        [PreserveSig]
        int Pause();
        [PreserveSig]
        int Run(long tStart);
        /// <summary>
        /// The state comes back as an int here, unlike DirectShowLib, which returns its FilterState
        /// enum.
        /// </summary>
        [PreserveSig]
        int GetState(int dwMilliSecsTimeout, out int filtState);
        [PreserveSig]
        int SetSyncSource([In, MarshalAs(UnmanagedType.IUnknown)] object pClock);
        [PreserveSig]
        int GetSyncSource([MarshalAs(UnmanagedType.IUnknown)] out object pClock);

        // IBaseFilter
        [PreserveSig]
        int EnumPins(out IEnumPins ppEnum);
        [PreserveSig]
        int FindPin([In, MarshalAs(UnmanagedType.LPWStr)] string Id, out IPin ppPin);
    }

    [ComImport, Guid("56a86892-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEnumPins
    {
        [PreserveSig]
        int Next([In] int cPins, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] IPin[] ppPins, [In] IntPtr pcFetched);
        [PreserveSig]
        int Skip([In] int cPins);
        [PreserveSig]
        int Reset();
    }

    [ComImport, Guid("56a86891-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPin
    {
        [PreserveSig]
        int Connect([In] IPin pReceivePin, [In] AMMediaType pmt);
        [PreserveSig]
        int ReceiveConnection([In] IPin pReceivePin, [In] AMMediaType pmt);
        [PreserveSig]
        int Disconnect();
        [PreserveSig]
        int ConnectedTo(out IPin ppPin);
        [PreserveSig]
        int ConnectionMediaType([Out] AMMediaType pmt);
        /// <summary>
        /// QueryPinInfo takes a raw pointer here, unlike DirectShowLib, which fills a PinInfo
        /// struct. QueryDirection also gives an int instead of a PinDirection.
        /// </summary>
        [PreserveSig]
        int QueryPinInfo(IntPtr pInfo);
        [PreserveSig]
        int QueryDirection(out int pPinDir);
        [PreserveSig]
        int QueryId([MarshalAs(UnmanagedType.LPWStr)] out string Id);
        [PreserveSig]
        int QueryAccept([In] AMMediaType pmt);
        [PreserveSig]
        int EnumMediaTypes(out IEnumMediaTypes ppEnum);
    }

    [ComImport, Guid("89c31040-846b-11ce-97d3-00aa0055595a"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEnumMediaTypes
    {
        /// <summary>Each returned AM_MEDIA_TYPE is the caller's to free with DsUtils.FreeAMMediaType.</summary>
        [PreserveSig]
        int Next([In] int cMediaTypes,
            [In, Out, MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(MediaTypeArrayMarshaler))] AMMediaType[] ppMediaTypes,
            [In] IntPtr pcFetched);
    }

    [ComImport, Guid("a2104830-7c70-11cf-8bce-00aa00a3f1a6"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IFileSinkFilter
    {
        [PreserveSig]
        int SetFileName([In, MarshalAs(UnmanagedType.LPWStr)] string pszFileName, [In] AMMediaType pmt);
    }

    [ComImport, Guid("45086030-f7e4-486a-b504-826bb5792a3b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IConfigAsfWriter
    {
        [PreserveSig]
        int ConfigureFilterUsingProfileId([In] int dwProfileId);
        [PreserveSig]
        int GetCurrentProfileId(out int pdwProfileId);
        [PreserveSig]
        int ConfigureFilterUsingProfileGuid([In, MarshalAs(UnmanagedType.LPStruct)] Guid guidProfile);
        [PreserveSig]
        int GetCurrentProfileGuid(out Guid pProfileGuid);

        /// <summary>
        /// Takes a WindowsMediaLib.IWMProfile (typed object so that this assembly does not depend on
        /// WindowsMediaLib); the IWMProfile interface pointer is what reaches the filter.
        /// </summary>
        [PreserveSig]
        int ConfigureFilterUsingProfile([In, MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(WMProfileMarshaler))] object pProfile);
    }

    [ComImport, Guid("56a868b1-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IMediaControl
    {
        [PreserveSig]
        int Run();
        [PreserveSig]
        int Pause();
        [PreserveSig]
        int Stop();
    }

    [ComImport, Guid("56a868b6-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IMediaEvent
    {
        [PreserveSig]
        int GetEventHandle(out IntPtr hEvent);
        [PreserveSig]
        int GetEvent(out EventCode lEventCode, out IntPtr lParam1, out IntPtr lParam2, int msTimeout);
        [PreserveSig]
        int WaitForCompletion(int msTimeout, out EventCode pEvCode);
    }

    [ComImport, Guid("36b73880-c2c8-11cf-8b46-00805f6cef60"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMediaSeeking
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
