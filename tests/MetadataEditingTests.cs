/*
 * Builds ASF recordings with ffmpeg in a per-test folder and runs the metadata plugin steps on
 * them. Each step runs either inside a saved profile, whose output text is checked, or alone on a
 * hand-made Context. AsfMetadataEditor then reads the attributes back to check what the step
 * wrote. SetRecordingAttributes gives a cut file the attributes that AdjustMetaData recomputes.
 * CutFile makes the ChangeContextValue step that points a Context key at that cut file, so in a
 * profile it must come before AdjustMetaData. TestUtil.Reset runs before and after each test, and
 * Dispose deletes the folder, so every reader must close its file first.
 */
using System;
using System.Collections;
using System.IO;
using DirectShowLib.SBE;
using Wellenor.Common;
using Wellenor.Plugins;
using Xunit;

namespace Wellenor.Tests
{
    /// <summary>
    /// The steps that write the ASF attributes of a recording or of its converted file.
    /// </summary>
    public class MetadataEditingTests : IDisposable
    {
        /// <summary>
        /// The media class every converted file is expected to carry. It equals the value the first
        /// test writes into its recording, and the migrate tests expect it even when the
        /// recording's class is plain text or absent.
        /// </summary>
        private static readonly Guid Movie = new Guid("DB9830BD-3AB3-4FAB-8A37-1A995F7FF74B");
        /// <summary>
        /// Each test instance gets its own folder, so files named show.dvr-ms or show.wmv never
        /// clash between tests; Dispose removes it recursively.
        /// </summary>
        private string _dir = TestUtil.NewFolder();

        public MetadataEditingTests()
        {
            TestUtil.Reset();
        }

