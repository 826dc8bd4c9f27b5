// Interop declarations for the Windows Media Format SDK's file indexer (wmsdkidl.h), which
// WMVIndex uses; WMVIndex declares WMCreateIndexer (WMVCore.dll) itself. Interfaces keep the SDK
// member order up to the last slot that is used.
using System;
using System.Runtime.InteropServices;

namespace Wellenor.Plugins
{
    /// <summary>The statuses that the indexer reports, with the SDK's values.</summary>
    public enum WMT_STATUS
    {
        WMT_ERROR = 0,
        WMT_OPENED = 1,
        WMT_STARTED = 11,
        WMT_STOPPED = 12,
        WMT_CLOSED = 13,
        WMT_INDEX_PROGRESS = 16
    }

    public enum WMT_ATTR_DATATYPE
    {
        WMT_TYPE_DWORD = 0,
        WMT_TYPE_STRING = 1,
        WMT_TYPE_BINARY = 2,
        WMT_TYPE_BOOL = 3,
        WMT_TYPE_QWORD = 4,
        WMT_TYPE_WORD = 5,
        WMT_TYPE_GUID = 6
    }

    /// <summary>Called by the indexer as it goes; for WMT_INDEX_PROGRESS pValue holds the percentage.</summary>
    [ComImport, Guid("6d7cdc70-9888-11d3-8edc-00c04f6109cf"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IWMStatusCallback
    {
        void OnStatus([In] WMT_STATUS Status, [In] int hr, [In] WMT_ATTR_DATATYPE dwType,
            [In, MarshalAs(UnmanagedType.LPArray)] byte[] pValue, [In] IntPtr pvContext);
    }

    [ComImport, Guid("6d7cdc71-9888-11d3-8edc-00c04f6109cf"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IWMIndexer
    {
        /// <summary>Indexes the file in the background; the callback tells when it has stopped.</summary>
        void StartIndexing([In, MarshalAs(UnmanagedType.LPWStr)] string pwszURL, [In] IWMStatusCallback pCallback, [In] IntPtr pvContext);
    }
}
