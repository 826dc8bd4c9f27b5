namespace Wellenor.Common
{
    /// <summary>
    /// Bit flags for how much detail a metadata lookup gathers. They combine with |, as ConsoleBase
    /// does with FileInfo|MediaInfo.
    /// </summary>
    public enum MediaInfoDetail
    {
        None = 0,
        FileInfo = 0x01,
        MediaInfo = 0x02,
        Attributes = 0x04,
        Duration = 0x08,
        Totals = 0x10
    }
}
