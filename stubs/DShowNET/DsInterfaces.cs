// Stand-in for the DShowNET DirectShow interop library: the interfaces, declarations only,
// written from the callers. Failure HRESULTs become exceptions (results are return values)
// except where a caller reads the HRESULT. Member order is the Windows SDK's up to the last slot
// that a caller uses, so the vtables match DirectShow's.
using System;
using System.Runtime.InteropServices;

namespace DShowNET
{
    [ComImport, Guid("56a868a9-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IGraphBuilder
    {
        // IFilterGraph
        void AddFilter([In] IBaseFilter pFilter, [In, MarshalAs(UnmanagedType.LPWStr)] string pName);
        void RemoveFilter([In] IBaseFilter pFilter);
        IEnumFilters EnumFilters();
        void FindFilterByName([In, MarshalAs(UnmanagedType.LPWStr)] string pName, out IBaseFilter ppFilter);
        void ConnectDirect([In] IPin ppinOut, [In] IPin ppinIn, [In] AmMediaType pmt);
        void Reconnect([In] IPin ppin);
        void Disconnect([In] IPin ppin);
        void SetDefaultSyncSource();

        // IGraphBuilder
        void Connect([In] IPin ppinOut, [In] IPin ppinIn);
        void Render([In] IPin ppinOut);
        void RenderFile([In, MarshalAs(UnmanagedType.LPWStr)] string lpwstrFile, [In, MarshalAs(UnmanagedType.LPWStr)] string lpwstrPlayList);
        IBaseFilter AddSourceFilter([In, MarshalAs(UnmanagedType.LPWStr)] string lpwstrFileName, [In, MarshalAs(UnmanagedType.LPWStr)] string lpwstrFilterName);
    }

    [ComImport, Guid("56a86895-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IBaseFilter
    {
        // IPersist
        void GetClassID(out Guid pClassID);

        // IMediaFilter
        void Stop();
        void Pause();
        void Run(long tStart);
        int GetState(int dwMilliSecsTimeout);
        void SetSyncSource([In, MarshalAs(UnmanagedType.IUnknown)] object pClock);
        [return: MarshalAs(UnmanagedType.IUnknown)]
        object GetSyncSource();

        // IBaseFilter
        IEnumPins EnumPins();
        IPin FindPin([In, MarshalAs(UnmanagedType.LPWStr)] string Id);
        void QueryFilterInfo(ref FilterInfo pInfo);
    }

    [ComImport, Guid("56a86893-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEnumFilters
    {
        void Next([In] uint cFilters, out IBaseFilter ppFilter, out uint pcFetched);
        void Skip([In] uint cFilters);
        void Reset();
    }

    [ComImport, Guid("56a86892-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEnumPins
    {
        void Next([In] uint cPins, out IPin ppPins, out uint pcFetched);
        void Skip([In] uint cPins);
        void Reset();
    }

    [ComImport, Guid("56a86891-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPin
    {
        void Connect([In] IPin pReceivePin, [In] AmMediaType pmt);
        void ReceiveConnection([In] IPin pReceivePin, [In] AmMediaType pmt);
        void Disconnect();

        /// <summary>
        /// HRESULT kept: an unconnected pin answers VFW_E_NOT_CONNECTED and leaves ppPin null,
        /// which is how the callers test for a free pin.
        /// </summary>
        [PreserveSig]
        int ConnectedTo(out IPin ppPin);
        void ConnectionMediaType([Out] AmMediaType pmt);
        void QueryPinInfo(IntPtr pInfo);
        PinDirection QueryDirection();
        [return: MarshalAs(UnmanagedType.LPWStr)]
        string QueryId();

        /// <summary>S_OK (0) when the pin accepts the type, S_FALSE otherwise.</summary>
        [PreserveSig]
        int QueryAccept([In] AmMediaType pmt);
        IEnumMediaTypes EnumMediaTypes();
    }

    [ComImport, Guid("89c31040-846b-11ce-97d3-00aa0055595a"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEnumMediaTypes
    {
        void Next([In] uint cMediaTypes, out AmMediaType ppMediaTypes, out uint pcFetched);
    }

    [ComImport, Guid("56a868a6-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IFileSourceFilter
    {
        void Load([In, MarshalAs(UnmanagedType.LPWStr)] string pszFileName, [In] AmMediaType pmt);
    }

    [ComImport, Guid("a2104830-7c70-11cf-8bce-00aa00a3f1a6"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IFileSinkFilter
    {
        void SetFileName([In, MarshalAs(UnmanagedType.LPWStr)] string pszFileName, [In] AmMediaType pmt);
    }

    [ComImport, Guid("56a868b1-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IMediaControl
    {
        void Run();
        void Pause();
        void Stop();
    }

    [ComImport, Guid("56a868b6-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IMediaEvent
    {
        IntPtr GetEventHandle();
        [PreserveSig]
        int GetEvent(out EventCode lEventCode, out IntPtr lParam1, out IntPtr lParam2, int msTimeout);

        /// <summary>HRESULT kept: E_ABORT on a time-out, with EventCode.None.</summary>
        [PreserveSig]
        int WaitForCompletion(int msTimeout, out EventCode pEvCode);
    }

    [ComImport, Guid("36b73880-c2c8-11cf-8b46-00805f6cef60"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMediaSeeking
    {
        SeekingCapabilities GetCapabilities();
        void CheckCapabilities([In, Out] ref SeekingCapabilities pCapabilities);
        [PreserveSig]
        int IsFormatSupported([In, MarshalAs(UnmanagedType.LPStruct)] Guid pFormat);
        Guid QueryPreferredFormat();
        Guid GetTimeFormat();
        [PreserveSig]
        int IsUsingTimeFormat([In, MarshalAs(UnmanagedType.LPStruct)] Guid pFormat);
        void SetTimeFormat([In, MarshalAs(UnmanagedType.LPStruct)] Guid pFormat);
        /// <summary>
        /// GetDuration, GetStopPosition and GetCurrentPosition return ulong here, while
        /// DirectShow's IMediaSeeking declares these values as signed LONGLONG.
        /// </summary>
        ulong GetDuration();
        ulong GetStopPosition();
        ulong GetCurrentPosition();
    }
}
