using System;

namespace Wellenor.Common
{
    /// <summary>
    /// Frees the handles that this process still holds on a file through objects not yet
    /// collected, so the file can be deleted or moved.
    /// </summary>
    public static class ReleaseFileHandle
    {
        public static void Release(string filePath)
        {
            lows.Info("Releasing handles on {0}", filePath);
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }
    }
}
