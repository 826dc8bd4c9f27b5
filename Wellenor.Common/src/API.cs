/*
 * Holds Win32 constants used elsewhere: storage open-mode flags (STGM_*), three filter GUID
 * strings, and a kernel32 import for writing values into INI-style profile files.
 */
using System.Runtime.InteropServices;

namespace Wellenor.Common
{
    public class API
    {
        public const long STGM_CREATE = 0x1000;
        public const long STGM_TRANSACTED = 0x00010000;
        public const long STGM_WRITE = 1;
        public const long STGM_READWRITE = 2;
        public const long STGM_SHARE_EXCLUSIVE = 0x10;
        public const string GUID_DECYPT_FILTER = "C4C4C4F2-0049-4E2B-98FB-9537F6CE516D";
        public const string GUID_CYERLINK_MPEG_MUXER_FILTER = "6770E328-9B73-40C5-91E6-E2F321AEDE57";
        public const string GUID_CYERLINK_DUMP_FILTER = "3E8868CB-5FE8-402C-AA90-CB1AC6AE3240";

        /// <summary>
        /// Win32 WritePrivateProfileString writes key=val under [section] in the file at filePath.
        /// It returns nonzero on success and 0 on failure.
        /// </summary>
        [DllImport("kernel32")]
        public static extern int WritePrivateProfileString(string section,
        string key, string val, string filePath);

    }
}
