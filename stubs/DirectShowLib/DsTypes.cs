// Stand-in for the DirectShowLib interop library (not its code): the media-format data types
// that the project reads, declared from their callers. DirectShow itself is not on this machine.
using System;
using System.Runtime.InteropServices;

namespace DirectShowLib
{
    /// <summary>Major media types, as DirectShow's MEDIATYPE_* GUIDs.</summary>
    public static class MediaType
    {
        public static readonly Guid Video = new Guid("73646976-0000-0010-8000-00aa00389b71");
        public static readonly Guid Audio = new Guid("73647561-0000-0010-8000-00aa00389b71");
        public static readonly Guid Stream = new Guid("e436eb83-524f-11ce-9f53-0020af0ba770");
    }

    [Serializable, StructLayout(LayoutKind.Sequential)]
    public class WaveFormatEx
    {
        public short wFormatTag;
        public short nChannels;
        public int nSamplesPerSec;
        public int nAvgBytesPerSec;
        public short nBlockAlign;
        public short wBitsPerSample;
        public short cbSize;
    }

    [Serializable, StructLayout(LayoutKind.Sequential)]
    public class DsRect
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }

    [Serializable, StructLayout(LayoutKind.Sequential)]
    public class BitmapInfoHeader
    {
        public int Size;
        public int Width;
        public int Height;
        public short Planes;
        public short BitCount;
        public int Compression;
        public int ImageSize;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public int ClrUsed;
        public int ClrImportant;
    }

    [Serializable, StructLayout(LayoutKind.Sequential)]
    public class VideoInfoHeader2
    {
        public DsRect SrcRect = new DsRect();
        public DsRect TargetRect = new DsRect();
        public int BitRate;
        public int BitErrorRate;
        public long AvgTimePerFrame;
        public int InterlaceFlags;
        public int CopyProtectFlags;
        public int PictAspectRatioX;
        public int PictAspectRatioY;
        public int ControlFlags;
        public int Reserved2;
        public BitmapInfoHeader BmiHeader = new BitmapInfoHeader();
    }
}

namespace DirectShowLib.SBE
{
    /// <summary>
    /// Attribute data types of a recording, numbered as the ASF attribute types. Qword, BOOL and
    /// GUID are other spellings that callers use for the same values.
    /// </summary>
    public enum MetadataItemType
    {
        DWord = 0,
        String = 1,
        Binary = 2,
        Bool = 3,
        QWord = 4,
        Word = 5,
        Guid = 6,
        Qword = QWord,
        BOOL = Bool,
        GUID = Guid
    }
}
