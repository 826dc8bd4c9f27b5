namespace Wellenor.Common
{
    /// <summary>
    /// Bit flags: FileInfo | MediaInfo = 3 requests both kinds of detail.
    /// </summary>
    public enum MediaInfoDetail
    {
        None = 0,
        FileInfo = 0x01,
        MediaInfo = 0x02
    }
}
