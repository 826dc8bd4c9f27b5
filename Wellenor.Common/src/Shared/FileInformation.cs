using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using DirectShowLib;
using DirectShowLib.SBE;
using Wellenor.Common;

namespace babgVant.DvrmsToolbox.Shared
{
    /// <summary>
    /// One stream of a media file: its DirectShow major type (Audio, Video, or Stream for the
    /// container), its sub type, a readable format name, and the audio or video format.
    /// </summary>
    public class StreamInfo
    {
        private Guid _mediaType;
        private Guid _subType;
        private string _simpleType;
        private WaveFormatEx _audioInfo;
        private VideoInfoHeader2 _videoInfo;
        /// <summary>
        /// Created here so OtherInfo is never null; only ReadStream adds to it, for MediaInfo
        /// streams that are neither general, video nor audio.
        /// </summary>
        private List<MetadataItem> _otherInfo = new List<MetadataItem>();

        /// <summary>
        /// Major type and sub type are fixed here; format structures are attached afterwards
        /// through AudioInfo or VideoInfo. Streams built by GetFileInfoMI always carry Guid.Empty
        /// as sub type.
        /// </summary>
        public StreamInfo(Guid mediaType, Guid subType, string simpleType)
        {
            _mediaType = mediaType;
            _subType = subType;
            _simpleType = simpleType;
        }

        public Guid MediaType
        {
            get { return _mediaType; }
        }

        public Guid SubType
        {
            get { return _subType; }
        }

        public string SimpleType
        {
            get { return _simpleType; }
        }

        /// <summary>Set for audio streams, null otherwise.</summary>
        public WaveFormatEx AudioInfo
        {
            get { return _audioInfo; }
            set { _audioInfo = value; }
        }

        /// <summary>Set for video streams, null otherwise.</summary>
        public VideoInfoHeader2 VideoInfo
        {
            get { return _videoInfo; }
            set { _videoInfo = value; }
        }

        /// <summary>Details of a stream that is neither audio nor video (e.g. Language, Format).</summary>
        public List<MetadataItem> OtherInfo
        {
            get { return _otherInfo; }
        }
    }

    /// <summary>
    /// The streams of a media file, keyed 0..n-1 in the order found: through DirectShow (the pins
    /// of the file's source filter, which needs Windows) or through the MediaInfo library.
    /// </summary>
    public class FileInformation
    {
        private static readonly Guid FormatWaveEx = new Guid("05589f81-c356-11ce-bf01-00aa0055595a");
        private static readonly Guid FormatVideoInfo2 = new Guid("f72a76a0-eb0a-11d0-ace4-0000c0cc16ba");
        private static readonly Guid FormatMpeg2Video = new Guid("e06d80e3-db46-11cf-b4d1-00805f6cbbea");
        private static readonly Guid SubTypeMpeg2Video = new Guid("e06d8026-db46-11cf-b4d1-00805f6cbbea");
        private static readonly Guid SubTypeMpeg2Audio = new Guid("e06d802b-db46-11cf-b4d1-00805f6cbbea");
        private static readonly Guid SubTypeDolbyAc3 = new Guid("e06d802c-db46-11cf-b4d1-00805f6cbbea");
        // DirectShow's MEDIATYPE_Text, for subtitle streams that MediaInfo reports.
        private static readonly Guid MediaTypeText = new Guid("73747874-0000-0010-8000-00aa00389b71");

        /// <summary>
        /// Filled only by GetFileInfoDS; GetFileInfoMI returns its own dictionary instead of a
        /// FileInformation.
        /// </summary>
        private Dictionary<int, StreamInfo> _mediaTypes = new Dictionary<int, StreamInfo>();

        public Dictionary<int, StreamInfo> MediaTypes
        {
            get { return _mediaTypes; }
        }