        public void Dispose()
        {
            TestUtil.Reset();
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Creates an ASF file of the given name in the test folder, passing the optional ffmpeg
        /// metadata arguments, empty by default, and returns the full path.
        /// </summary>
        private string Asf(string name, string ffmpegMetadata = "")
        {
            return TestUtil.MakeMedia(Path.Combine(_dir, name), "asf", ffmpegMetadata);
        }

        /// <summary>
        /// Opens the file with the editor flag true and returns all its attributes keyed by name;
        /// the using block closes the file before the dictionary is checked, so later steps and
        /// Dispose can touch it.
        /// </summary>
        private static IDictionary Attributes(string file)
        {
            using (AsfMetadataEditor editor = new AsfMetadataEditor(file, true))
                return editor.GetAttributes();
        }

        /// <summary>
        /// Asserts presence first so a missing attribute fails with its name rather than with a
        /// null cast error, then unwraps the MetadataItem's value.
        /// </summary>
        private static object Value(IDictionary attributes, string name)
        {
            Assert.True(attributes.Contains(name), name + " missing");
            return ((MetadataItem)attributes[name]).Value;
        }

        // The attributes that Media Center gives a recording and AdjustMetaData works on.
        private static void SetRecordingAttributes(string file, bool withScheduleItem)
        {
            // The starting values make each change visible: EndTime 1 and RunTime 99 should be
            // overwritten by recomputed values, and schedule item 41 should become 42. Leaving the
            // schedule item out when withScheduleItem is false is how the fault test makes
            // IncrementScheduleItem fail.
            Hashtable items = new Hashtable();
            items["WM/WMRVEncodeTime"] = new MetadataItem("WM/WMRVEncodeTime", 633000000000000000L, MetadataItemType.QWord);
            items["WM/WMRVEndTime"] = new MetadataItem("WM/WMRVEndTime", 1L, MetadataItemType.QWord);
            items["WM/MediaOriginalRunTime"] = new MetadataItem("WM/MediaOriginalRunTime", 99L, MetadataItemType.QWord);
            items["WM/SubTitleDescription"] = new MetadataItem("WM/SubTitleDescription", "A story", MetadataItemType.String);
            if (withScheduleItem)
                items["WM/WMRVScheduleItemID"] = new MetadataItem("WM/WMRVScheduleItemID", 41u, MetadataItemType.DWord);
            // Opened with the flag false, unlike the readers, since this editor writes the items
            // into the file.
            using (AsfMetadataEditor editor = new AsfMetadataEditor(file, false))
                editor.SetAttributes(items);
        }

        private static ChangeContextValue CutFile(string key, string cutName)
        {
            // Copies InputFile into a new Context key named by key, with the trailing show.dvr-ms
            // replaced by cutName; for example _dir/show.dvr-ms becomes _dir/show_cut.dvr-ms under
            // CutDvrmsFile, while CreateNewContext leaves InputFile itself unchanged.
            ChangeContextValue ccv = new ChangeContextValue();
            ccv.SourceContext = "InputFile";
            ccv.FindRegex = @"show\.dvr-ms$";
            ccv.ReplaceRegex = cutName;
            ccv.CreateNewContext = true;
            ccv.NewContextName = key;
            return ccv;
        }

        [Fact]
        public void WriteMetaDataToWmvWritesTheContextMetadataIntoTheTarget()
        {
            // a recording that already has its media class, as most have
            string rec = Asf("show.dvr-ms", "-metadata title=\"Evening News\" -metadata WM/Genre=Drama " +
                "-metadata WM/MediaClassPrimaryID=db9830bd-3ab3-4fab-8a37-1a995f7ff74b -metadata WM/MediaOriginalBroadcastDateTime=2010-05-01T20:00:00Z");
            string wmv = Asf("show.wmv");
            TestUtil.SaveProfile("ToWmv", new WriteMetaDataToWmv());

            // The /of argument gives the profile the wmv as its output file, with the recording as
            // its input.
            string output = TestUtil.RunProfile("ToWmv", rec, "/of=\"" + wmv + "\"");

            Assert.Contains("Done migrating metadata.", output);
            IDictionary a = Attributes(wmv);
            Assert.Equal("Evening News", Value(a, "Title"));
            Assert.Equal("Drama", Value(a, "WM/Genre"));
            // WM/SubTitle is built from the title and the date part of
            // WM/MediaOriginalBroadcastDateTime: 2010-05-01T20:00:00Z gives Evening News
            // 2010-05-01.
            Assert.Equal("Evening News 2010-05-01", Value(a, "WM/SubTitle"));
            Assert.Equal(Movie, Value(a, "WM/MediaClassPrimaryID"));
            // The target is also marked as not content protected, a value the recording was never
            // given.
            Assert.Equal(false, Value(a, "WM/WMRVContentProtected"));
        }

        [Fact]
        public void MigrateMetaDataCopiesTheRecordingsAttributesOntoTheConvertedFile()
        {
            // Here the recording's media class is the plain text tv, not a GUID.
            string rec = Asf("show.dvr-ms", "-metadata title=\"Evening News\" -metadata WM/Genre=Drama -metadata WM/MediaClassPrimaryID=tv");
            string wmv = Asf("show.wmv");
            TestUtil.SaveProfile("Migrate", new MigrateMetaData());

            string output = TestUtil.RunProfile("Migrate", rec, "/of=\"" + wmv + "\"");

            Assert.Contains("Done migrating metadata.", output);
            IDictionary a = Attributes(wmv);
            Assert.Equal("Evening News", Value(a, "Title"));
            Assert.Equal("Drama", Value(a, "WM/Genre"));
            // Despite the tv value on the recording, the converted file carries the Movie class.
            Assert.Equal(Movie, Value(a, "WM/MediaClassPrimaryID"));
            Assert.Equal(false, Value(a, "WM/WMRVContentProtected"));
        }

        [Fact]
        public void AdjustMetaDataRewritesTheCutRecordingAsItsOptionsSay()
        {
            // The profile runs on show.dvr-ms, but AdjustMetaData edits the cut file that the
            // CutFile step puts under CutDvrmsFile.
            string rec = Asf("show.dvr-ms");
            string cut = Asf("show_cut.dvr-ms");
            SetRecordingAttributes(cut, true);
            AdjustMetaData adjust = new AdjustMetaData();
            // With all three options on, the asserts below see the description marked, the
            // schedule item raised by one and the end and run times recomputed.
            adjust.FixSlider = true;
            adjust.AddTooledToDescription = true;
            adjust.IncrementScheduleItem = true;
            adjust.MetaMarker = "Cut:";
            TestUtil.SaveProfile("Adjust", CutFile("CutDvrmsFile", "show_cut.dvr-ms"), adjust);

            string output = TestUtil.RunProfile("Adjust", rec);

            Assert.Contains("Saving meta data", output);
            IDictionary a = Attributes(cut);
            // The MetaMarker and a space now precede the old description.
            Assert.Equal("Cut: A story", Value(a, "WM/SubTitleDescription"));
            Assert.Equal(42L, Convert.ToInt64(Value(a, "WM/WMRVScheduleItemID")));
            // End time is encode time plus the cut file's Duration in ticks: with a 2-second file,
            // 633000000000000000 + 20000000. Duration is read as a ulong, as a dvr-ms gives it.
            Assert.Equal(633000000000000000L + (long)(ulong)Value(a, "Duration"), Convert.ToInt64(Value(a, "WM/WMRVEndTime")));
            // 2 seconds are 0 whole minutes
            Assert.Equal(0L, Convert.ToInt64(Value(a, "WM/MediaOriginalRunTime")));
            Assert.Equal("DVRMSToolbox", Value(a, "WM/ToolName"));
            // The recording the profile ran on is not edited; only the cut file gets the tool
            // name.
            Assert.False(Attributes(rec).Contains("WM/ToolName"));
        }

        [Fact]
        public void RefreshMetadataRereadsTheAdjustedAttributesIntoContext()
        {
            string rec = Asf("show.dvr-ms");
            string cut = Asf("show_cut.dvr-ms");
            SetRecordingAttributes(cut, true);
            string wmv = Asf("show.wmv");
            AdjustMetaData adjust = new AdjustMetaData();
            adjust.AddTooledToDescription = true;
            RefreshMetadata refresh = new RefreshMetadata();
            refresh.SourceContext = "CutDvrmsFile";
            // Order matters here: CutFile sets CutDvrmsFile, and AdjustMetaData edits that file.
            // RefreshMetadata then rereads its attributes into the Context's metadata, which
            // WriteMetaDataToWmv writes into the wmv.
            TestUtil.SaveProfile("Refresh", CutFile("CutDvrmsFile", "show_cut.dvr-ms"), adjust, refresh, new WriteMetaDataToWmv());

            string output = TestUtil.RunProfile("Refresh", rec, "/of=\"" + wmv + "\"");

            Assert.Contains("Load metadata for " + cut, output);
            IDictionary a = Attributes(wmv);
            // With no MetaMarker set, the prefix is Tooled: followed by two spaces; this value
            // reaching the wmv shows the refreshed metadata was written, not the original.
            Assert.Equal("Tooled:  A story", Value(a, "WM/SubTitleDescription"));
            Assert.Equal("DVRMSToolbox", Value(a, "WM/ToolName"));
        }

        [Fact]
        public void WriteMetaDataToWmvNeedsAnAsfTargetAndLeavesTheContextMetadataAlone()
        {
            string wmv = Asf("show.wmv");
            string mpg = TestUtil.MakeMedia(Path.Combine(_dir, "show.mpg"), "mpg");
            string log;
            // A missing .wmv and an existing .mpg both make the step return false, each with its
            // own message in the log.
            foreach (string target in new[] { Path.Combine(_dir, "none.wmv"), mpg })
            {
                Assert.False(TestUtil.RunStep(new WriteMetaDataToWmv(), TestUtil.NewContext("", target, "Title", "News"), out log));
                Assert.Contains(target == mpg ? "Unsupported file type" : "does not exist", log);
            }

            // a subtitle of its own is kept, and twice on one Context writes the same
            Hashtable context = TestUtil.NewContext("", wmv, "Title", "News", "WM/SubTitle", "Pilot");
            Assert.True(TestUtil.RunStep(new WriteMetaDataToWmv(), context));
            Assert.True(TestUtil.RunStep(new WriteMetaDataToWmv(), context));
            // Title and WM/SubTitle are still the only two entries: the step writes to the file
            // and adds nothing to the Context's MetaData.
            Assert.Equal(2, ((Hashtable)context["MetaData"]).Count);
            Assert.Equal("Pilot", Value(Attributes(wmv), "WM/SubTitle"));

            // without a broadcast time the subtitle takes today's date
            File.Delete(wmv);
            Asf("show.wmv");
            Assert.True(TestUtil.RunStep(new WriteMetaDataToWmv(), TestUtil.NewContext("", wmv, "Title", "News")));
            // The expected date is built with the current culture's short date format, as the
            // step's is.
            Assert.Equal("News " + DateTime.Now.ToShortDateString(), Value(Attributes(wmv), "WM/SubTitle"));
        }

        [Fact]
        public void MigrateMetaDataKeepsTheTargetsOwnValuesAndFailsOnOtherFiles()
        {
            string rec = Asf("show.dvr-ms", "-metadata title=\"Evening News\" -metadata WM/Genre=Drama");
            string wmv = Asf("show.wmv", "-metadata title=Converted");
            // NewContext takes the input and output paths: the recording is read and the wmv
            // written.
            Assert.True(TestUtil.RunStep(new MigrateMetaData(), TestUtil.NewContext(rec, wmv)));
            IDictionary a = Attributes(wmv);
            // Values the wmv already has, like its title, are kept, while WM/Genre, which it
            // lacks, is copied from the recording.
            Assert.Equal("Converted", Value(a, "Title"));
            Assert.Equal("Drama", Value(a, "WM/Genre"));
            // The recording has no media class here, yet the converted file still gets Movie.
            Assert.Equal(Movie, Value(a, "WM/MediaClassPrimaryID"));

            string mpg = TestUtil.MakeMedia(Path.Combine(_dir, "show.mpg"), "mpg");
            string wtv = Path.Combine(_dir, "show.wtv");
            // The .wtv holds the same ASF bytes as the recording, so only its extension differs
            // from a file the step handles.
            File.Copy(rec, wtv);
            string log;
            // Each failure returns false with a distinct message in the log: a missing source, an
            // unsupported target, a source that is not ASF, and a .wtv target.
            Assert.False(TestUtil.RunStep(new MigrateMetaData(), TestUtil.NewContext(Path.Combine(_dir, "none.dvr-ms"), wmv), out log));
            Assert.Contains("does not exist", log);
            Assert.False(TestUtil.RunStep(new MigrateMetaData(), TestUtil.NewContext(rec, mpg), out log));
            Assert.Contains("Unsupported file type", log);
            // an .mpg is no ASF file to read from
            Assert.False(TestUtil.RunStep(new MigrateMetaData(), TestUtil.NewContext(mpg, wmv), out log));
            Assert.Contains("CorruptFileException", log);
            // a .wtv needs Windows' Stream Buffer Engine
            Assert.False(TestUtil.RunStep(new MigrateMetaData(), TestUtil.NewContext(rec, wtv), out log));
            Assert.Contains("Stream Buffer Engine", log);
        }

        [Fact]
        public void AdjustMetaDataTakesTheCommercialFreeFileFirstAndWritesNothingOnAFault()
        {
            string rec = Asf("show.dvr-ms");
            string cut = Asf("show_cut.dvr-ms");
            string noCom = Asf("show_nocom.dvr-ms");
            SetRecordingAttributes(cut, true);
            SetRecordingAttributes(noCom, false);
            AdjustMetaData adjust = new AdjustMetaData();
            adjust.IncrementScheduleItem = true;

            // CutCommercialsDvrmsFile is taken over CutDvrmsFile; its missing schedule item fails the step
            TestUtil.SaveProfile("Adjust", CutFile("CutDvrmsFile", "show_cut.dvr-ms"), CutFile("CutCommercialsDvrmsFile", "show_nocom.dvr-ms"), adjust);
            string output = TestUtil.RunProfile("Adjust", rec);
            // The step's failure shows in the profile output.
            Assert.Contains("Action did not complete successfully", output);
            // No ToolName on the commercial-free file shows that nothing was saved once the
            // schedule item could not be raised.
            Assert.False(Attributes(noCom).Contains("WM/ToolName"));
            // The file under CutDvrmsFile keeps its 41 because the other key was chosen.
            Assert.Equal(41u, Value(Attributes(cut), "WM/WMRVScheduleItemID"));

            string log;
            // With no cut file key in the Context, the step fails with a does not exist message.
            Hashtable context = TestUtil.NewContext(rec, "");
            Assert.False(TestUtil.RunStep(adjust, context, out log));
            Assert.Contains("does not exist", log);
            string wtv = Path.Combine(_dir, "show.wtv");
            // The cut file's bytes under a .wtv name now fail with the Stream Buffer Engine
            // message.
            File.Copy(cut, wtv);
            context["CutDvrmsFile"] = wtv;
            Assert.False(TestUtil.RunStep(adjust, context, out log));
            Assert.Contains("Stream Buffer Engine", log);
        }
    }
}
