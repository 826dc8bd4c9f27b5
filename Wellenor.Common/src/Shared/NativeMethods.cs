using System;
using System.Runtime.InteropServices;

namespace babgVant.DvrmsToolbox.Shared
{
    /// <summary>
    /// Registry calls that give a raw key handle, as the Stream Buffer Engine wants one.
    /// </summary>
    public static class NativeMethods
    {
        public static readonly IntPtr HKEY_CURRENT_USER = new IntPtr(unchecked((int)0x80000001));

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        public static extern int RegOpenKeyEx(IntPtr hKey, string subKey, int options, int samDesired, out IntPtr phkResult);

        [DllImport("advapi32.dll")]
        public static extern int RegCloseKey(IntPtr hKey);
    }
}