        /// <summary>
        /// Reads the streams from the output pins of the DirectShow source filter of the file (for
        /// .dvr-ms/.wtv the Stream Buffer source), using each pin's first media type.
        /// </summary>
        public static FileInformation GetFileInfoDS(string filePath)
        {
            if (!File.Exists(filePath))
                throw new FileNotFoundException("File not found", filePath);

            FileInformation info = new FileInformation();
            IGraphBuilder graph = null;
            IBaseFilter source = null;
            // Graph and source are released in the finally block whichever step throws; pins and
            // media type enumerators are released inside the loop.
            try
            {
                graph = (IGraphBuilder)Wellenor.Common.lows.CoCreateInstance("E436EBB3-524F-11CE-9F53-0020AF0BA770", "filter graph");
                // A failing HRESULT from adding the source filter becomes an exception on the next
                // line.
                int hr = graph.AddSourceFilter(filePath, "Source", out source);
                DsError.ThrowExceptionForHR(hr);

                IEnumPins pins;
                hr = source.EnumPins(out pins);
                DsError.ThrowExceptionForHR(hr);
                IPin[] pin = new IPin[1];
                // Next returns 0 only while it fetched a pin, so the loop ends when the
                // enumeration runs out or fails.
                while (pins.Next(1, pin, IntPtr.Zero) == 0)
                {
                    IEnumMediaTypes types;
                    if (pin[0].EnumMediaTypes(out types) == 0)
                    {
                        AMMediaType[] mt = new AMMediaType[1];
                        // Only the pin's first media type is used; a pin that offers none adds no
                        // stream and takes no key.
                        if (types.Next(1, mt, IntPtr.Zero) == 0 && mt[0] != null)
                        {
                            // The key is the count before the add, so keys stay 0, 1, 2 without
                            // gaps even when pins are skipped. FromMediaType copies the format
                            // block with PtrToStructure, which is why the media type can be freed
                            // right after.
                            info._mediaTypes.Add(info._mediaTypes.Count, FromMediaType(mt[0]));
                            DsUtils.FreeAMMediaType(mt[0]);
                        }
                        Marshal.ReleaseComObject(types);
                    }
                    Marshal.ReleaseComObject(pin[0]);
                }
                Marshal.ReleaseComObject(pins);
            }
            finally
            {
                if (source != null)
                    Marshal.ReleaseComObject(source);
                if (graph != null)
                    Marshal.ReleaseComObject(graph);
            }
            return info;
        }

        /// <summary>
        /// The video header of the first video stream of a Stream Buffer (.dvr-ms/.wtv) file, read
        /// through DirectShow.
        /// </summary>
        public static VideoInfoHeader2 GetSBEFrameSize(string filePath)
        {
            // Entries are scanned until one is a video stream with a VideoInfo; a video pin whose
            // format type is neither FormatVideoInfo2 nor FormatMpeg2Video has none and is passed
            // over.
            foreach (StreamInfo si in GetFileInfoDS(filePath).MediaTypes.Values)
            {
                if (si.MediaType == DirectShowLib.MediaType.Video && si.VideoInfo != null)
                    return si.VideoInfo;
            }
            // Reached for a file with no such stream, such as one whose pins are all audio.
            throw new InvalidDataException("No video stream found in " + filePath);
        }

        private static StreamInfo FromMediaType(AMMediaType mt)
        {
            StreamInfo si = new StreamInfo(mt.majorType, mt.subType, SimpleTypeName(mt));
            // A missing or empty format block leaves both AudioInfo and VideoInfo null, as does
            // any other format type.
            if (mt.formatPtr != IntPtr.Zero && mt.formatSize > 0)
            {
                if (mt.formatType == FormatWaveEx)
                    si.AudioInfo = (WaveFormatEx)Marshal.PtrToStructure(mt.formatPtr, typeof(WaveFormatEx));
                // An MPEG2VIDEOINFO begins with a VIDEOINFOHEADER2.
                else if (mt.formatType == FormatVideoInfo2 || mt.formatType == FormatMpeg2Video)
                    si.VideoInfo = (VideoInfoHeader2)Marshal.PtrToStructure(mt.formatPtr, typeof(VideoInfoHeader2));
            }
            return si;
        }

        // The same names as MediaInfo's "Format" for the usual recording formats; other audio and
        // video sub types are shown as their GUID, other streams get no name.
        private static string SimpleTypeName(AMMediaType mt)
        {
            // Sub types are checked before the major type, so these three names are returned
            // whatever the major type is.
            if (mt.subType == SubTypeMpeg2Video)
                return "MPEG Video";
            if (mt.subType == SubTypeMpeg2Audio)
                return "MPEG Audio";
            if (mt.subType == SubTypeDolbyAc3)
                return "AC-3";
            if (mt.majorType == DirectShowLib.MediaType.Audio || mt.majorType == DirectShowLib.MediaType.Video)
                return mt.subType.ToString();
            return string.Empty;
        }

        #region MediaInfo

        // MediaInfo's stream kinds, in its numbering.
        private const int StreamGeneral = 0;
        /// <summary>
        /// Passed as streamKind to the MediaInfo calls; GetFileInfoMI walks them in its own order.
        /// </summary>
        private const int StreamVideo = 1;
        private const int StreamAudio = 2;
        private const int StreamText = 3;
        private const int StreamOther = 4;
        private const int StreamImage = 5;
        private const int StreamMenu = 6;

