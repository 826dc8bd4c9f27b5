using System;
using System.ComponentModel;

namespace Wellenor.Common
{
    public static class Win32Error
    {
        /// <summary>
        /// The system's text for a Win32 error code.
        /// </summary>
        public static string GetErrorName(int errorCode)
        {
            return string.Format("{0} ({1})", new Win32Exception(errorCode).Message, errorCode);
        }
    }
}
