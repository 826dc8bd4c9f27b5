using System;
using System.Runtime.InteropServices;

namespace Wellenor.Plugins
{
    public delegate void AnalyzerCompletedEventHandler(object sender, CompletedEventArgs e);

    public delegate void AnalyzerProgressEventHandler(object sender, ProgressEventArgs e);

    public delegate void AnalyzerFoundCommercial(CommercialFoundEventArgs e);

    public delegate void CopyFileStatus(ProgressEventArgs e);

    public delegate void CopyFileComplete(CompletedEventArgs e);

    /// <summary>
    /// A commercial break, start and end in seconds from the start of the recording; laid out as
    /// the analyzer's records are.
    /// </summary>
    [Serializable, StructLayout(LayoutKind.Sequential)]
    public struct Commercial
    {
        public double startTime;
        public double endTime;
    }

    /// <summary>
    /// What a rename does when the new name is taken.
    /// </summary>
    public enum IfFileExists
    {
        AppendGuid,
        AppendShowDate,
        Overwrite
    }

    /// <summary>
    /// Units of a wait; each value is its number of milliseconds.
    /// </summary>
    public enum TimeType
    {
        Seconds = 1000,
        Minutes = 60000,
        Hours = 3600000
    }
}