        /// <summary>
        /// The byte[] arguments take the NUL-terminated UTF-8 made by Utf8; string results come
        /// back as native pointers that Get reads.
        /// </summary>
        [DllImport("MediaInfo.dll")]
        private static extern IntPtr MediaInfoA_New();

        [DllImport("MediaInfo.dll")]
        private static extern IntPtr MediaInfoA_Option(IntPtr handle, byte[] option, byte[] value);

        [DllImport("MediaInfo.dll")]
        private static extern IntPtr MediaInfoA_Open(IntPtr handle, byte[] fileName);

        [DllImport("MediaInfo.dll")]
        private static extern IntPtr MediaInfoA_Count_Get(IntPtr handle, int streamKind, IntPtr streamNumber);

        [DllImport("MediaInfo.dll")]
        private static extern IntPtr MediaInfoA_Get(IntPtr handle, int streamKind, IntPtr streamNumber, byte[] parameter, int kindOfInfo, int kindOfSearch);

        [DllImport("MediaInfo.dll")]
        private static extern void MediaInfoA_Close(IntPtr handle);

        [DllImport("MediaInfo.dll")]
        private static extern void MediaInfoA_Delete(IntPtr handle);

        /// <summary>
        /// Reads the streams of any media file through the MediaInfo library: the General stream
        /// first (MediaType.Stream, SimpleType the container format), then video, audio, text and
        /// the other kinds. Throws when MediaInfo cannot open the file.
        /// </summary>
        public static Dictionary<int, StreamInfo> GetFileInfoMI(string filePath)
        {
            if (!File.Exists(filePath))
                throw new FileNotFoundException("File not found", filePath);

            Dictionary<int, StreamInfo> streams = new Dictionary<int, StreamInfo>();
            // The handle is deleted in the finally block, so it is freed even when Open fails and
            // the IOException is thrown.
            IntPtr handle = MediaInfoA_New();
            try
            {
                // The "A" entry points take and give UTF-8 once CharSet is set.
                MediaInfoA_Option(handle, Utf8("CharSet"), Utf8("UTF-8"));
                if (MediaInfoA_Open(handle, Utf8(filePath)) == IntPtr.Zero)
                    throw new IOException("MediaInfo cannot open " + filePath);

                // This order sets the keys: a file with one General, one video and two audio
                // streams gets keys 0, 1, 2 and 3 in that order.
                int[] kinds = { StreamGeneral, StreamVideo, StreamAudio, StreamText, StreamOther, StreamImage, StreamMenu };
                foreach (int kind in kinds)
                {
                    // Stream number -1 asks MediaInfo for the count of streams of this kind; a
                    // kind with none gives 0 and adds nothing.
                    int count = (int)MediaInfoA_Count_Get(handle, kind, new IntPtr(-1));
                    for (int i = 0; i < count; i++)
                        streams.Add(streams.Count, ReadStream(handle, kind, i));
                }
                // Close runs only after a successful Open; Delete below runs in every case.
                MediaInfoA_Close(handle);
            }
            finally
            {
                MediaInfoA_Delete(handle);
            }
            return streams;
        }

