/*
 * Makes small media files with ffmpeg in a per-test folder and checks the tag table that
 * lows.GetMetaTags returns for them. The cases are the ASF attributes of a .dvr-ms, the keys of a
 * .my or sageShowInfo .xml sidecar beside an .mpg, and stream details when
 * MediaInfoDetail.MediaInfo is added. Settings saved through TestUtil switch the Sage reading on;
 * TestUtil.Reset runs around each test so they do not carry over.
 */
using System;
using System.Collections;
using System.IO;
using Wellenor.Common;
using Xunit;

namespace Wellenor.Tests
{
    /// <summary>
    /// lows.GetMetaTags on recordings made with ffmpeg.
    /// </summary>
    public class MetadataTests : IDisposable
    {
        private string _dir = TestUtil.NewFolder();

        public MetadataTests()
        {
            TestUtil.Reset();
        }

        public void Dispose()
        {
            TestUtil.Reset();
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Asserts the key first so a missing tag fails by name, then unwraps the MetadataItem.
        /// </summary>
        private static object Value(Hashtable tags, string key)
        {
            Assert.True(tags.ContainsKey(key), key + " missing");
            return ((MetadataItem)tags[key]).Value;
        }

        [Fact]
        public void DvrmsFileGivesItsAsfAttributes()
        {
            string file = TestUtil.MakeMedia(Path.Combine(_dir, "show.dvr-ms"), "asf", "-metadata title=\"Evening News\"");

            Hashtable tags = lows.GetMetaTags(file, MediaInfoDetail.FileInfo);

            Assert.Equal("Evening News", Value(tags, "Title"));
            // Duration is a ulong in ticks; 10000000 ticks are one second, so this only checks the
            // file is longer than that.
            Assert.True((ulong)Value(tags, "Duration") > 10000000UL);
            Assert.Equal(true, Value(tags, "IsSBEFile"));
            Assert.Equal(".dvr-ms", Value(tags, "FileExt"));
            // FileName is the full path that was passed in.
            Assert.Equal(file, Value(tags, "FileName"));
        }

        [Fact]
        public void MpgGivesTheKeysOfItsMySidecar()
        {
            string file = TestUtil.MakeMedia(Path.Combine(_dir, "show.mpg"), "mpg");
            // One key=value per line. title maps to Title and TVGenre to WM/Genre, and the value
            // is split at the first equals sign, so Channel keeps 9=nine. The key after the blank
            // line is not read.
            File.WriteAllText(Path.Combine(_dir, "show.my"), "title=News\nTVGenre=Drama\nChannel=9=nine\n\nAfterBlank=x\n");

            Hashtable tags = lows.GetMetaTags(file, MediaInfoDetail.FileInfo);

            Assert.Equal("News", Value(tags, "Title"));
            Assert.Equal("Drama", Value(tags, "WM/Genre"));
            Assert.Equal("9=nine", Value(tags, "Channel"));
            Assert.False(tags.ContainsKey("AfterBlank"));
            Assert.Equal(file, Value(tags, "FileName"));
        }

        [Fact]
        public void SageXmlSidecarGivesTheSageKeys()
        {
            string file = TestUtil.MakeMedia(Path.Combine(_dir, "show.mpg"), "mpg");
            // The sidecar is the media path with .xml appended, read only because UseSage is saved
            // below.
            File.WriteAllText(file + ".xml",
                "<sageShowInfo><showList><show><title>Film</title><category>Drama</category>" +
                "<airing channelId=\"7\" startTime=\"2009-01-02T20:00:00Z\" duration=\"3600\"><isHDTV/></airing>" +
                "</show></showList></sageShowInfo>");
            Settings s = new Settings();
            s.UseSage = true;
            TestUtil.SaveSettings(s);

            Hashtable tags = lows.GetMetaTags(file, MediaInfoDetail.FileInfo);

            Assert.Equal(true, Value(tags, "IsSageFile"));
            Assert.Equal("Film", Value(tags, "Title"));
            Assert.Equal("Drama", Value(tags, "WM/Genre"));
            // The airing's duration of 3600 seconds becomes 3600 × 10000000 = 36000000000 ticks,
            // as a long.
            Assert.Equal(36000000000L, Value(tags, "Duration"));
            // The empty isHDTV element is read as true, and the channelId attribute stays the
            // string 7.
            Assert.Equal(true, Value(tags, "isHDTV"));
            Assert.Equal("7", Value(tags, "channelId"));
        }

        [Fact]
        public void TheSageRecordingsPathIsOnlyForTheServer()
        {
            string file = TestUtil.MakeMedia(Path.Combine(_dir, "show.mpg"), "mpg");
            Settings s = new Settings();
            s.UseSage = true;
            s.UseSageWebserver = true;
            s.SageServer = "http://127.0.0.1:1"; // no server answers there
            // A recordings path must not change the local FileName, and with no server answering,
            // the call still returns the file and MediaInfo keys.
            s.SageRecPath = @"D:\TV";
            TestUtil.SaveSettings(s);

            Hashtable tags = lows.GetMetaTags(file, MediaInfoDetail.FileInfo | MediaInfoDetail.MediaInfo);

            Assert.Equal(file, Value(tags, "FileName"));
            Assert.Equal("MPEG Video", Value(tags, "VideoType"));
        }

        [Fact]
        public void MediaInfoAddsTheStreamKeys()
        {
            string file = TestUtil.MakeMedia(Path.Combine(_dir, "show.mpg"), "mpg");

            Hashtable tags = lows.GetMetaTags(file, MediaInfoDetail.FileInfo | MediaInfoDetail.MediaInfo);

            Assert.Equal("MPEG Video", Value(tags, "VideoType"));
            // The generated media is 320×240 with mono audio; values are converted since their
            // stored type is not asserted.
            Assert.Equal(320, Convert.ToInt32(Value(tags, "VideoWidth")));
            Assert.Equal(240, Convert.ToInt32(Value(tags, "VideoHeight")));
            Assert.Equal(1, Convert.ToInt32(Value(tags, "AudioChannels")));
            Assert.True(tags.ContainsKey("AudioType"));
            Assert.True(tags.ContainsKey("Container"));
            // MediaStreams counts three streams in the generated .mpg.
            Assert.Equal(3, Convert.ToInt32(Value(tags, "MediaStreams")));
        }
    }
}
