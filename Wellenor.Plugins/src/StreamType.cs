namespace Wellenor.Plugins
{
    /// <summary>
    /// The kind of a recording's stream; each name is also the extension of the file that the
    /// stream is written to (name.mpa, name.mpv, ...).
    /// </summary>
    public enum StreamType
    {
        unassigned,
        mpa,
        captions,
        mpg,
        mpv
    }
}
