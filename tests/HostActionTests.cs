/*
 * Runs profiles whose actions call DirectShow, the Stream Buffer Engine, Windows Media or a
 * commercial analyzer, and checks how far each action gets before the missing component stops it.
 * Recordings are ASF files from TestUtil.MakeMedia, with metadata written through
 * AsfMetadataEditor. Each test gets a fresh folder, with TestUtil state reset before and after.
 * Most profiles end with DoNothing, so its presence or absence in the log shows whether a failed
 * step ended the profile. Step cuts one action's text out of the combined log between two step
 * descriptions, so an assertion applies to that action alone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DirectShowLib;
using DirectShowLib.SBE;
using Wellenor.Common;
using Wellenor.Plugins;
using Xunit;

namespace Wellenor.Tests
{
    /// <summary>
    /// The actions that drive DirectShow, the Stream Buffer Engine, Windows Media Format, DVR2WMV or
    /// ShowAnalyzer, run from profiles through DVRMStoMPEG.exe on this machine, which has none of
    /// them: each does its own work, fails at the component and the profile goes on by its rule.
    /// </summary>
    public class HostActionTests : IDisposable
    {
        // What Mono says when a COM object of the stand-in runtime is cast to a missing interface.
        private const string NoInterface = "Specified cast is not valid.";
        /// <summary>
        /// Logged when a failing action ends the profile; the tests pair it with the absence of "Do
        /// Nothing".
        /// </summary>
        private const string Stopped = "Action did not complete successfully";

        private string _dir = TestUtil.NewFolder();

        public HostActionTests()
        {
            TestUtil.Reset();
        }

        public void Dispose()
        {
            TestUtil.Reset();
            Directory.Delete(_dir, true);
        }

        private string Recording(string name)
        {
            return TestUtil.MakeMedia(Path.Combine(_dir, name), "asf");
        }

        private static void SetAttributes(string file, params MetadataItem[] items)
        {
            // Keyed by attribute name, so a repeated name keeps only the last item.
            Hashtable attributes = new Hashtable();
            foreach (MetadataItem item in items)
                attributes[item.Name] = item;
            // The editor is disposed right after SetAttributes, before the recording is read
            // again.
            using (AsfMetadataEditor editor = new AsfMetadataEditor(file, false))
                editor.SetAttributes(attributes);
        }

        private string Output(string name)
        {
            // The /of= switch sets the OutputFile context value of a run.
            return "/of=\"" + Path.Combine(_dir, name) + "\"";
        }

        // The text that a step printed: from its description to the next step's.
        private static string Step(string output, string description, string nextDescription = null)
        {
            int start = output.IndexOf(description);
            Assert.True(start >= 0, description + " did not run");
            // The search for the next description starts after this one, so a description that is
            // also a prefix of the next is not matched at its own position. Example: "Create
            // Analyzer: SA\n" with the newline does not match inside "Create Analyzer: SAV1".
            int end = nextDescription == null ? -1 : output.IndexOf(nextDescription, start + description.Length);
            // With no next description, or when it is not found, the slice runs to the end of the
            // log.
            return end < 0 ? output.Substring(start) : output.Substring(start, end - start);
        }

        [Fact]
        public void ConvertersStopAtTheMissingComponentAndEndTheProfile()
        {
            string recording = Recording("show.dvr-ms");
            SetAttributes(recording, new MetadataItem("WM/WMRVATSCContent", true, MetadataItemType.Bool));
            string prx = Path.Combine(_dir, "profile.prx");
            // A minimal .prx with just a version and a name, used as the WMV profile of several
            // converters.
            File.WriteAllText(prx, "<profile version=\"589824\" name=\"test\"></profile>");
            // DVRMS2WMA's default profile, which it wants in the install folder when it is made.
            string installedPrx = Path.Combine(TestUtil.InstallDir, "prx", "cbr256.prx");
            Directory.CreateDirectory(Path.GetDirectoryName(installedPrx));
            // Overwrites any copy left by an earlier run; the finally block removes it again.
            File.Copy(prx, installedPrx, true);
            try
            {
                DVRMS2MPEGStreams joined = new DVRMS2MPEGStreams();
                joined.JoinMpgStreams = true;
                ConvertToWMV toWmv = new ConvertToWMV();
                toWmv.ContextFile = "InputFile";
                toWmv.PrxName = prx;
                ConvertWithDvr2Wmv dvr2wmv = new ConvertWithDvr2Wmv();
                dvr2wmv.ContextFile = "InputFile";
                dvr2wmv.PrxName = prx;
                ConvertToWmvIC intelligent = new ConvertToWmvIC();
                intelligent.PrxName = prx;
                // Profile name, its action, and what the action logs when it fails.
                List<Tuple<string, BaseAction, string>> runs = new List<Tuple<string, BaseAction, string>>
                {
                    // ATSC content, joined, goes to M71Converter; separate streams to MpegConverter.
                    Tuple.Create("M71", (BaseAction)joined, "Error in Do Work - " + NoInterface),
                    Tuple.Create("Mpeg", (BaseAction)new DVRMS2MPEGStreams(), "Error in Do Work - " + NoInterface),
                    Tuple.Create("Wma", (BaseAction)new DVRMS2WMA(), "out.wma\nError in Do Work\n"),
                    Tuple.Create("Wmv", (BaseAction)toWmv, "out.wmv\n" + NoInterface),
                    Tuple.Create("Dvr2Wmv", (BaseAction)dvr2wmv, "out.wmv\n" + NoInterface),
                    Tuple.Create("WmvIC", (BaseAction)intelligent, "out.wmv\nError: System.InvalidCastException"),
                    Tuple.Create("Mpeg2Wmv", (BaseAction)new MPEG2WMV(), "Not Implemented"),
                    Tuple.Create("Index", (BaseAction)new WMVIndex(), "WMVCore.dll"),
                };
                // Every action is followed by DoNothing, so the log shows whether its failure
                // ended the profile.
                foreach (Tuple<string, BaseAction, string> run in runs)
                    TestUtil.SaveProfile(run.Item1, run.Item2, new DoNothing());

                string[] outputs = new string[runs.Count];
                // At most four runs at once; each result is stored by its index, so outputs[i]
                // matches runs[i].
                Parallel.For(0, runs.Count, new ParallelOptions { MaxDegreeOfParallelism = 4 }, i =>
                {
                    // Carriage returns are removed so expected texts joined with "\n" also match
                    // Windows line ends.
                    outputs[i] = TestUtil.RunProfile(runs[i].Item1, recording, Output("out.mpg")).Replace("\r", "");
                });

                for (int i = 0; i < runs.Count; i++)
                {
                    Assert.True(outputs[i].Contains(runs[i].Item3), runs[i].Item1 + ":\n" + outputs[i]);
                    Assert.True(outputs[i].Contains(Stopped), runs[i].Item1 + ":\n" + outputs[i]);
                    Assert.DoesNotContain("Do Nothing", outputs[i]);
                    // "Total Duration" shows the runner still finished and summed up after the
                    // stopped profile.
                    Assert.Contains("Total Duration", outputs[i]);
                }
            }
            finally
            {
                File.Delete(installedPrx);
            }
        }

        [Fact]
        public void ConvertDVRMStoMPEGTakesTheCutRecordingWhenThereIsOne()
        {
            string recording = Recording("show.dvr-ms");
            ConvertDVRMStoMPEG original = new ConvertDVRMStoMPEG();
            original.FinalRender = true;
            // ContinueOnFail lets the profile go on to the cut-name step and the second conversion
            // after the first one fails.
            original.ContinueOnFail = true;
            ChangeContextValue cut = new ChangeContextValue();
            cut.SourceContext = "InputFile";
            // Rewrites the input name to show_cut.dvr-ms in CutDvrmsFile, which the second
            // conversion is expected to take as its input.
            cut.FindRegex = @"show\.dvr-ms$";
            cut.ReplaceRegex = "show_cut.dvr-ms";
            cut.CreateNewContext = true;
            cut.NewContextName = "CutDvrmsFile";
            ConvertDVRMStoMPEG ofCut = new ConvertDVRMStoMPEG();
            ofCut.FinalRender = true;
            TestUtil.SaveProfile("Mpeg", original, cut, ofCut, new DoNothing());

            string output = TestUtil.RunProfile("Mpeg", recording, Output("out.mpg") +
                " /mfg=6770E328-9B73-40C5-91E6-E2F321AEDE57 /fofg=3E8868CB-5FE8-402C-AA90-CB1AC6AE3240");

            // The recording itself goes as far as the filter graph; then the profile goes on.
            string first = Step(output, "Convert DVR-MS file to output MPEG", "Get the value of Context");
            Assert.Contains("Trying to create COM object 'filter graph'", first);
            Assert.Contains(NoInterface, first);
            // The cut recording, which is not there, is the next one's input.
            string second = output.Substring(output.LastIndexOf("Convert DVR-MS file to output MPEG"));
            Assert.Contains("The file " + Path.Combine(_dir, "show_cut.dvr-ms") + " for property InputFile does not exist", second);
            Assert.Contains(Stopped, second);
            Assert.DoesNotContain("Do Nothing", output);

            // A graph file of the user's (/gf=) is rendered instead of the default graph.
            string graph = Path.Combine(_dir, "dvrms.xgr");
            // An empty graph document, passed with /gf=, which the run must fail to render.
            File.WriteAllText(graph, "<GRAPH version=\"1.0\"></GRAPH>");
            ConvertDVRMStoMPEG withGraph = new ConvertDVRMStoMPEG();
            withGraph.FinalRender = true;
            TestUtil.SaveProfile("Graph", withGraph, new DoNothing());
            output = TestUtil.RunProfile("Graph", recording, Output("out.mpg") + " /gf=\"" + graph + "\"");
            Assert.Contains("Trying to create COM object 'filter graph'", output);
            Assert.Contains("Failed to render the xml graph", output);
            Assert.Contains(Stopped, output);
        }

        [Fact]
        public void FixDvrmsDurationRemuxesOnlyARecordingOutsideTheVariance()
        {
            // Both spans are added to this value: 10000000 units for one second and 40000000 for
            // four.
            const long encodeTime = 633000000000000000L;
            // The recordings report about 2 seconds: a span of 1 second is within the variance,
            // one of 4 seconds is not (the reported duration falls 49% short of it).
            string within = Recording("within.dvr-ms");
            SetAttributes(within, new MetadataItem("WM/WMRVEncodeTime", encodeTime, MetadataItemType.QWord),
                new MetadataItem("WM/WMRVEndTime", encodeTime + 10000000L, MetadataItemType.QWord));
            string outside = Recording("outside.dvr-ms");
            SetAttributes(outside, new MetadataItem("WM/WMRVEncodeTime", encodeTime, MetadataItemType.QWord),
                new MetadataItem("WM/WMRVEndTime", encodeTime + 40000000L, MetadataItemType.QWord));
            FixDvrmsDuration passIfOk = new FixDvrmsDuration();
            passIfOk.FailIfOk = false;
            // The first step, with FailIfOk off, passes a recording within the variance. The
            // second, with the default setting, fails on it, so the message appears twice and the
            // profile stops after the second one.
            TestUtil.SaveProfile("Within", passIfOk, new FixDvrmsDuration(), new DoNothing());
            TestUtil.SaveProfile("Outside", new FixDvrmsDuration(), new DoNothing());

            string output = TestUtil.RunProfile("Within", within, Output("fixed.dvr-ms"));
            Assert.Equal(2, Regex.Matches(output, "Duration is within allowed variance").Count);
            Assert.Contains(Stopped, output.Substring(output.LastIndexOf("Duration is within allowed variance")));
            Assert.DoesNotContain("Do Nothing", output);

            output = TestUtil.RunProfile("Outside", outside, Output("fixed.dvr-ms"));
            // The span from the metadata, 40000000, is logged as the correct duration.
            Assert.Contains("Correct Duration = 40000000 Variance = 48", output);
            Assert.Contains("Duration is not within allowed variance", output);
            Assert.Contains("Error in CorrectDvrmsDuration: " + NoInterface, output);
            Assert.Contains(Stopped, output);
            // The remux fails at the COM cast, so streaming never finishes.
            Assert.DoesNotContain("Finished streaming", output);
        }

        [Fact]
        public void DvrmsCutOutCommercialsBuildsItsSpansFromTheCommercialsAndTheDuration()
        {
            Settings settings = new Settings();
            // The temp folder is this test's own, so it is removed with the test's files.
            settings.TempDirectory = _dir;
            TestUtil.SaveSettings(settings);
            // A name of its own, as FindCommercials first looks for the list in the shared ComXml.
            string name = "cut" + Guid.NewGuid().ToString("N");
            string recording = TestUtil.MakeMedia(Path.Combine(_dir, name + ".dvr-ms"), "asf", "", 20);
            // Two commercials, at 5 to 8 s and 12 to 15 s, in the list beside the recording.
            File.WriteAllText(Path.Combine(_dir, name + ".xml"),
                "<root><commercial start=\"5\" end=\"8\" /><commercial start=\"12\" end=\"15\" /></root>");
            DvrmsCutOutCommercials commercials = new DvrmsCutOutCommercials();
            commercials.OutputCommercials = true;
            // OutputCommercials makes the spans the commercials themselves; SkipLastSpan drops the
            // 12 to 15 span.
            commercials.SkipLastSpan = true;
            commercials.ContinueOnFail = true;
            // CutDVRMSFile then builds the complement, 0 to 5, 8 to 12 and 15 to the end, taking
            // the end from the duration it reads.
            TestUtil.SaveProfile("Cut", new FindCommercials(), commercials, new CutDVRMSFile(), new DoNothing());
            // The cut of an earlier run, which a failed splice leaves as it is.
            string earlier = Path.Combine(_dir, "show.dvr-ms");
            // This content must survive, because the failed splice may not overwrite the file.
            File.WriteAllText(earlier, "earlier");

            string output = TestUtil.RunProfile("Cut", recording, Output("show.dvr-ms"));

            // The commercials but the last one.
            string first = Step(output, "Output commercials from DVR-MS file", "Cut commercials out of DVR-MS file");
            Assert.Contains("Span created - 5, 8", first);
            Assert.Contains("Skip Span - 12, 15", first);
            Assert.DoesNotContain("Span created - 12", first);
            Assert.Contains("Begin splice", first);
            Assert.Contains(NoInterface, first);
            // The show between the commercials, up to the end of the recording.
            string second = Step(output, "Cut commercials out of DVR-MS file");
            Assert.Matches(@"Duration = 20\.\d+", second);
            Assert.Contains("Span created - 0, 5", second);
            Assert.Contains("Span created - 8, 12", second);
            Assert.Matches(@"Span created - 15, 20\.\d+", second);
            Assert.Contains("Begin splice", second);
            Assert.Contains(NoInterface, second);
            Assert.Contains(Stopped, second);
            Assert.DoesNotContain("Do Nothing", output);
            Assert.Equal("earlier", File.ReadAllText(earlier));
        }

        [Fact]
        public void JoinFilesReadsItsJobAndStopsAtTheRecordingComposer()
        {
            string first = Recording("first.dvr-ms");
            string second = Recording("second.dvr-ms");
            // The job is no .xml file: the console would take ".xml" off the input's name.
            string job = Path.Combine(_dir, "shows.join");
            // The format arguments are reversed, so the second recording is listed first and both
            // have order 0.
            File.WriteAllText(job, string.Format("<join><file path=\"{1}\" order=\"0\" /><file path=\"{0}\" order=\"0\" /></join>", first, second));
            TestUtil.SaveProfile("Join", new JoinFiles(), new DoNothing());

            string output = TestUtil.RunProfile("Join", job, Output("joined.dvr-ms"));

            // Both recordings' durations are read, and the splice begins.
            Assert.Equal(3, Regex.Matches(output, "Getting MetaData").Count);
            // Only the prefix is checked, so any extension after "joined" passes.
            Assert.Contains("OutputFile=" + Path.Combine(_dir, "joined"), output);
            string splice = output.Substring(output.IndexOf("Begin splice"));
            Assert.Contains(NoInterface, splice);
            Assert.Contains(Stopped, splice);
            Assert.DoesNotContain("Files joined", output);
            // The failed splice must not create the joined file.
            Assert.False(File.Exists(Path.Combine(_dir, "joined.dvr-ms")));

            // Order values that count from one, listed last first; a join of an earlier run stays.
            File.WriteAllText(job, string.Format("<join><file path=\"{1}\" order=\"2\" /><file path=\"{0}\" order=\"1\" /></join>", first, second));
            // A join from an earlier run, which the failed splice must leave untouched.
            File.WriteAllText(Path.Combine(_dir, "joined.dvr-ms"), "earlier");
            output = TestUtil.RunProfile("Join", job, Output("joined.dvr-ms"));
            Assert.Contains(NoInterface, Step(output, "Begin splice"));
            Assert.Contains("Join failed", output);
            Assert.Equal("earlier", File.ReadAllText(Path.Combine(_dir, "joined.dvr-ms")));
        }

        [Fact]
        public void GetVideoInfoReusesACachedVideoHeader()
        {
            Settings settings = new Settings();
            // The cached header is written beside the recording, which this setting makes the
            // place to look.
            settings.StoreXmlWithFiles = true;
            TestUtil.SaveSettings(settings);
            string recording = Recording("show.dvr-ms");
            TestUtil.SaveProfile("Info", new GetVideoInfo(), new DoNothing());

            string output = TestUtil.RunProfile("Info", recording);
            // Without a cache, the first run must try to build a filter graph and fail at the
            // cast.
            Assert.Contains("Trying to create COM object 'filter graph'", output);
            Assert.Contains(NoInterface, output);
            Assert.Contains(Stopped, output);

            DtbVideoHeaderInfo cached = new DtbVideoHeaderInfo();
            cached.vih = new VideoInfoHeader2();
            cached.vih.SrcRect.right = 720;
            cached.vih.SrcRect.bottom = 480;
            cached.vih.PictAspectRatioX = 16;
            cached.vih.PictAspectRatioY = 9;
            cached.isAtsc = true;
            // A 720x480, 16:9, ATSC header is serialized where the second run should find it.
            BaseSettings.SerializeXml(Path.Combine(_dir, "show.vih"), cached);

            output = TestUtil.RunProfile("Info", recording);
            Assert.Contains("720x480 : 16x9 ATSC=True", output);
            // The cached header is read without creating any COM object, so the profile reaches
            // DoNothing.
            Assert.DoesNotContain("Trying to create COM object", output);
            Assert.Contains("Do Nothing", output);
        }

        [Fact]
        public void FindCommercialsFallsBackFromShowAnalyzerToComskip()
        {
            // A unique name keeps this list apart from others in the shared ComXml folder; the
            // finally block deletes it.
            string name = "sa" + Guid.NewGuid().ToString("N");
            string recording = Recording(name + ".dvr-ms");
            FindCommercials suite = new FindCommercials();
            suite.UseDefaultSettings = false;
            suite.CommercialAnalyzer = AnalyzerPreference.SAV1;
            suite.ContinueOnFail = true;
            FindCommercials library = new FindCommercials();
            library.UseDefaultSettings = false;
            library.CommercialAnalyzer = AnalyzerPreference.SA;
            // Both analyzers continue on failure, so each falls back to comskip and the profile
            // reaches DoNothing.
            library.ContinueOnFail = true;
            TestUtil.SaveProfile("Analyzer", suite, library, new DoNothing());
            try
            {
                string output = TestUtil.RunProfile("Analyzer", recording).Replace("\r", "");

                // The ShowAnalyzer engine (COM) is not there, nor the registry key of its library.
                string first = Step(output, "Create Analyzer: SAV1", "Create Analyzer: SA\n");
                Assert.Contains("ShowAnalyzerSuite is not installed properly try ShowAnalyzer", first);
                Assert.Contains("Use Comskip", first);
                string second = Step(output, "Create Analyzer: SA\n");
                Assert.DoesNotContain("ShowAnalyzerSuite", second);
                Assert.Contains("Use Comskip", second);
                Assert.Contains("Do Nothing", output);
                Assert.Contains("Total Duration", output);
            }
            finally
            {
                // new Settings() gives the default ComXmlPath, where the fallback scan is expected
                // to leave its list.
                File.Delete(Path.Combine(new Settings().ComXmlPath, name + ".xml"));
            }
        }
    }
}
