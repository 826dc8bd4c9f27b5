// Stand-in for the WindowsMediaLib interop library (Windows Media Format SDK): declarations only,
// written from the callers. Nothing is registered; WMVCore.dll is not on this machine, so creating
// a profile manager fails there. Interfaces keep the SDK member order up to the last slot that a
// caller uses, so their vtables match the SDK's.
using System;
using System.Runtime.InteropServices;

namespace WindowsMediaLib
{
    /// <summary>A Windows Media profile; callers only pass it on.</summary>
    [ComImport, Guid("96406bdb-2b2b-11d3-b36b-00c04f6108ff"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IWMProfile
    {
    }

    [ComImport, Guid("d16679f2-6ca0-472d-8d31-2f5d55aee155"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IWMProfileManager
    {
        void CreateEmptyProfile([In] int dwVersion, out IWMProfile ppProfile);
        void LoadProfileByID([In, MarshalAs(UnmanagedType.LPStruct)] Guid guidProfile, out IWMProfile ppProfile);

        /// <summary>Builds a profile from the XML text of a .prx file.</summary>
        void LoadProfileByData([In, MarshalAs(UnmanagedType.LPWStr)] string pwszProfile, out IWMProfile ppProfile);
    }

    public static class WMUtils
    {
        /// <summary>Returns the HRESULT; the caller checks it.</summary>
        [DllImport("WMVCore.dll", PreserveSig = true)]
        public static extern int WMCreateProfileManager(out IWMProfileManager ppProfileManager);
    }
}
