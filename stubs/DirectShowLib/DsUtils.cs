// Stand-in for the DirectShowLib interop library: its plain helper classes (DsError, DsUtils,
// DsROTEntry) and the two parameter marshalers of its interfaces, written from the callers. They do
// their work for real; none of them reaches DirectShow.
using System;
using System.Runtime.InteropServices;

namespace DirectShowLib
{
    public static class DsError
    {
        /// <summary>Throws the exception that matches a failure HRESULT; success codes pass.</summary>
        public static void ThrowExceptionForHR(int hr)
        {
            if (hr < 0)
            {
                Exception e = Marshal.GetExceptionForHR(hr);
                throw e ?? new COMException(null, hr);
            }
        }
    }

    public static class DsUtils
    {
        /// <summary>Frees the format block and releases the pUnk of a media type.</summary>
        public static void FreeAMMediaType(AMMediaType mediaType)
        {
            if (mediaType == null)
            {
                return;
            }
            if (mediaType.formatSize != 0 || mediaType.formatPtr != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(mediaType.formatPtr);
                mediaType.formatSize = 0;
                mediaType.formatPtr = IntPtr.Zero;
            }
            if (mediaType.unkPtr != IntPtr.Zero)
            {
                Marshal.Release(mediaType.unkPtr);
                mediaType.unkPtr = IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// Running Object Table entry for a graph, so that graph tools can inspect it. There is no
    /// Running Object Table on this machine: this registers nothing and Dispose has nothing to undo.
    /// </summary>
    public class DsROTEntry : IDisposable
    {
        public DsROTEntry(IFilterGraph graph)
        {
            if (graph == null)
            {
                throw new ArgumentNullException("graph");
            }
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Marshals the AM_MEDIA_TYPE** array of IEnumMediaTypes.Next: the callee fills an array of
    /// pointers, each copied into a new AMMediaType (the struct itself is freed, its format block
    /// stays with the AMMediaType until DsUtils.FreeAMMediaType).
    /// </summary>
    internal sealed class MediaTypeArrayMarshaler : ICustomMarshaler
    {
        private static readonly MediaTypeArrayMarshaler instance = new MediaTypeArrayMarshaler();

        // The runtime shares one marshaler per signature; the array of the call in progress on
        // this thread is kept between the two directions.
        [ThreadStatic]
        private static AMMediaType[] current;

        public static ICustomMarshaler GetInstance(string cookie)
        {
            return instance;
        }

        public IntPtr MarshalManagedToNative(object managedObj)
        {
            current = (AMMediaType[])managedObj;
            int size = current.Length * IntPtr.Size;
            IntPtr native = Marshal.AllocCoTaskMem(Math.Max(size, IntPtr.Size));
            for (int i = 0; i < current.Length; i++)
            {
                Marshal.WriteIntPtr(native, i * IntPtr.Size, IntPtr.Zero);
            }
            return native;
        }

        public object MarshalNativeToManaged(IntPtr pNativeData)
        {
            AMMediaType[] array = current;
            if (array == null || pNativeData == IntPtr.Zero)
            {
                return array;
            }
            for (int i = 0; i < array.Length; i++)
            {
                IntPtr pmt = Marshal.ReadIntPtr(pNativeData, i * IntPtr.Size);
                if (pmt == IntPtr.Zero)
                {
                    array[i] = null;
                    continue;
                }
                AMMediaType mt = new AMMediaType();
                Marshal.PtrToStructure(pmt, mt);
                Marshal.FreeCoTaskMem(pmt);
                array[i] = mt;
            }
            return array;
        }

        public void CleanUpNativeData(IntPtr pNativeData)
        {
            Marshal.FreeCoTaskMem(pNativeData);
            current = null;
        }

        public void CleanUpManagedData(object managedObj)
        {
        }

        public int GetNativeDataSize()
        {
            return -1;
        }
    }

    /// <summary>Hands an IWMProfile object to native code as its IWMProfile interface pointer.</summary>
    internal sealed class WMProfileMarshaler : ICustomMarshaler
    {
        private static readonly WMProfileMarshaler instance = new WMProfileMarshaler();
        private static readonly Guid IID_IWMProfile = new Guid("96406bdb-2b2b-11d3-b36b-00c04f6108ff");

        public static ICustomMarshaler GetInstance(string cookie)
        {
            return instance;
        }

        public IntPtr MarshalManagedToNative(object managedObj)
        {
            if (managedObj == null)
            {
                return IntPtr.Zero;
            }
            IntPtr unk = Marshal.GetIUnknownForObject(managedObj);
            try
            {
                Guid iid = IID_IWMProfile;
                IntPtr profile;
                int hr = Marshal.QueryInterface(unk, ref iid, out profile);
                if (hr < 0)
                {
                    throw new InvalidCastException("The object is not an IWMProfile.");
                }
                return profile;
            }
            finally
            {
                Marshal.Release(unk);
            }
        }

        public object MarshalNativeToManaged(IntPtr pNativeData)
        {
            return pNativeData == IntPtr.Zero ? null : Marshal.GetObjectForIUnknown(pNativeData);
        }

        public void CleanUpNativeData(IntPtr pNativeData)
        {
            if (pNativeData != IntPtr.Zero)
            {
                Marshal.Release(pNativeData);
            }
        }

        public void CleanUpManagedData(object managedObj)
        {
        }

        public int GetNativeDataSize()
        {
            return -1;
        }
    }
}
