/*
 * Runs profiles of external-program actions through the console runner, then checks the logged
 * output and the files produced, using ffmpeg to make media and ffprobe to inspect it. xUnit
 * builds one ComskipRecording per class as a class fixture. Each test copies that recording under
 * a random eight-character tag, so Dispose can remove only this instance's lists from the shared
 * ComXml folder. Every instance also gets its own temp folder, and TestUtil state is reset in both
 * the constructor and Dispose, so profiles and settings saved by one test do not reach the next.
 * Small helpers configure RunExternal, RunExternalPlus and FindCommercials steps before they are
 * saved into a profile.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using Wellenor.Common;
using Wellenor.Plugins;
using Xunit;

namespace Wellenor.Tests
{
    /// <summary>
    /// A recording that comskip reads, made once: two show parts with a 30 s break of colour bars
    /// between black frames with silence (comskip puts the break at about 150.5 s to 181.4 s).
    /// </summary>
    public class ComskipRecording : IDisposable
    {
        /// <summary>
        /// Made when the fixture is built; Dispose deletes it recursively together with the
        /// recording.
        /// </summary>
        public readonly string Folder = TestUtil.NewFolder();
        public readonly string Path;

        public ComskipRecording()
        {
            // System.IO.Path is written out because the field named Path hides the type inside
            // this class.
            Path = System.IO.Path.Combine(Folder, "show.mpg");
            // One second of black video plus one second of silent mono audio, as two lavfi inputs;
            // it is used twice to frame the break.
            string black = "-f lavfi -i color=black:d=1:s=160x120:r=25 -f lavfi -i anullsrc=d=1:r=44100:cl=mono ";
            // Inputs 0 to 9 pair up as [video][audio] for five concat segments: show 150 s, black
            // 1 s, bars 30 s, black 1 s, show 150 s. That gives 332 s in all, with the bars from
            // 151 s to 181 s. The result is MPEG-2 video and MP2 audio in a VOB container.
            ExternalProgramTests.Ffmpeg(
                "-f lavfi -i testsrc=d=150:s=160x120:r=25 -f lavfi -i sine=d=150 " + black +
                "-f lavfi -i smptebars=d=30:s=160x120:r=25 -f lavfi -i sine=f=880:d=30 " + black +
                "-f lavfi -i testsrc2=d=150:s=160x120:r=25 -f lavfi -i sine=f=300:d=150 " +
                "-filter_complex \"[0:v][1:a][2:v][3:a][4:v][5:a][6:v][7:a][8:v][9:a]concat=n=5:v=1:a=1[v][a]\" " +
                "-map \"[v]\" -map \"[a]\" -c:v mpeg2video -b:v 300k -c:a mp2 -ar 44100 -f vob \"" + Path + "\"");
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// The actions that run outside programs (RunExternal and its kinds, ffmpeg, mencoder, comskip),
    /// from a profile through DVRMStoMPEG.exe.
    /// </summary>
    public class ExternalProgramTests : IDisposable, IClassFixture<ComskipRecording>
    {
        /// <summary>
        /// xUnit creates a new class instance for every test, so each test gets its own folder.
        /// </summary>
        private string _dir = TestUtil.NewFolder();
        /// <summary>
        /// The first eight hex digits of a GUID in "N" format. File names start with it, so lists
        /// written into the shared ComXml folder can be found and deleted again.
        /// </summary>
        private string _tag = Guid.NewGuid().ToString("N").Substring(0, 8);
        private ComskipRecording _comskipRecording;

        public ExternalProgramTests(ComskipRecording comskipRecording)
        {
            _comskipRecording = comskipRecording;
            // Reset runs before LinkApplications, so the link is made on a clean state for every
            // test.
            TestUtil.Reset();
            TestUtil.LinkApplications();
        }

        public void Dispose()
        {
            TestUtil.Reset();
            Directory.Delete(_dir, true);
            // Deletes only the files carrying this instance's tag, because other tests write into
            // the same ComXml folder.
            foreach (string f in Directory.GetFiles(ComXml, _tag + "*"))
                File.Delete(f);
            // Removes the log that the two-pass mencoder encode leaves in the working directory.
            File.Delete(Path.Combine(Environment.CurrentDirectory, "divx2pass.log"));
        }

        private static string ComXml
        {
            get { return Path.Combine(TestUtil.InstallDir, "ComXml"); }
        }

        internal static void Ffmpeg(string args)
        {
            // -y overwrites an existing output without asking, and -v error keeps ffmpeg's log to
            // errors only. The exit code is not checked, so a failed ffmpeg run only shows up
            // later, when the expected file is missing.
            ProcessStartInfo psi = new ProcessStartInfo("ffmpeg", "-y -v error " + args);
            psi.UseShellExecute = false;
            using (Process p = Process.Start(psi))
                p.WaitForExit();
        }

        private static string Probe(string file, string entries)
        {
            // With the default writer and nw=1, ffprobe prints bare "key=value" lines with no
            // section headers, e.g. "duration=10.020000".
            ProcessStartInfo psi = new ProcessStartInfo("ffprobe", string.Format("-v error -show_entries {0} -of default=nw=1 \"{1}\"", entries, file));
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            using (Process p = Process.Start(psi))
            {
                // All of stdout is read before WaitForExit, so the child process cannot block on a
                // full pipe.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        private static double Duration(string file)
        {
            // Takes the digits and dots after "duration=" and parses them with the invariant
            // culture, so the decimal point works in any locale. If nothing matches, the group is
            // empty and double.Parse throws.
            return double.Parse(Regex.Match(Probe(file, "format=duration"), @"duration=([\d.]+)").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The comskip recording under this test's name, with a .my sidecar when given.
        /// </summary>
        private string ComskipRecording(string myText = null)
        {
            // The tag in the name makes comskip's list land in ComXml as "<tag>-show.xml".
            // File.Copy throws if the file exists, so this is called once per test.
            string path = Path.Combine(_dir, _tag + "-show.mpg");
            File.Copy(_comskipRecording.Path, path);
            if (myText != null)
                File.WriteAllText(Path.ChangeExtension(path, ".my"), myText);
            return path;
        }

        /// <summary>
        /// Sets the three fields every external step needs and returns the same object, so a caller
        /// can pass it inline or cast it back to its own type.
        /// </summary>
        private static RunExternal Run(RunExternal step, string program, string args, bool continueOnFail = false)
        {
            step.ProcessName = program;
            step.ArgumentsContext = args;
            step.ContinueOnFail = continueOnFail;
            return step;
        }

        private static RunExternalPlus Plus(string output, CompareCondition condition, string value)
        {
            // The cast holds because Run returns the RunExternalPlus instance it was given.
            // /bin/echo makes the step's output exactly the text under test.
            RunExternalPlus step = (RunExternalPlus)Run(new RunExternalPlus(), "/bin/echo", output);
            step.Condition = condition;
            step.ValueToTest = value;
            return step;
        }

        private static FindCommercials Find()
        {
            FindCommercials step = new FindCommercials();
            // With default settings off, the step's own analyzer choice applies instead of the one
            // in the saved settings.
            step.UseDefaultSettings = false;
            step.CommercialAnalyzer = AnalyzerPreference.Comskip;
            return step;
        }

        /// <summary>
        /// The breaks of a list as DumpCommercialsXml writes them ("150.48", where comskip's own
        /// list has "150.480000"); each must be the one break of the recording.
        /// </summary>
        private static void AssertDumpedBreak(string xmlFile)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(xmlFile);
            XmlNodeList breaks = doc.SelectNodes("/root/commercial");
            // Exactly one commercial element must exist.
            Assert.Equal(1, breaks.Count);
            string start = breaks[0].Attributes["start"].Value;
            // A start ending in "0000" would mean comskip's value was copied rather than
            // rewritten.
            Assert.DoesNotMatch(@"0000$", start);
            // The bounds 148 to 153 and 179 to 184 bracket the expected break of about 150.5 s to
            // 181.4 s.
            Assert.InRange(XmlConvert.ToDouble(start), 148, 153);
            Assert.InRange(XmlConvert.ToDouble(breaks[0].Attributes["end"].Value), 179, 184);
        }

        [Fact]
        public void RunExternalFillsArgumentsFromContextAndMetadataAndFindsRelativeNames()
        {
            string mpg = TestUtil.MakeMedia(Path.Combine(_dir, "show.mpg"), "mpg");
            File.WriteAllText(Path.Combine(_dir, "show.my"), "Title=Evening News\n");
            // The first step mixes a context value, a sidecar value and an unknown key; the
            // assertions expect the unknown %NoSuchKey% to pass through unchanged. The second
            // step's relative name must resolve under InstallDir/Applications.
            TestUtil.SaveProfile("Run",
                Run(new RunExternal(), "/bin/echo", "in=%InputFile% title=%Title% kept=%NoSuchKey%"),
                Run(new RunExternal(), "ConvertFfmpeg/Ffmpeg.exe", "-version"));

            string output = TestUtil.RunProfile("Run", mpg);

            Assert.Contains("in=" + mpg + " title=Evening News kept=%NoSuchKey%", output);
            Assert.Contains("Run " + Path.Combine(TestUtil.InstallDir, "Applications", "ConvertFfmpeg/Ffmpeg.exe") + " -version", output);
            // "ffmpeg version" in the log shows that the relative name ran a real program and its
            // output was captured.
            Assert.Contains("ffmpeg version", output);
            Assert.DoesNotContain("Action did not complete successfully", output);
        }

        [Fact]
        public void RunExternalNostatusRunsARelativeNameWithoutReadingItsOutput()
        {
            string mpg = TestUtil.MakeMedia(Path.Combine(_dir, "show.mpg"), "mpg");
            string copy = Path.Combine(_dir, "copy.mpg");
            TestUtil.SaveProfile("Silent",
                Run(new RunExternalNostatus(), "ConvertFfmpeg/Ffmpeg.exe", "-v error -i \"%InputFile%\" -c copy -f vob \"%OutputFile%\""));

            // /of= sets the OutputFile context value that the step's arguments use.
            string output = TestUtil.RunProfile("Silent", mpg, "/of=\"" + copy + "\"");

            Assert.True(File.Exists(copy), output);
            // A line holding only 0, with an optional carriage return for Windows line ends, must
            // appear in the log.
            Assert.Matches(@"(?m)^0\r?$", output);
            Assert.DoesNotContain("Action did not complete successfully", output);
        }

        [Fact]
        public void RunExternalPlusComparesTheOutputUnderEachCondition()
        {
            string mpg = TestUtil.MakeMedia(Path.Combine(_dir, "show.mpg"), "mpg");
            // The first seven checks all hold. 46 < 100 and 47 > 9 only hold when compared as
            // numbers, because as strings "47" sorts before "9". "^abc\d+$" matches "ABC48" only
            // when case is ignored. 49 > 49 is false, so that step fails and stops the profile
            // before step 50.
            TestUtil.SaveProfile("Plus",
                Plus("42", CompareCondition.Equal, "42"),
                Plus("Abc43", CompareCondition.Contains, "bc4"),
                Plus("44", CompareCondition.NotEqual, "7"),
                Plus("45", CompareCondition.DoesNotContain, "x"),
                Plus("46", CompareCondition.LessThan, "100"),
                Plus("47", CompareCondition.GreaterThan, "9"),
                Plus("ABC48", CompareCondition.RegexIsMatch, "^abc\\d+$"),
                Plus("49", CompareCondition.GreaterThan, "49"),
                Plus("50", CompareCondition.Equal, "50"));

            string output = TestUtil.RunProfile("Plus", mpg);

            Assert.Contains("Run /bin/echo 49", output);
            Assert.Single(Regex.Matches(output, "Action did not complete successfully"));
            // The single failure message must come after the log line of the 49 step, which proves
            // that step is the one that failed.
            Assert.True(output.IndexOf("Action did not complete successfully") > output.IndexOf("Run /bin/echo 49"));
            Assert.DoesNotContain("Run /bin/echo 50", output);
        }

        [Fact]
        public void FfmpegRemuxesToAnMpegProgramStreamAndPointsOutputFileAtIt()
        {
            // a .dvr-ms holds MPEG-2 video and MPEG audio in ASF
            string dvrms = Path.Combine(_dir, "show.dvr-ms");
            // Builds a two-second ASF with MPEG-2 video and MP2 audio to use as the .dvr-ms input.
            Ffmpeg("-f lavfi -i testsrc=d=2:s=320x240:r=25 -f lavfi -i sine=d=2 -c:v mpeg2video -c:a mp2 -f asf \"" + dvrms + "\"");
            string mpg = Path.Combine(_dir, "out.mpg");
            TestUtil.SaveProfile("Remux", new Ffmpeg(), Run(new RunExternal(), "/bin/echo", "next=%OutputFile%"));

            // OutputFile is given as out.dvr-ms. The next step is expected to see out.mpg, so the
            // Ffmpeg step must move OutputFile to the remuxed file.
            string output = TestUtil.RunProfile("Remux", dvrms, "/of=\"" + Path.Combine(_dir, "out.dvr-ms") + "\"");

            Assert.Contains("next=" + mpg, output);
            string probe = Probe(mpg, "format=format_name:stream=codec_name");
            // "mpeg" is ffprobe's format name for an MPEG program stream.
            Assert.Contains("format_name=mpeg", probe);
            Assert.Contains("codec_name=mpeg2video", probe);
            Assert.Contains("codec_name=mp2", probe);
            Assert.DoesNotContain("Action did not complete successfully", output);
        }

        [Fact]
        public void ConvertWithFfmpegConvertsWithTheConfProfilesWithAndWithoutScale()
        {
            // The conf must yield exactly these two profile names, in this order.
            Assert.Equal(new[] { "MPEG-4 AVI", "H.264 MP4" }, new ConvertWithFfmpeg().GetFfmpegProfiles().Cast<string>());
            string mpg = TestUtil.MakeMedia(Path.Combine(_dir, "show.mpg"), "mpg");
            ConvertWithFfmpeg avi = new ConvertWithFfmpeg();
            avi.Profile = "MPEG-4 AVI";
            // Only the AVI is scaled, to 160x120. The MP4 is expected to keep the source's
            // 320-pixel width.
            avi.ChangeScale = true;
            avi.HResolution = "160";
            avi.VResolution = "120";
            ConvertWithFfmpeg mp4 = new ConvertWithFfmpeg();
            mp4.Profile = "H.264 MP4";
            TestUtil.SaveProfile("Convert", avi, mp4);

            string output = TestUtil.RunProfile("Convert", mpg, "/of=\"" + Path.Combine(_dir, "out.mpg") + "\"");

            // Each conversion names its file after OutputFile with its own extension, hence
            // out.avi and out.mp4.
            string probe = Probe(Path.Combine(_dir, "out.avi"), "stream=codec_name,width,height");
            Assert.Contains("codec_name=mpeg4", probe);
            Assert.Contains("width=160", probe);
            probe = Probe(Path.Combine(_dir, "out.mp4"), "stream=codec_name,width");
            Assert.Contains("codec_name=h264", probe);
            Assert.Contains("width=320", probe);
            Assert.DoesNotContain("Action did not complete successfully", output);
        }

        [Fact]
        public void MencoderEncodesWithOneProfileAndWithTwoPassesSkippingTheEdlOfADvrms()
        {
            string mpg = Path.Combine(_dir, "show.mpg");
            string dvrms = Path.Combine(_dir, "show.dvr-ms");
            Ffmpeg("-f lavfi -i testsrc=d=10:s=320x240:r=25 -f lavfi -i sine=d=10 -c:v mpeg2video -c:a mp2 -f vob \"" + mpg + "\"");
            Ffmpeg("-f lavfi -i testsrc=d=10:s=320x240:r=25 -f lavfi -i sine=d=10 -c:v mpeg2video -c:a mp2 -f asf \"" + dvrms + "\"");
            // An EDL line of start, end and action 0 skips 2.0 s to 6.0 s, so a cut encode of the
            // 10 s source lasts about 6 s.
            File.WriteAllText(Path.Combine(_dir, "show.edl"), "2.0 6.0 0\n");
            Mencoder one = new Mencoder();
            one.FirstProfile = "Xvid AVI";
            // With commercial skipping off, the EDL is ignored: the output stays about 10 s long
            // and no -edl argument is logged.
            one.SkipCommercials = false;
            one.EdlLocation = _dir;
            one.Resolution = "160";
            Mencoder two = new Mencoder();
            two.FirstProfile = "Xvid AVI, 2 passes: 1st pass";
            two.SecondProfile = "Xvid AVI, 2 passes: 2nd pass";
            two.EdlLocation = _dir;
            string srt = Path.Combine(_dir, "show.srt");
            File.WriteAllText(srt, "1\n00:00:01,000 --> 00:00:05,000\nHello\n");
            TestUtil.SaveProfile("One", one);
            // The first step derives an .srt name from the .dvr-ms input into the SRTPath context,
            // which the two mencoder passes must pass on as -sub.
            TestUtil.SaveProfile("Two", TestUtil.SetContext("InputFile", @"\.dvr-ms$", ".srt", "SRTPath"), two);

            string output = TestUtil.RunProfile("One", mpg, "/of=\"" + Path.Combine(_dir, "one.mpg") + "\"");
            string probe = Probe(Path.Combine(_dir, "one.avi"), "stream=codec_name,width");
            Assert.Contains("codec_name=mpeg4", probe);
            Assert.Contains("width=160", probe);
            Assert.InRange(Duration(Path.Combine(_dir, "one.avi")), 9.5, 10.5);
            Assert.DoesNotContain("-edl", output);

            // Appended to the first run's log, but the -sub and -edl checks can only be met by
            // this second run.
            output += TestUtil.RunProfile("Two", dvrms, "/of=\"" + Path.Combine(_dir, "two.mpg") + "\"");
            Assert.Contains("-profile \"xvid-pass2\"", output);
            // both passes write the output, so both take the subtitles
            Assert.Equal(2, Regex.Matches(output, "-sub \"" + Regex.Escape(srt) + "\"").Count);
            Assert.Contains("-edl \"" + Path.Combine(_dir, "show.edl") + "\"", output);
            Assert.Contains("width=320", Probe(Path.Combine(_dir, "two.avi"), "stream=width"));
            // 10 s minus the 4 s cut gives about 6 s; the upper bound leaves room for frame and
            // GOP slack.
            Assert.InRange(Duration(Path.Combine(_dir, "two.avi")), 5.5, 6.8);
            Assert.DoesNotContain("Action did not complete successfully", output);
        }

        [Fact]
        public void FindCommercialsRunsComskipWithinTheMaxScanTimeAndDumpsWhatItFound()
        {
            // The sidecar gives a five-minute span, which the profile is expected to turn into the
            // logged MaxScanTime of 10 minutes.
            string mpg = ComskipRecording("WM/WMRVEncodeTime=2009-01-01T20:00:00\nWM/WMRVEndTime=2009-01-01T20:05:00\n");
            TestUtil.SaveProfile("Find", new CalculateMaxScanTime(), Find(), new DumpCommercialsXml());

            string output = TestUtil.RunProfile("Find", mpg);

            // These log texts must match the program's messages character for character.
            Assert.Contains("MaxScanTime = 10 minutes", output);
            Assert.Contains("Running comskip", output);
            Assert.DoesNotContain("Abort Comskip Scan", output);
            Assert.Contains("Finished Commercial Detectection", output);
            // With no setting changed, DumpCommercialsXml writes the list into ComXml under the
            // tagged name.
            AssertDumpedBreak(Path.Combine(ComXml, _tag + "-show.xml"));
            Assert.DoesNotContain("Action did not complete successfully", output);
        }

        [Fact]
        public void FindCommercialsReusesAnExistingXmlOrEdlInsteadOfScanning()
        {
            // Recording a has a ready .xml list beside it; recording b has only an .edl.
            string mpg = TestUtil.MakeMedia(Path.Combine(_dir, _tag + "-a.mpg"), "mpg");
            File.WriteAllText(Path.ChangeExtension(mpg, ".xml"), "<root><commercial start=\"1.5\" end=\"2.5\" /></root>");
            string edlOnly = TestUtil.MakeMedia(Path.Combine(_dir, _tag + "-b.mpg"), "mpg");
            File.WriteAllText(Path.ChangeExtension(edlOnly, ".edl"), "0.50\t1.25\t0\n");
            TestUtil.SaveProfile("Reuse", Find(), Run(new RunExternal(), "/bin/echo", "list=%CommercialFile%"));

            // Both runs' logs are joined, so one DoesNotContain covers both.
            string output = TestUtil.RunProfile("Reuse", mpg) + TestUtil.RunProfile("Reuse", edlOnly);

            Assert.DoesNotContain("Running comskip", output);
            Assert.Contains("list=" + Path.ChangeExtension(mpg, ".xml"), output);
            Assert.Contains("Edl file exists.", output);
            XmlDocument doc = new XmlDocument();
            // The .edl of b must have been turned into a ComXml list, with "0.50" written as
            // "0.5".
            doc.Load(Path.Combine(ComXml, _tag + "-b.xml"));
            Assert.Equal("0.5", doc.SelectSingleNode("/root/commercial/@start").Value);
            Assert.DoesNotContain("Action did not complete successfully", output);
        }

        [Fact]
        public void TheComskipListIsReadWhereComskipWroteItBesideTheRecording()
        {
            // StoreXmlWithFiles: comskip writes <name>.xml beside the recording
            string mpg = ComskipRecording();
            Settings s = new Settings();
            s.StoreXmlWithFiles = true;
            // Saved settings are read by the next profile run; StoreXmlWithFiles makes the list go
            // beside the recording.
            TestUtil.SaveSettings(s);
            TestUtil.SaveProfile("Beside", Find(), new DumpCommercialsXml());

            string output = TestUtil.RunProfile("Beside", mpg);

            Assert.DoesNotContain("Action did not complete successfully", output);
            AssertDumpedBreak(Path.ChangeExtension(mpg, ".xml"));

            // UseSage: the <name>.edl beside the recording
            File.Delete(Path.ChangeExtension(mpg, ".xml"));
            File.Delete(Path.ChangeExtension(mpg, ".edl"));
            s.StoreXmlWithFiles = false;
            s.UseSage = true;
            TestUtil.SaveSettings(s);

            output = TestUtil.RunProfile("Beside", mpg);

            // With UseSage, comskip must leave an .edl beside the recording, while
            // DumpCommercialsXml still writes into ComXml.
            Assert.Contains("Running comskip", output);
            Assert.True(File.Exists(Path.ChangeExtension(mpg, ".edl")));
            Assert.DoesNotContain("Action did not complete successfully", output);
            AssertDumpedBreak(Path.Combine(ComXml, _tag + "-show.xml"));
        }

        [Fact]
        public void FindCommercialsWithComskipScansTheTempMpeg()
        {
            string mpg = ComskipRecording();
            ChangeContextValue temp = new ChangeContextValue();
            temp.SourceContext = "InputFile";
            // "^" matches the empty start of the string, and the replacement is empty, so TempMpeg
            // is an exact copy of InputFile.
            temp.FindRegex = "^";
            temp.ReplaceRegex = "";
            temp.CreateNewContext = true;
            temp.NewContextName = "TempMpeg";
            TestUtil.SaveProfile("WithComskip", temp, new FindCommercialsWithComskip(), new DumpCommercialsXml());

            string output = TestUtil.RunProfile("WithComskip", mpg);

            Assert.Contains("Running comskip", output);
            Assert.DoesNotContain("Action did not complete successfully", output);
            AssertDumpedBreak(Path.Combine(ComXml, _tag + "-show.xml"));
        }

        [Fact]
        public void ComskipAdvancedRunsWithTheIniNamedByTheMetadata()
        {
            // The metadata sets channel 7, so the ArgPattern below resolves to channel7.ini.
            string mpg = ComskipRecording("WM/MediaOriginalChannel=7\n");
            string ini = Path.Combine(_dir, "channel7.ini");
            File.WriteAllText(ini, "output_dvrmstb=1\n");
            // The type is reached by its full name in the assembly that holds FindCommercials, and
            // its properties are set by reflection, so the test never names ComskipAdvanced at
            // compile time.
            BaseAction advanced = (BaseAction)Activator.CreateInstance(typeof(FindCommercials).Assembly.GetType("Wellenor.Plugins.ComskipAdvanced"));
            advanced.GetType().GetProperty("ContextFile").SetValue(advanced, "InputFile");
            advanced.GetType().GetProperty("ArgPattern").SetValue(advanced, "--ini=" + Path.Combine(_dir, "channel%WM/MediaOriginalChannel%.ini"));
            TestUtil.SaveProfile("Advanced", advanced, new DumpCommercialsXml());

            string output = TestUtil.RunProfile("Advanced", mpg);

            Assert.Contains("Using " + ini, output);
            Assert.DoesNotContain("Action did not complete successfully", output);
            AssertDumpedBreak(Path.Combine(ComXml, _tag + "-show.xml"));

            // a recording without the channel tag is still scanned
            File.Delete(Path.Combine(ComXml, _tag + "-show.xml"));
            // The new sidecar has no channel tag, so %WM/MediaOriginalChannel% cannot be filled.
            File.WriteAllText(Path.ChangeExtension(mpg, ".my"), "Title=News\n");
            output = TestUtil.RunProfile("Advanced", mpg);
            Assert.Contains("Running comskip", output);
            Assert.DoesNotContain("Comskip scan failed", output);
        }

        [Fact]
        public void AMissingProgramOrAnUnknownProfileFailsOnlyThatAction()
        {
            string mpg = TestUtil.MakeMedia(Path.Combine(_dir, "show.mpg"), "mpg");
            ConvertWithFfmpeg convert = new ConvertWithFfmpeg();
            convert.Profile = "No Such Profile";
            // Every faulty step has ContinueOnFail, so each failure is logged and the profile
            // carries on to the final echo.
            convert.ContinueOnFail = true;
            Mencoder mencoder = new Mencoder();
            mencoder.FirstProfile = "No Such Profile";
            mencoder.ContinueOnFail = true;
            RunExternalPlus notANumber = Plus("text", CompareCondition.LessThan, "5");
            notANumber.ContinueOnFail = true;
            TestUtil.SaveProfile("Mistakes",
                Run(new RunExternal(), "NoSuchProgram.exe", "", true),
                convert,
                mencoder,
                notANumber,
                Run(new RunExternal(), "/bin/echo", "still running"));

            string output = TestUtil.RunProfile("Mistakes", mpg, "/of=\"" + Path.Combine(_dir, "out.mpg") + "\"");

            Assert.Contains("Run " + Path.Combine(TestUtil.InstallDir, "Applications", "NoSuchProgram.exe"), output);
            Assert.Contains("Cannot find the specified file", output);
            // Both ConvertWithFfmpeg and Mencoder must report the unknown profile, so the message
            // appears twice.
            Assert.Equal(2, Regex.Matches(output, "Could not locate profile: No Such Profile").Count);
            // LessThan compares the values as numbers, so "text" raises a .NET format error that
            // the step logs.
            Assert.Contains("Input string was not in a correct format", output);
            Assert.Contains("still running", output);
            Assert.DoesNotContain("Unhandled Exception", output);
            // No failing step may end the profile here, because every one of them continues on
            // failure.
            Assert.DoesNotContain("Action did not complete successfully", output);
            // None of the failed converters may leave an output file behind.
            Assert.Empty(Directory.GetFiles(_dir, "out.*"));
        }
    }
}
