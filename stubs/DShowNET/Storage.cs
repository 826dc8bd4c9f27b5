// Stand-in for the DShowNET DirectShow interop library: the structured-storage declarations
// that save and load .grf graph files (IStorage, IPersistStream, STGM and the two ole32 entry
// points), written from the callers.
using System;
using System.Runtime.InteropServices;

namespace DShowNET
{
    /// <summary>STGM storage-mode flags.</summary>
    [Flags]
    public enum STGM
    {
        WRITE = 0x00000001,
        READWRITE = 0x00000002,
        SHARE_EXCLUSIVE = 0x00000010,
        CREATE = 0x00001000,
        TRANSACTED = 0x00010000
    }

    [ComImport, Guid("0000000b-0000-0000-c000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IStorage
    {
        UCOMIStream CreateStream([In, MarshalAs(UnmanagedType.LPWStr)] string pwcsName, [In] STGM grfMode, [In] int reserved1, [In] int reserved2);
        UCOMIStream OpenStream([In, MarshalAs(UnmanagedType.LPWStr)] string pwcsName, [In] IntPtr reserved1, [In] STGM grfMode, [In] int reserved2);
        IStorage CreateStorage([In, MarshalAs(UnmanagedType.LPWStr)] string pwcsName, [In] STGM grfMode, [In] int reserved1, [In] int reserved2);
        IStorage OpenStorage([In, MarshalAs(UnmanagedType.LPWStr)] string pwcsName, [In] IStorage pstgPriority, [In] STGM grfMode, [In] IntPtr snbExclude, [In] int reserved);
        void CopyTo([In] int ciidExclude, [In] IntPtr rgiidExclude, [In] IntPtr snbExclude, [In] IStorage pstgDest);
        void MoveElementTo([In, MarshalAs(UnmanagedType.LPWStr)] string pwcsName, [In] IStorage pstgDest, [In, MarshalAs(UnmanagedType.LPWStr)] string pwcsNewName, [In] int grfFlags);
        void Commit([In] int grfCommitFlags);
    }

    [ComImport, Guid("00000109-0000-0000-c000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPersistStream
    {
        // IPersist
        void GetClassID(out Guid pClassID);

        // IPersistStream
        [PreserveSig]
        int IsDirty();
        void Load([In] UCOMIStream pStm);
        void Save([In] UCOMIStream pStm, [In, MarshalAs(UnmanagedType.Bool)] bool fClearDirty);
    }

    /// <summary>
    /// The ole32 structured-storage entry points. They are declared with their HRESULT and the
    /// failure is thrown here: Mono crashes on a PreserveSig = false P/Invoke that fails.
    /// </summary>
    public static class API
    {
        public static IStorage StgCreateDocfile(string pwcsName, STGM grfMode, int reserved)
        {
            IStorage storage;
            Marshal.ThrowExceptionForHR(NativeMethods.StgCreateDocfile(pwcsName, grfMode, reserved, out storage));
            return storage;
        }

        /// <summary>pstgPriority and snbExclude are pointers that callers pass as 0.</summary>
        public static IStorage StgOpenStorage(string pwcsName, int pstgPriority, STGM grfMode, int snbExclude, int reserved)
        {
            IStorage storage;
            Marshal.ThrowExceptionForHR(NativeMethods.StgOpenStorage(pwcsName, new IntPtr(pstgPriority), grfMode, new IntPtr(snbExclude), reserved, out storage));
            return storage;
        }

        private static class NativeMethods
        {
            [DllImport("ole32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
            public static extern int StgCreateDocfile([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, STGM grfMode, int reserved, out IStorage ppstgOpen);

            [DllImport("ole32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
            public static extern int StgOpenStorage([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, IntPtr pstgPriority, STGM grfMode, IntPtr snbExclude, int reserved, out IStorage ppstgOpen);
        }
    }
}