        private static StreamInfo ReadStream(IntPtr handle, int kind, int number)
        {
            // Format is read for every kind and becomes SimpleType; a missing field gives an empty
            // string.
            string format = Get(handle, kind, number, "Format");
            StreamInfo si;
            if (kind == StreamGeneral)
            {
                // The General stream stands for the container, so it takes DirectShow's Stream
                // major type and the container format name.
                si = new StreamInfo(DirectShowLib.MediaType.Stream, Guid.Empty, format);
            }
            else if (kind == StreamVideo)
            {
                si = new StreamInfo(DirectShowLib.MediaType.Video, Guid.Empty, format);
                // Only fields MediaInfo can supply are filled; the rest of the header keeps its
                // defaults.
                VideoInfoHeader2 vih = new VideoInfoHeader2();
                vih.BmiHeader.Width = ToInt(Get(handle, kind, number, "Width"));
                vih.BmiHeader.Height = ToInt(Get(handle, kind, number, "Height"));
                // The source rectangle spans the whole frame, e.g. 1920x1080 gives right 1920 and
                // bottom 1080.
                vih.SrcRect.right = vih.BmiHeader.Width;
                vih.SrcRect.bottom = vih.BmiHeader.Height;
                vih.BitRate = ToInt(Get(handle, kind, number, "BitRate"));
                double frameRate = ToDouble(Get(handle, kind, number, "FrameRate"));
                // AvgTimePerFrame is in 100-nanosecond units: 25 fps gives 400000 and 29.97 gives
                // 333667. An unknown rate parses as 0 and leaves it unset.
                if (frameRate > 0)
                    vih.AvgTimePerFrame = (long)Math.Round(10000000 / frameRate);
                SetAspectRatio(vih, ToDouble(Get(handle, kind, number, "DisplayAspectRatio")));
                si.VideoInfo = vih;
            }
            else if (kind == StreamAudio)
            {
                si = new StreamInfo(DirectShowLib.MediaType.Audio, Guid.Empty, format);
                WaveFormatEx wfx = new WaveFormatEx();
                wfx.nChannels = (short)ToInt(Get(handle, kind, number, "Channel(s)"));
                wfx.nSamplesPerSec = ToInt(Get(handle, kind, number, "SamplingRate"));
                // MediaInfo gives bits per second while WAVEFORMATEX wants bytes: 192000 gives
                // 24000.
                wfx.nAvgBytesPerSec = ToInt(Get(handle, kind, number, "BitRate")) / 8;
                wfx.wBitsPerSample = (short)ToInt(Get(handle, kind, number, "BitDepth"));
                // Derived rather than read: 2 channels at 16 bits give 4 bytes a frame. When
                // BitDepth is absent it parses as 0, and so does the alignment.
                wfx.nBlockAlign = (short)(wfx.nChannels * wfx.wBitsPerSample / 8);
                si.AudioInfo = wfx;
            }
            else
            {
                // Text streams get MediaTypeText; the Other, Image and Menu kinds get Guid.Empty
                // as major type.
                si = new StreamInfo(kind == StreamText ? MediaTypeText : Guid.Empty, Guid.Empty, format);
                si.OtherInfo.Add(new MetadataItem("Format", format, MetadataItemType.String));
                string language = Get(handle, kind, number, "Language");
                // Language is added only when MediaInfo reports a non-empty one.
                if (language.Length > 0)
                    si.OtherInfo.Add(new MetadataItem("Language", language, MetadataItemType.String));
            }
            return si;
        }

        // The aspect ratio as the smallest whole-number pair, e.g. 1.778 gives 16:9 and 1.333 4:3.
        private static void SetAspectRatio(VideoInfoHeader2 vih, double ratio)
        {
            // Zero comes from a missing or unparsable DisplayAspectRatio; the header then keeps
            // its default ratio fields.
            if (ratio <= 0)
                return;
            // For each denominator y from 1 to 100, ratio*y counts as a whole numerator when
            // within 0.001*y of one, i.e. when n/y is within 0.001 of the ratio. For 1.778, y=1 to
            // 8 miss (14.224 at 8), and y=9 gives 16.002, off by 0.002 < 0.009, so 16:9.
            for (int y = 1; y <= 100; y++)
            {
                double x = ratio * y;
                if (Math.Abs(x - Math.Round(x)) < 0.001 * y)
                {
                    vih.PictAspectRatioX = (int)Math.Round(x);
                    vih.PictAspectRatioY = y;
                    return;
                }
            }
            // No pair with y up to 100 fits, so the ratio is kept to three decimals over 1000.
            vih.PictAspectRatioX = (int)Math.Round(ratio * 1000);
            vih.PictAspectRatioY = 1000;
        }

        private static string Get(IntPtr handle, int kind, int number, string parameter)
        {
            // KindOfInfo Text (1), KindOfSearch Name (0)
            IntPtr text = MediaInfoA_Get(handle, kind, new IntPtr(number), Utf8(parameter), 1, 0);
            // A null pointer means MediaInfo gave nothing; it reads as the empty string.
            if (text == IntPtr.Zero)
                return string.Empty;
            int length = 0;
            // The result is a NUL-terminated byte string. Its length is counted up to the first
            // zero byte, then it is copied and decoded as UTF-8, the CharSet set before Open.
            while (Marshal.ReadByte(text, length) != 0)
                length++;
            byte[] bytes = new byte[length];
            Marshal.Copy(text, bytes, 0, length);
            return Encoding.UTF8.GetString(bytes);
        }

        private static byte[] Utf8(string s)
        {
            // The appended NUL gives the native side the terminator it needs to find the string's
            // end.
            return Encoding.UTF8.GetBytes(s + "\0");
        }

        // MediaInfo may give several values separated by " / "; the first is used.
        private static double ToDouble(string s)
        {
            double d;
            // Split also cuts at a lone '/'. An empty or unparsable value gives 0, e.g. "29.970 /
            // 25.000" gives 29.97 and "" gives 0.
            s = s.Split('/')[0].Trim();
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : 0;
        }

        private static int ToInt(string s)
        {
            // Rounds to the nearest whole number, ties to even, so "23.976" gives 24 and "2.5"
            // gives 2; values that fail to parse give 0.
            return (int)Math.Round(ToDouble(s));
        }

        #endregion
    }
}
