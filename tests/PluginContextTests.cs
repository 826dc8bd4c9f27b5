/*
 * Saves profiles of plugin steps and runs them on a generated .mpg, or runs single steps with
 * TestUtil.RunStep on a Context made by TestUtil.NewContext. Each test then checks the Context,
 * the program's output and the files written. Steps of one profile share a Context, so a key set
 * earlier, such as Dest, Suffix or Other, is read by a later step, and Ordinal decides the run
 * order. Metadata comes from .my or sageShowInfo sidecars beside the recording, and LoadXml and
 * Text read XML results back.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Xml;
using DirectShowLib.SBE;
using Wellenor.Common;
using Wellenor.Plugins;
using Xunit;

namespace Wellenor.Tests
{
    /// <summary>
    /// Profiles of plugin steps that share one Context, and the steps that read or write Context
    /// and metadata.
    /// </summary>
    public class PluginContextTests : IDisposable
    {
        private string _dir = TestUtil.NewFolder();
        /// <summary>
        /// The pre-saved commercials list for show lives in the install folder's CommercialsXml
        /// directory, outside the test folder, so Dispose deletes it separately.
        /// </summary>
        private string _savedList = Path.Combine(TestUtil.InstallDir, "CommercialsXml", "show.xml");

        public PluginContextTests()
        {
            TestUtil.Reset();
        }

        public void Dispose()
        {
            TestUtil.Reset();
            File.Delete(_savedList);
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Makes show.mpg in the test folder and, unless myText is null, a show.my sidecar beside
        /// it holding that text.
        /// </summary>
        private string Recording(string myText)
        {
            string mpg = TestUtil.MakeMedia(Path.Combine(_dir, "show.mpg"), "mpg");
            if (myText != null)
                File.WriteAllText(Path.Combine(_dir, "show.my"), myText);
            return mpg;
        }

        private static XmlDocument LoadXml(string path)
        {
            // DTD processing is ignored and no resolver is set, so loading an output file never
            // fetches anything beyond it.
            XmlReaderSettings xrs = new XmlReaderSettings();
            xrs.DtdProcessing = DtdProcessing.Ignore;
            xrs.XmlResolver = null;
            XmlDocument doc = new XmlDocument();
            using (XmlReader r = XmlReader.Create(path, xrs))
                doc.Load(r);
            return doc;
        }

        private static string Text(XmlDocument doc, string xpath)
        {
            XmlNode n = doc.SelectSingleNode(xpath);
            Assert.True(n != null, xpath + " missing");
            // Attribute and text nodes have a Value; an element's Value is null, so its InnerText
            // is used instead.
            return n.Value ?? n.InnerText;
        }

        [Fact]
        public void ConditionChosenProfileRunsItsStepsInOrdinalOrderOnOneContextAndStopsAtTheFirstFailure()
        {
            string mpg = Recording("title=Evening News\n");
            Directory.CreateDirectory(Path.Combine(_dir, "kept"));
            // Step 1 sets Dest to InputFile with show.mpg replaced by kept, which is the kept
            // folder created just above.
            ChangeContextValue dest = TestUtil.SetContext("InputFile", @"show\.mpg$", "kept", "Dest");
            dest.Ordinal = 1;
            DoNothing nothing = new DoNothing();
            nothing.Ordinal = 4;
            RenameFileWithRegex rename = new RenameFileWithRegex();
            rename.FindRegex = @"show\.mpg$";
            rename.ReplaceRegex = "renamed.mpg";
            rename.Ordinal = 5;
            DeleteFile delete = new DeleteFile();
            delete.AreYouSure = true;
            // Steps 3 and 6 test the same absent Nothing key and differ only in their boolean.
            // Only step 6 is expected to end the profile, so step 7's delete never runs.
            delete.Ordinal = 7;
            // added out of order: the profile keeps them by Ordinal
            TestUtil.SaveProfile("NewsSteps", delete,
                TestUtil.FileStep(FileOp.Exists, "Nothing", "", true, 3),
                rename, dest,
                TestUtil.FileStep(FileOp.Exists, "Nothing", "", false, 6),
                TestUtil.FileStep(FileOp.Copy, "InputFile", "%Dest%", false, 2),
                nothing);
            // The condition picks NewsSteps because the title Evening News contains news, so the
            // match ignores case.
            TestUtil.SaveCondition("News", 0, "NewsSteps", false, CompareOperator.And, new Condition("Title", CompareCondition.Contains, "news"));

            // Only /if is given, so the profile is chosen through the saved condition.
            string output = TestUtil.Run("DVRMStoMPEG.exe", "/if=\"" + mpg + "\"");

            Assert.Contains("Run Profile = NewsSteps", output);
            int last = -1;
            foreach (string step in new[] { "set the value of Context[\"Dest\"]", "Copy the file in Context[\"InputFile\"] to %Dest%",
                "Test if the file in Context[\"Nothing\"] Exists", "Do Nothing", "Rename Context[\"InputFile\"] using a Regex",
                "Action did not complete successfully" })
            {
                // Searching from just after the previous match forces each step to appear after
                // the one before it.
                int at = output.IndexOf(step, last + 1);
                Assert.True(at > last, step + " not in order:\n" + output);
                last = at;
            }
            // Exactly one failure, the one from step 6.
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(output, "Action did not complete successfully"));
            Assert.DoesNotContain("Delete the file", output);
            // the copy made with step 1's Dest was renamed through the InputFile step 2 set
            Assert.True(File.Exists(Path.Combine(_dir, "kept", "renamed.mpg")), output);
            // The recording itself stays, since step 5 renamed the copy.
            Assert.True(File.Exists(mpg));
        }

        [Fact]
        public void ChangeContextValueRewritesAValueWithItsRegexAndContextTokens()
        {
            string mpg = Recording(null);
            ChangeContextValue toOutput = new ChangeContextValue();
            toOutput.SourceContext = "InputFile";
            toOutput.TargetContext = "OutputFile";
            toOutput.FindRegex = @"\.MPG$";
            // %Suffix% is filled from the Context key the first step of the profile sets.
            toOutput.ReplaceRegex = "_%Suffix%.xml";
            WriteMetadataXml probe = new WriteMetadataXml();
            probe.OutputFile = "OutputFile";
            // The first step reads the absent NoSuchKey as an empty string, which ^$ matches, so
            // Suffix becomes v2. The uppercase \.MPG$ still matches .mpg, so OutputFile becomes
            // _dir/show_v2.xml, where the probe writes.
            TestUtil.SaveProfile("Change", TestUtil.SetContext("NoSuchKey", "^$", "v2", "Suffix"), toOutput, probe);

            string output = TestUtil.RunProfile("Change", mpg);

            Assert.True(File.Exists(Path.Combine(_dir, "show_v2.xml")), output);
            Assert.DoesNotContain("Action did not complete successfully", output);
        }

        [Fact]
        public void DeleteContextValueRemovesTheKeySoLaterStepsFallBack()
        {
            string mpg = Recording(null);
            DeleteContextValue del = new DeleteContextValue();
            del.DeleteContext = "MetaDataXml";
            // MetaDataXml is first set to show.named.xml and then deleted, so WriteMetadataXml
            // falls back to the input path plus .xml.
            TestUtil.SaveProfile("Forget", TestUtil.SetContext("InputFile", @"\.mpg$", ".named.xml", "MetaDataXml"), del, new WriteMetadataXml());

            string output = TestUtil.RunProfile("Forget", mpg);

            Assert.True(File.Exists(mpg + ".xml"), output);
            Assert.False(File.Exists(Path.Combine(_dir, "show.named.xml")));
        }

        [Fact]
        public void MigrateMetadataToContextBuildsAValueFromMetadataAndItsRegex()
        {
            string mpg = Recording("title=Evening News\nTVOriginalAiringDate=2008-03-14T20:00:00\n");
            MigrateMetadataToContext mm = new MigrateMetadataToContext();
            // TVOriginalAiringDate in the .my supplies WM/MediaOriginalBroadcastDateTime, and its
            // date-time token yields only the date part, 2008-03-14.
            mm.MetadataPattern = Path.Combine(_dir, "%Title% %WM/MediaOriginalBroadcastDateTime%.dvr-ms");
            mm.CreateNewContext = true;
            mm.NewContextName = "Target";
            WriteMetadataXml probe = new WriteMetadataXml();
            probe.OutputFile = "Target";
            TestUtil.SaveProfile("Migrate", mm, probe);

            string output = TestUtil.RunProfile("Migrate", mpg);

            // The pattern ends in .dvr-ms but the file is .wmv: the step's default regex turns a
            // dvr-ms ending into wmv.
            Assert.True(File.Exists(Path.Combine(_dir, "Evening News 2008-03-14.wmv")), output);
        }

        [Fact]
        public void CalculateMaxScanTimeTakesTheRecordingLengthTimesTheMultiplier()
        {
            string mpg = Recording(null);
            // A 1800-second airing is 30 minutes; the expected 60 minutes means the default
            // multiplier doubles it.
            TestUtil.WriteSageXml(mpg, "Film", new DateTime(2008, 3, 14, 20, 0, 0, DateTimeKind.Utc), 1800);
            Settings s = new Settings();
            s.UseSage = true;
            TestUtil.SaveSettings(s);
            TestUtil.SaveProfile("Scan", new CalculateMaxScanTime());

            string output = TestUtil.RunProfile("Scan", mpg);

            Assert.Contains("MaxScanTime = 60 minutes", output);
            Assert.DoesNotContain("Action did not complete successfully", output);
        }

        [Fact]
        public void RefreshMetadataRereadsTheMetadataOfTheFileInItsContextKey()
        {
            string mpg = Recording("title=Old\n");
            File.Copy(mpg, Path.Combine(_dir, "other.mpg"));
            File.WriteAllText(Path.Combine(_dir, "other.my"), "title=New Show\n");
            RefreshMetadata refresh = new RefreshMetadata();
            refresh.SourceContext = "Other";
            // Other points at other.mpg, whose other.my has a new title; WriteMetadataXml still
            // writes beside the input file, but with the refreshed title.
            TestUtil.SaveProfile("Refresh", TestUtil.SetContext("InputFile", @"show\.mpg$", "other.mpg", "Other"), refresh, new WriteMetadataXml());

            string output = TestUtil.RunProfile("Refresh", mpg);

            Assert.True(File.Exists(mpg + ".xml"), output);
            Assert.Equal("New Show", Text(LoadXml(mpg + ".xml"), "/sageShowInfo/showList/show/title"));
        }

        [Fact]
        public void WriteMetadataXmlWritesTheSageShowInfoThatTheProgramReadsBack()
        {
            // Genre splits at the semicolon into category and subCategory, each credit becomes an
            // Actor, and the Duration of 18000000000 ticks becomes 1800 seconds.
            string mpg = Recording("title=Evening News\nTVEpisode=Pilot\nTVGenre=Drama;Crime\nTVOverview=A story\n" +
                "WM/MediaCredits=Ann Lee;Bob Ray\nDuration=18000000000\n");
            TestUtil.SaveProfile("Sage", new WriteMetadataXml());

            string output = TestUtil.RunProfile("Sage", mpg);

            XmlDocument doc = LoadXml(mpg + ".xml");
            Assert.Equal("1.3", Text(doc, "/sageShowInfo/@version"));
            Assert.Equal("Evening News", Text(doc, "//show/title"));
            Assert.Equal("Pilot", Text(doc, "//show/episode"));
            Assert.Equal("1800", Text(doc, "//show/duration"));
            Assert.Equal("Drama", Text(doc, "//show/category"));
            Assert.Equal("Crime", Text(doc, "//show/subCategory"));
            Assert.Equal("A story", Text(doc, "//show/description"));
            Assert.Equal(2, doc.SelectNodes("//show/peopleList/person[@role='Actor']").Count);
            Assert.Equal(mpg, Text(doc, "//airing/mediafile/segmentList/segment/@filePath"));

            // With UseSage on, the tags read back match what was written, Duration again as a long
            // in ticks.
            Settings s = new Settings();
            s.UseSage = true;
            TestUtil.SaveSettings(s);
            Hashtable tags = lows.GetMetaTags(mpg, MediaInfoDetail.FileInfo);
            Assert.Equal("Evening News", ((MetadataItem)tags["Title"]).Value);
            Assert.Equal("Drama", ((MetadataItem)tags["WM/Genre"]).Value);
            Assert.Equal(18000000000L, ((MetadataItem)tags["Duration"]).Value);
        }

        [Fact]
        public void FoundCommercialsAreDumpedAsXmlAndMadeIntoADvrProj()
        {
            string mpg = Recording(null);
            TestUtil.WriteSageXml(mpg, "Film", new DateTime(2008, 3, 14, 20, 0, 0, DateTimeKind.Utc), 3600);
            Directory.CreateDirectory(Path.GetDirectoryName(_savedList));
            // Two commercials, 60 to 90.5 and 300 to 330 seconds, in the saved list that
            // FindCommercialsWithComskip is expected to load for show.
            File.WriteAllText(_savedList, "<root><commercial start=\"60\" end=\"90.5\"/><commercial start=\"300\" end=\"330\"/></root>");
            Settings s = new Settings();
            s.UseSage = true;
            // StoreXmlWithFiles makes DumpCommercialsXml write show.xml next to the recording.
            s.StoreXmlWithFiles = true;
            TestUtil.SaveSettings(s);
            TestUtil.SaveProfile("Cut", new FindCommercialsWithComskip(), new DumpCommercialsXml(), new CreateDVRPROJ());
            string of = Path.Combine(_dir, "cut.mpg");

            string output = TestUtil.RunProfile("Cut", mpg, "/of=\"" + of + "\"");

            Assert.DoesNotContain("Action did not complete successfully", output);
            XmlDocument dump = LoadXml(Path.Combine(_dir, "show.xml"));
            Assert.Equal(2, dump.SelectNodes("/root/commercial").Count);
            Assert.Equal("90.5", Text(dump, "/root/commercial[1]/@end"));
            Assert.Equal("300", Text(dump, "/root/commercial[2]/@start"));
            // The kept spans are the gaps around the commercials up to the 3600-second airing,
            // 0–60, 90.5–300 and 330–3600, in a .dvr-proj named after the output file.
            AssertSpans(Path.Combine(_dir, "cut.dvr-proj"), mpg, 0, 60, 90.5, 300, 330, 3600);
        }

        private static void AssertSpans(string projFile, string recording, params double[] startStop)
        {
            Assert.True(File.Exists(projFile), projFile + " missing");
            // Deserialize yields the VideoSpan collection; startStop holds start and stop pairs,
            // so half its length is the span count and span i checks entries 2i and 2i+1.
            ArrayList spans = new ArrayList((ICollection)BaseSettings.Deserialize(projFile));
            Assert.Equal(startStop.Length / 2, spans.Count);
            for (int i = 0; i < spans.Count; i++)
            {
                VideoSpan span = (VideoSpan)spans[i];
                Assert.Equal(startStop[2 * i], span.StartPosition);
                Assert.Equal(startStop[2 * i + 1], span.StopPosition);
                Assert.Equal(recording, span.File.FullName);
            }
        }

        [Fact]
        public void ContextStepsFollowTheirTokenRegexAndTargetRules()
        {
            Hashtable c = TestUtil.NewContext("/tv/Show.DVR-MS", "/tv/out.mpg", "Title", "News", "Air", "2008-03-14");
            // default regex: dvr-ms ending to wmv, any case; CreateNewContext leaves the target alone
            ChangeContextValue ccv = TestUtil.SetContext("InputFile", @"([^\\]+)dvr-ms\z", "$1wmv", "Wmv");
            Assert.True(TestUtil.RunStep(ccv, c));
            Assert.Equal("/tv/Show.wmv", c["Wmv"]);
            Assert.Equal("/tv/out.mpg", c["OutputFile"]);
            // a missing source is the empty string; a token of a non-string entry stays
            ccv = TestUtil.SetContext("Missing", "^$", "%Debug%-%Title%-%Wmv%", "Made");
            Assert.True(TestUtil.RunStep(ccv, c));
            Assert.Equal("%Debug%-%Title%-/tv/Show.wmv", c["Made"]);

            MigrateMetadataToContext mm = new MigrateMetadataToContext();
            // These tokens read metadata: %Title% becomes News, and the unknown %Nope% is kept as
            // written.
            mm.MetadataPattern = "%Title%-%Nope%";
            mm.CreateNewContext = true;
            mm.NewContextName = "Name";
            Assert.True(TestUtil.RunStep(mm, c));
            Assert.Equal("News-%Nope%", c["Name"]);
            Assert.Equal("/tv/out.mpg", c["OutputFile"]);
            // a Date token needs the "T" of a date-time
            mm.MetadataPattern = "%AirDate%";
            ((Hashtable)c["MetaData"])["AirDate"] = new MetadataItem("AirDate", "2008-03-14", MetadataItemType.String);
            Assert.False(TestUtil.RunStep(mm, c));
            // no metadata: nothing written, yet a success
            c.Remove("MetaData");
            c.Remove("Name");
            mm.MetadataPattern = "%Title%";
            Assert.True(TestUtil.RunStep(mm, c));
            Assert.False(c.ContainsKey("Name"));
        }

        [Fact]
        public void CalculateMaxScanTimeTakesStringOrTickDatesAndFailsOnOthers()
        {
            CalculateMaxScanTime calc = new CalculateMaxScanTime();
            calc.MetaDataPropertyStart = "From";
            calc.MetaDataPropertyEnd = "To";
            calc.Multiplier = "1.5";
            Hashtable c = TestUtil.NewContext("in.mpg", "out.mpg", "From", "2008-03-14T20:00:00", "To", "2008-03-14T20:45:00");
            Assert.True(TestUtil.RunStep(calc, c));
            // 20:00 to 20:45 is 45 minutes × 1.5 = 67.5.
            Assert.Equal(67.5, (double)c["MaxScanTime"], 6);

            Hashtable meta = (Hashtable)c["MetaData"];
            DateTime start = new DateTime(2008, 3, 14, 20, 0, 0);
            meta["From"] = new MetadataItem("From", start.Ticks, MetadataItemType.QWord);
            meta["To"] = new MetadataItem("To", start.AddMinutes(20).Ticks, MetadataItemType.QWord);
            Assert.True(TestUtil.RunStep(calc, c));
            // Tick values work too: 20 minutes × 1.5 = 30.
            Assert.Equal(30.0, (double)c["MaxScanTime"], 6);

            string log;
            // A DWord is neither a string nor ticks, so the step fails with Unsupported type; with
            // no end value at all it fails as well.
            meta["To"] = new MetadataItem("To", 5, MetadataItemType.DWord);
            Assert.False(TestUtil.RunStep(calc, c, out log));
            Assert.Contains("Unsupported type", log);
            meta.Remove("To");
            Assert.False(TestUtil.RunStep(calc, c));
        }

        [Fact]
        public void RefreshMetadataFailsWithoutAFileInItsContextKey()
        {
            RefreshMetadata refresh = new RefreshMetadata();
            refresh.SourceContext = "Other";
            Hashtable c = TestUtil.NewContext("in.mpg", "out.mpg", "Title", "Kept");
            string log;
            Assert.False(TestUtil.RunStep(refresh, c, out log));
            Assert.Contains("Context not found", log);
            // A key holding null also fails, and the earlier metadata is left in place.
            c["Other"] = null;
            Assert.False(TestUtil.RunStep(refresh, c));
            Assert.Equal("Kept", ((MetadataItem)((Hashtable)c["MetaData"])["Title"]).Value);
        }

        [Fact]
        public void WriteMetadataXmlFollowsItsPathGenreCreditAndTimeRules()
        {
            string input = Path.Combine(_dir, "rec.wmv");
            // no metadata: the empty show is still written, the step fails, the path is kept
            Hashtable c = TestUtil.NewContext(input, "out.mpg");
            c["MetaData"] = null;
            Assert.False(TestUtil.RunStep(new WriteMetadataXml(), c));
            // Even on failure, MetaDataXml gets the default input path plus .xml, and the show
            // element is empty.
            Assert.Equal(input + ".xml", c["MetaDataXml"]);
            Assert.Equal(0, LoadXml(input + ".xml").SelectSingleNode("//show").ChildNodes.Count);

            string chosen = Path.Combine(_dir, "chosen.xml");
            // The leading semicolon leaves an empty first genre: Drama is still expected as
            // category and subCategory stays empty. The double semicolon in credits yields no
            // empty person, and the comma stays inside a name.
            c = TestUtil.NewContext(input, "out.mpg", "WM/Genre", ";Drama", "WM/MediaCredits", "Lee, Ann;;Ray, Bob");
            c["MetaDataXml"] = chosen;
            Hashtable meta = (Hashtable)c["MetaData"];
            // The encode time carries no time zone; it is expected unchanged, with two fractional
            // digits and a Z.
            meta["WM/WMRVEncodeTime"] = new MetadataItem("WM/WMRVEncodeTime", new DateTime(2008, 3, 14, 20, 0, 0).Ticks, MetadataItemType.QWord);
            // a .dvr-ms gives Duration as a ulong
            meta["Duration"] = new MetadataItem("Duration", 18000000000UL, MetadataItemType.QWord);
            Assert.True(TestUtil.RunStep(new WriteMetadataXml(), c));
            XmlDocument doc = LoadXml(chosen);
            Assert.Equal("Drama", Text(doc, "//show/category"));
            Assert.Equal("", doc.SelectSingleNode("//show/subCategory").InnerText);
            Assert.Equal("Lee, Ann", Text(doc, "//peopleList/person[1]"));
            Assert.Equal(2, doc.SelectNodes("//peopleList/person").Count);
            Assert.Equal("2008-03-14T20:00:00.00Z", Text(doc, "//airing/@startTime"));
            Assert.Equal("1800", Text(doc, "//segment/@duration"));
        }

        [Fact]
        public void CommercialStepsNeedTheListAndTheRecordingAndDropShortSpans()
        {
            // A unique name, since the dump may land in the shared ComXmlPath folder rather than
            // the test folder.
            string input = Path.Combine(_dir, "rec-" + Guid.NewGuid().ToString("N") + ".dvr-ms");
            File.WriteAllText(input, "recording");
            // where DumpCommercialsXml writes, by the settings the plugins read once
            BaseSettings settings = (BaseSettings)typeof(BaseAction).GetField("mySettings", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            string dump = settings.StoreXmlWithFiles ? Path.ChangeExtension(input, ".xml") : Path.Combine(settings.ComXmlPath, Path.GetFileNameWithoutExtension(input) + ".xml");
            Hashtable c = TestUtil.NewContext(input, Path.Combine(_dir, "cut.mpg"));
            try
            {
                // With no Commercials in the Context, the dump is an empty root element.
                Assert.True(TestUtil.RunStep(new DumpCommercialsXml(), c));
                Assert.Equal(0, LoadXml(dump).DocumentElement.ChildNodes.Count);
            }
            finally
            {
                // Deleted in finally because the dump may sit outside the test folder.
                File.Delete(dump);
            }

            string log;
            Assert.False(TestUtil.RunStep(new CreateDVRPROJ(), c, out log));
            Assert.Contains("Commercials not loaded", log);
            ArrayList commercials = new ArrayList();
            commercials.Add(new double[] { 60, 90 });
            // Two commercials with a one-second gap between them, from 90 to 91.
            commercials.Add(new double[] { 91, 92 });
            c["Commercials"] = commercials;
            c["InputFile"] = Path.Combine(_dir, "gone.dvr-ms");
            Assert.False(TestUtil.RunStep(new CreateDVRPROJ(), c, out log));
            Assert.Contains("InputFile must exist", log);

            // a .dvr-ms gives Duration as a ulong (see MetadataTests)
            c["InputFile"] = input;
            ((Hashtable)c["MetaData"])["Duration"] = new MetadataItem("Duration", 36000000000UL, MetadataItemType.QWord);
            Assert.True(TestUtil.RunStep(new CreateDVRPROJ(), c, out log), log);
            // With 3600 seconds of Duration the kept spans are 0–60 and 92–3600; the one-second
            // span between 90 and 91 is dropped.
            AssertSpans(Path.Combine(_dir, "cut.dvr-proj"), input, 0, 60, 92, 3600);
        }
    }
}
