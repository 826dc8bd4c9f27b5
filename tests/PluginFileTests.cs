/*
 * Tests the plugin steps that copy, move, rename, delete and wait on recordings. Each test builds
 * its files in a fresh folder, then checks the files left on disk and the log text. Whole profiles
 * are saved with TestUtil.SaveProfile and run through TestUtil.RunProfile, taking the input file
 * and an optional quoted /of output argument. Single steps run against a Hashtable context through
 * TestUtil.RunStep, so a test can read entries such as InputFile back after the step. Some profile
 * runs take a callback that acts while the profile runs, to force a retry or make a file grow.
 */
using System;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Wellenor.Common;
using Wellenor.Plugins;
using Xunit;

namespace Wellenor.Tests
{
    /// <summary>
    /// The plugin steps that move, copy, rename, delete or wait for files.
    /// </summary>
    public class PluginFileTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own folder from this
        /// initializer before the constructor runs.
        /// </summary>
        private string _dir = TestUtil.NewFolder();

        public PluginFileTests()
        {
            // TestUtil.Reset runs both here and in Dispose, so every test starts and ends with it.
            TestUtil.Reset();
        }

        public void Dispose()
        {
            TestUtil.Reset();
            // Removes the folder and everything the test made in it, including the subfolders some
            // tests create.
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Makes a media file in the test folder. When myText is not null it also writes a .my
        /// sidecar with the same base name, and the renames read their metadata from that text;
        /// with null no sidecar is written.
        /// </summary>
        private string Recording(string name, string myText)
        {
            string mpg = TestUtil.MakeMedia(Path.Combine(_dir, name), "mpg");
            if (myText != null)
                File.WriteAllText(Path.ChangeExtension(mpg, ".my"), myText);
            return mpg;
        }

        private string Plain(string name, string text = "data")
        {
            string path = Path.Combine(_dir, name);
            // Creates any parent folders first, so names such as back/show.mpg or temp/sub/c.tmp
            // work.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Every wait step built here uses a one-second wait, which is why a retry shows up in the
        /// log as "Wait 1 and try again.".
        /// </summary>
        private static FileOperationWait WaitStep(FileOp op, string contextFile, string destination)
        {
            FileOperationWait fw = new FileOperationWait();
            fw.WhatOperation = op;
            fw.ContextFile = contextFile;
            fw.DestinationPath = destination;
            fw.WaitSeconds = "1";
            return fw;
        }

        private static int Count(string output, string text)
        {
            // Regex.Escape makes the text match literally, so dots or brackets in it count as
            // themselves. For example, counting "a.b" in "a.b axb" gives 1, not 2.
            return Regex.Matches(output, Regex.Escape(text)).Count;
        }

        private static void WaitFor(string path)
        {
            // Polls up to 300 times at 100 ms, so the wait is about 30 seconds at most. The assert
            // then reports the path if the file never appeared.
            for (int i = 0; i < 300 && !File.Exists(path); i++)
                Thread.Sleep(100);
            Assert.True(File.Exists(path), path + " never came");
        }

        [Fact]
        public void DeleteFileDeletesOnlyWhenAreYouSure()
        {
            string mpg = Recording("show.mpg", null);
            string output = Plain("out.mpg");
            DeleteFile keep = new DeleteFile();
            DeleteFile delete = new DeleteFile();
            // Only the second step is pointed at the output file and confirmed with AreYouSure.
            // The first step, left at its defaults, must leave the recording in place.
            delete.ContextFile = "OutputFile";
            delete.AreYouSure = true;
            TestUtil.SaveProfile("Delete", keep, delete);

            string log = TestUtil.RunProfile("Delete", mpg, "/of=\"" + output + "\"");

            Assert.True(File.Exists(mpg), log);
            Assert.False(File.Exists(output), log);
            Assert.DoesNotContain("Action did not complete successfully", log);
        }

        [Fact]
        public void FileOperationCopiesMovesTestsAndDeletesToAContextNamedFolder()
        {
            string mpg = Recording("show.mpg", null);
            string output = Plain("out.mpg");
            string copies = Path.Combine(_dir, "copies");
            Directory.CreateDirectory(copies);
            // The pattern (?!) is a lookahead that can never match. Six FileSteps follow, and each
            // must log one completion line.
            TestUtil.SaveProfile("Files",
                TestUtil.SetContext("InputFile", @"show\.mpg$", "copies", "Dest"),
                TestUtil.SetContext("OutputFile", "(?!)", "", "Orig"),
                TestUtil.FileStep(FileOp.Copy, "InputFile", "%Dest%"),
                TestUtil.FileStep(FileOp.Move, "OutputFile", "%Dest%"),
                TestUtil.FileStep(FileOp.NotExists, "Orig", ""),
                TestUtil.FileStep(FileOp.Exists, "OutputFile", "%Dest%"),
                TestUtil.FileStep(FileOp.Delete, "InputFile", ""),
                TestUtil.FileStep(FileOp.MoveToRecycleBin, "OutputFile", ""));

            string log = TestUtil.RunProfile("Files", mpg, "/of=\"" + output + "\"");

            Assert.DoesNotContain("Action did not complete successfully", log);
            // One "File Operation completed" line per FileStep, so six. The SetContext steps add
            // none.
            Assert.Equal(6, Count(log, "File Operation completed"));
            // The recording survives while the copies folder ends empty. So the Delete on
            // InputFile removed the copy, which shows that Copy points InputFile at the file it
            // made.
            Assert.True(File.Exists(mpg));
            Assert.False(File.Exists(output));
            Assert.Empty(Directory.GetFiles(copies));
        }

        [Fact]
        public void FileOperationWaitMovesWithArtifactsToAMetadataFolderAndRetriesUntilItCan()
        {
            string mpg = Recording("show.mpg", "title=News: Late\n");
            // Occupies the name the later Copy needs, so that Copy fails until the callback
            // deletes this file.
            string taken = Plain(Path.Combine("back", "show.mpg"), "old");
            // The title "News: Late" loses its colon in the folder name, giving the folder "News
            // Late".
            string moved = Path.Combine(_dir, "out", "News Late", "show.mpg");
            TestUtil.SaveProfile("Wait",
                WaitStep(FileOp.Move, "InputFile", Path.Combine(_dir, "out", "%Title%")),
                WaitStep(FileOp.Copy, "InputFile", Path.Combine(_dir, "back")));

            // The callback waits for the moved file, which the first step makes. It then sleeps
            // two seconds so the Copy fails at least once against the taken name, and only then
            // frees the name so a retry can succeed.
            string log = TestUtil.RunProfile("Wait", mpg, "", p =>
            {
                WaitFor(moved);
                Thread.Sleep(2000);
                File.Delete(taken);
            });

            Assert.DoesNotContain("Action did not complete successfully", log);
            Assert.Contains("File operation failed:", log);
            Assert.Contains("Wait 1 and try again.", log);
            Assert.False(File.Exists(mpg));
            Assert.True(File.Exists(moved), log);
            Assert.True(File.Exists(Path.ChangeExtension(moved, ".my")));
            // The occupying file held only "old". Equal lengths show that the retried Copy
            // replaced it with the recording.
            Assert.Equal(new FileInfo(moved).Length, new FileInfo(taken).Length);
            // The sidecar went along with both the move and the copy, so artifacts are included by
            // default.
            Assert.True(File.Exists(Path.Combine(_dir, "back", "show.my")));
        }

        [Fact]
        public void FileSizeWaitWaitsUntilTheFileStopsGrowing()
        {
            string mpg = Recording("show.mpg", null);
            FileSizeWait wait = new FileSizeWait();
            // Waits in steps of two seconds, which is longer than the callback's one-second sleep.
            // The growth therefore lands between two size checks.
            wait.WaitTime = "2";
            // the xml written first tells the test that the wait begins
            TestUtil.SaveProfile("Size", new WriteMetadataXml(), wait);

            string log = TestUtil.RunProfile("Size", mpg, "", p =>
            {
                // The .xml from the first step marks that the size wait has begun. Appending 1000
                // bytes then makes the file grow once.
                WaitFor(mpg + ".xml");
                Thread.Sleep(1000);
                using (FileStream fs = new FileStream(mpg, FileMode.Append))
                    fs.Write(new byte[1000], 0, 1000);
            });

            MatchCollection sizes = Regex.Matches(log, @"File size changed: (\d+)");
            Assert.Equal(2, sizes.Count);
            // Exactly two size lines: the first size, then that size plus the 1000 bytes appended.
            // For example, 5000 then 6000.
            Assert.Equal(long.Parse(sizes[0].Groups[1].Value) + 1000, long.Parse(sizes[1].Groups[1].Value));
            Assert.Contains("Done waiting", log);
            Assert.DoesNotContain("Action did not complete successfully", log);
        }

        [Fact]
        public void RenameFileNamesTheFileByTitleSubtitleAndDate()
        {
            // The episode "Pilot: One/Two" loses ":" and "/", giving "Pilot OneTwo". UseDate adds
            // only the day part of the airing time.
            string mpg = Recording("show.mpg", "title=Evening News\nTVEpisode=Pilot: One/Two\nTVOriginalAiringDate=2008-03-14T20:00:00\n");
            RenameFile rename = new RenameFile();
            rename.ContextFile = "InputFile";
            rename.UseDate = true;
            // WriteMetadataXml runs after the rename, so its .xml lands beside the new name. That
            // proves the context entry was updated.
            TestUtil.SaveProfile("Rename", rename, new WriteMetadataXml());

            string log = TestUtil.RunProfile("Rename", mpg);

            string renamed = Path.Combine(_dir, "Evening News - Pilot OneTwo - 2008-03-14.mpg");
            Assert.True(File.Exists(renamed), log);
            Assert.True(File.Exists(renamed + ".xml"));
            Assert.False(File.Exists(mpg));
        }

        [Fact]
        public void AdvancedFileRenameNamesTheFileByItsMetadataPattern()
        {
            string mpg = Recording("show.mpg", "title=Evening News\nTVEpisode=Pilot\nTVOriginalAiringDate=2008-03-14T20:00:00\n");
            AdvancedFileRename rename = new AdvancedFileRename();
            rename.ContextFile = "InputFile";
            TestUtil.SaveProfile("Advanced", rename, new WriteMetadataXml());

            string log = TestUtil.RunProfile("Advanced", mpg);

            // With no NamePattern set, the pattern joins title, episode and airing day with " - ".
            string renamed = Path.Combine(_dir, "Evening News - Pilot - 2008-03-14.mpg");
            Assert.True(File.Exists(renamed), log);
            Assert.True(File.Exists(renamed + ".xml"));
        }

        [Fact]
        public void RenameFileWithRegexRenamesByItsExpression()
        {
            string dvrms = TestUtil.MakeMedia(Path.Combine(_dir, "show.dvr-ms"), "asf");
            // The default regex rename turns a dvr-ms name into a .wmv one, and it logs both
            // paths.
            TestUtil.SaveProfile("Regex", new RenameFileWithRegex(), new WriteMetadataXml());

            string log = TestUtil.RunProfile("Regex", dvrms);

            string renamed = Path.Combine(_dir, "show.wmv");
            Assert.Contains("File renamed from " + dvrms + " to " + renamed, log);
            Assert.True(File.Exists(renamed));
            Assert.True(File.Exists(renamed + ".xml"));
        }

        [Fact]
        public void RenameInputFileReplacesTextInTheInputName()
        {
            string mpg = Recording("Tom & Jerry & Co.mpg", null);
            TestUtil.SaveProfile("Amp", new RenameInputFile(), new WriteMetadataXml());

            string log = TestUtil.RunProfile("Amp", mpg);

            // With default settings each "&" becomes "And".
            string renamed = Path.Combine(_dir, "Tom And Jerry And Co.mpg");
            Assert.True(File.Exists(renamed), log);
            Assert.True(File.Exists(renamed + ".xml"));
            Assert.False(File.Exists(mpg));
        }

        [Fact]
        public void ReplaceSageTvFilePutsTheOutputInPlaceOfTheRecordingAndDropsItsSidecars()
        {
            string mpg = Recording("show.mpg", null);
            // The output's upper-case AVI extension comes out as lower-case ".avi" in the
            // recording's name and folder.
            string output = Plain(Path.Combine("work", "out.AVI"), "converted");
            Plain("show.edl");
            Plain("show.txt");
            ReplaceSageTvFile replace = new ReplaceSageTvFile();
            replace.DestinationPath = _dir;
            TestUtil.SaveProfile("Replace", replace);

            string log = TestUtil.RunProfile("Replace", mpg, "/of=\"" + output + "\"");

            Assert.Equal("converted", File.ReadAllText(Path.Combine(_dir, "show.avi")));
            Assert.False(File.Exists(mpg), log);
            Assert.False(File.Exists(output));
            // With no CleanupExt set, the .edl and .txt sidecars beside the recording are removed
            // too.
            Assert.False(File.Exists(Path.Combine(_dir, "show.edl")));
            Assert.False(File.Exists(Path.Combine(_dir, "show.txt")));
        }

        [Fact]
        public void CleanupEmptiesTheTempFolder()
        {
            string mpg = Recording("show.mpg", null);
            string a = Plain(Path.Combine("temp", "a.tmp"));
            string b = Plain(Path.Combine("temp", "b.tmp"));
            // This file sits in a subfolder. It survives below, so Cleanup empties only the top
            // level of the temp folder.
            string inSub = Plain(Path.Combine("temp", "sub", "c.tmp"));
            Settings s = new Settings();
            s.TempDirectory = Path.Combine(_dir, "temp");
            TestUtil.SaveSettings(s);
            TestUtil.SaveProfile("Clean", new Cleanup());

            string log = TestUtil.RunProfile("Clean", mpg);

            Assert.Contains("Delete files from " + s.TempDirectory, log);
            Assert.False(File.Exists(a));
            Assert.False(File.Exists(b));
            Assert.True(File.Exists(inSub));
        }

        [Fact]
        public void AHarmlessMistakeIsReportedAndFailsOnlyItsStep()
        {
            string missing = Path.Combine(_dir, "missing.mpg");
            string output = Plain("out.mpg");
            Settings s = new Settings();
            s.TempDirectory = Path.Combine(_dir, "nowhere");
            TestUtil.SaveSettings(s);
            AdvancedFileRename byTitle = new AdvancedFileRename();
            byTitle.ContextFile = "OutputFile";
            byTitle.NamePattern = "%Title%";
            // Each failing step here may continue. The final regex rename must still run and
            // produce done.mpg, and the run must not end with the failure or usage text.
            byTitle.ContinueOnFail = true;
            Cleanup cleanup = new Cleanup();
            cleanup.ContinueOnFail = true;
            RenameFileWithRegex last = new RenameFileWithRegex();
            last.ContextFile = "OutputFile";
            last.FindRegex = @"out\.mpg$";
            last.ReplaceRegex = "done.mpg";
            TestUtil.SaveProfile("Mistakes",
                TestUtil.FileStep(FileOp.Copy, "InputFile", _dir, true),
                TestUtil.FileStep(FileOp.Copy, "OutputFile", Path.Combine(_dir, "nofolder"), true),
                byTitle, cleanup, last);

            string log = TestUtil.RunProfile("Mistakes", missing, "/of=\"" + output + "\"");

            Assert.Contains(missing + " does not exist", log);
            Assert.Contains(Path.Combine(_dir, "nofolder") + " does not exist", log);
            Assert.Contains("No valid metadata matches found", log);
            // Cleanup's description names the folder; the line after it is its error
            string[] lines = log.Split('\n');
            // Cleanup logs its description line first, and the very next line must be its error
            // about the missing temp folder, not a duration line.
            int cleanupAt = Array.FindIndex(lines, l => l.StartsWith("Delete files from"));
            Assert.Contains("nowhere", lines[cleanupAt + 1]);
            Assert.DoesNotContain("Duration", lines[cleanupAt + 1]);
            Assert.DoesNotContain("Action did not complete successfully", log);
            Assert.DoesNotContain("use /? for help", log);
            Assert.True(File.Exists(Path.Combine(_dir, "done.mpg")), log);
        }

        [Fact]
        public void FileOperationChecksTheSourceAndTheDestinationFolderFirst()
        {
            string file = Plain("rec.mpg");
            Hashtable c = TestUtil.NewContext(file, Path.Combine(_dir, "gone.mpg"));
            string log;
            // Move, like Copy, needs the folder; an unknown %key% stays and names no folder
            Assert.False(TestUtil.RunStep(TestUtil.FileStep(FileOp.Move, "InputFile", Path.Combine(_dir, "none")), c, out log));
            Assert.Contains(Path.Combine(_dir, "none") + " does not exist", log);
            // "%Nope%" is not a context key, so the folder name keeps it literally. No such folder
            // exists, so the step fails.
            Assert.False(TestUtil.RunStep(TestUtil.FileStep(FileOp.Copy, "InputFile", Path.Combine(_dir, "%Nope%")), c));
            Assert.True(File.Exists(file));
            Assert.Equal(file, c["InputFile"]);
            // a missing file: Exists fails, NotExists succeeds
            Assert.False(TestUtil.RunStep(TestUtil.FileStep(FileOp.Exists, "OutputFile", _dir), c));
            Assert.True(TestUtil.RunStep(TestUtil.FileStep(FileOp.NotExists, "OutputFile", _dir), c));
        }

        [Fact]
        public void FileOperationWaitBuildsTheFolderNameAndMovesOrLeavesArtifacts()
        {
            string file = Plain("rec.mpg");
            string sidecar = Plain("rec.my");
            // The pairs after the two paths add metadata. The Title "a/b:c?" holds characters a
            // folder name cannot use.
            Hashtable c = TestUtil.NewContext(file, Path.Combine(_dir, "gone.mpg"), "Title", "a/b:c?");
            // a missing file ends at once: a failure but for NotExists
            Assert.False(TestUtil.RunStep(WaitStep(FileOp.Move, "OutputFile", _dir), c));
            Assert.True(TestUtil.RunStep(WaitStep(FileOp.NotExists, "OutputFile", _dir), c));

            FileOperationWait move = WaitStep(FileOp.Move, "InputFile", Path.Combine(_dir, "%Title%-%Nope%"));
            move.IncludeArtifacts = false;
            Assert.True(TestUtil.RunStep(move, c));
            // Unlike FileOperation, the wait step keeps an unknown key as its bare name and strips
            // the bad characters. "a/b:c?-%Nope%" becomes the folder "abc-Nope".
            string moved = Path.Combine(_dir, "abc-Nope", "rec.mpg");
            Assert.Equal(moved, c["InputFile"]);
            Assert.True(File.Exists(moved));
            // IncludeArtifacts is false, so the .my sidecar stays in the old folder.
            Assert.True(File.Exists(sidecar));

            File.Move(sidecar, Path.ChangeExtension(moved, ".my"));
            // The sidecar moved here by hand goes too, because Delete includes artifacts by
            // default. The folder ends empty.
            Assert.True(TestUtil.RunStep(WaitStep(FileOp.Delete, "InputFile", ""), c));
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(moved)));
        }

        [Fact]
        public void FileOperationsFillTheFolderForEachFileAndATestKeepsTheEntry()
        {
            FileOperation copy = TestUtil.FileStep(FileOp.Copy, "InputFile", "%Dest%");
            FileOperationWait waitCopy = WaitStep(FileOp.Copy, "InputFile", Path.Combine(_dir, "%Name%m"));
            foreach (string name in new[] { "a", "b" })
            {
                // Both steps are reused across two contexts. Each run must resolve %Dest% and
                // %Name% from its own context, not from the run before.
                Hashtable c = TestUtil.NewContext(Plain(name + ".mpg"), "out.mpg");
                c["Name"] = name;
                c["Dest"] = Directory.CreateDirectory(Path.Combine(_dir, name)).FullName;
                Assert.True(TestUtil.RunStep(copy, c));
                Assert.True(TestUtil.RunStep(waitCopy, c));
                Assert.True(File.Exists(Path.Combine(_dir, name, name + ".mpg")), name);
                Assert.True(File.Exists(Path.Combine(_dir, name + "m", name + ".mpg")), name);
            }

            // a test leaves the entry; a delete needs no destination
            string file = Plain("rec.mpg");
            Hashtable t = TestUtil.NewContext(file, "out.mpg");
            // The destination folder does not exist, yet the tests still act: Exists succeeds,
            // NotExists fails, and InputFile stays the same.
            Assert.True(TestUtil.RunStep(TestUtil.FileStep(FileOp.Exists, "InputFile", _dir + "x"), t));
            Assert.False(TestUtil.RunStep(TestUtil.FileStep(FileOp.NotExists, "InputFile", _dir + "x"), t));
            Assert.True(TestUtil.RunStep(WaitStep(FileOp.Exists, "InputFile", _dir + "x"), t));
            Assert.Equal(file, t["InputFile"]);
            // A Delete accepts a null destination, both in the wait step and in the plain step.
            Assert.True(TestUtil.RunStep(WaitStep(FileOp.Delete, "InputFile", null), t));
            Assert.True(TestUtil.RunStep(TestUtil.FileStep(FileOp.Delete, "OutputFile", null), TestUtil.NewContext("", Plain("out.mpg"))));
            Assert.False(File.Exists(file));
            Assert.False(File.Exists(Path.Combine(_dir, "out.mpg")));
        }

        private static Hashtable ShowContext(string file)
        {
            // The metadata holds the title "Show", the episode "Pilot" and a broadcast time. The
            // default AdvancedFileRename pattern reads these keys.
            return TestUtil.NewContext(file, "out.mpg", "Title", "Show", "WM/SubTitle", "Pilot", "WM/MediaOriginalBroadcastDateTime", "2008-03-14T20:00:00");
        }

        [Fact]
        public void AdvancedFileRenameHandlesATakenNameByItsChoice()
        {
            string taken = Plain("Show - Pilot.mpg", "taken");
            AdvancedFileRename rename = new AdvancedFileRename();
            rename.ContextFile = "InputFile";
            rename.NamePattern = "%Title% - %WM/SubTitle%";

            Hashtable c = ShowContext(Plain("one.mpg", "one"));
            Assert.True(TestUtil.RunStep(rename, c));
            // Left at its default choice, a rename onto a taken name appends a 36-character Guid.
            // The content proves the file itself was moved.
            Assert.Matches(@"Show - Pilot - [0-9a-f-]{36}\.mpg$", (string)c["InputFile"]);
            Assert.Equal("one", File.ReadAllText((string)c["InputFile"]));

            rename.WhenFileExists = IfFileExists.AppendShowDate;
            c = ShowContext(Plain("two.mpg", "two"));
            Assert.True(TestUtil.RunStep(rename, c));
            // AppendShowDate adds the broadcast day instead, and the file already holding the name
            // is not touched.
            Assert.Equal("two", File.ReadAllText(Path.Combine(_dir, "Show - Pilot - 2008-03-14.mpg")));
            Assert.Equal("taken", File.ReadAllText(taken));

            rename.WhenFileExists = IfFileExists.Overwrite;
            c = ShowContext(Plain("three.mpg", "three"));
            Assert.True(TestUtil.RunStep(rename, c));
            // Overwrite replaces the taken file's content, and InputFile now names that path.
            Assert.Equal("three", File.ReadAllText(taken));
            Assert.Equal(taken, c["InputFile"]);
            // run again on the file it named: the file stays
            Assert.True(TestUtil.RunStep(rename, c));
            Assert.Equal("three", File.ReadAllText(taken));
        }

        [Fact]
        public void AdvancedFileRenameDropsAnEmptyPartAndFailsWithoutAUsableValue()
        {
            AdvancedFileRename rename = new AdvancedFileRename();
            rename.ContextFile = "InputFile";
            string file = Plain("rec.mpg");
            Hashtable c = ShowContext(file);
            string log;

            rename.NamePattern = "%Nope% - %Other%";
            // Neither key exists, so no part has a value and the step fails with the metadata
            // message.
            Assert.False(TestUtil.RunStep(rename, c, out log));
            Assert.Contains("No valid metadata matches found", log);
            rename.NamePattern = "%Title% %AirDate%";
            ((Hashtable)c["MetaData"])["AirDate"] = new Wellenor.Common.MetadataItem("AirDate", "14.03.2008", DirectShowLib.SBE.MetadataItemType.String);
            // An AirDate value in this dotted form gives no usable part. The step fails and leaves
            // the file and the context entry as they were.
            Assert.False(TestUtil.RunStep(rename, c));
            Assert.True(File.Exists(file));
            Assert.Equal(file, c["InputFile"]);

            // the default pattern with an empty episode: the "- -" left is collapsed
            rename.NamePattern = "%Title% - %WM/SubTitle% - %WM/MediaOriginalBroadcastDateTime%";
            ((Hashtable)c["MetaData"])["WM/SubTitle"] = new Wellenor.Common.MetadataItem("WM/SubTitle", "", DirectShowLib.SBE.MetadataItemType.String);
            // The empty episode would leave " -  - " between title and day. It collapses to a
            // single " - ", giving "Show - <day>.mpg".
            Assert.True(TestUtil.RunStep(rename, c));
            Assert.Equal(Path.Combine(_dir, "Show - 2008-03-14.mpg"), c["InputFile"]);
        }

        [Fact]
        public void RenameFileJoinsThePartsItHasAndHandlesATakenName()
        {
            RenameFile rename = new RenameFile();
            rename.ContextFile = "InputFile";
            Hashtable c = ShowContext(Plain("one.mpg", "one"));
            ((Hashtable)c["MetaData"]).Remove("Title");
            Assert.True(TestUtil.RunStep(rename, c));
            Assert.Equal(Path.Combine(_dir, "Pilot.mpg"), c["InputFile"]);

            string taken = Plain("Show - Pilot.mpg", "taken");
            rename.WhenFileExists = IfFileExists.AppendShowDate;
            c = ShowContext(Plain("two.mpg", "two"));
            Assert.True(TestUtil.RunStep(rename, c));
            Assert.Equal("two", File.ReadAllText(Path.Combine(_dir, "Show - Pilot - 2008-03-14.mpg")));

            rename.WhenFileExists = IfFileExists.Overwrite;
            c = ShowContext(Plain("three.mpg", "three"));
            Assert.True(TestUtil.RunStep(rename, c));
            Assert.Equal("three", File.ReadAllText(taken));
            Assert.True(TestUtil.RunStep(rename, c));
            Assert.Equal("three", File.ReadAllText(taken));

            rename.WhenFileExists = IfFileExists.AppendGuid;
            c = ShowContext(Plain("four.mpg", "four"));
            Assert.True(TestUtil.RunStep(rename, c));
            Assert.Matches(@"Show - Pilot - [0-9a-f-]{36}\.mpg$", (string)c["InputFile"]);
        }

        [Fact]
        public void RenamesOfATakenNameKeepTheTitleStripped()
        {
            Plain("NewsLate - Pilot.mpg", "taken");
            AdvancedFileRename advanced = new AdvancedFileRename();
            advanced.ContextFile = "InputFile";
            advanced.NamePattern = "%Title% - %WM/SubTitle%";
            RenameFile rename = new RenameFile();
            rename.ContextFile = "InputFile";
            rename.WhenFileExists = IfFileExists.AppendShowDate;
            // Each run gets a fresh rec.mpg whose title "News/Late" loses its slash. The name
            // checks therefore look for "NewsLate", and the file must stay in the test folder.
            Func<BaseAction, string> run = step =>
            {
                Hashtable c = ShowContext(Plain("rec.mpg"));
                ((Hashtable)c["MetaData"])["Title"] = new MetadataItem("Title", "News/Late", DirectShowLib.SBE.MetadataItemType.String);
                Assert.True(TestUtil.RunStep(step, c));
                Assert.Equal(_dir, Path.GetDirectoryName((string)c["InputFile"]));
                return Path.GetFileName((string)c["InputFile"]);
            };
            string guid = @"^NewsLate - Pilot - [0-9a-f-]{36}\.mpg$";
            Assert.Matches(guid, run(advanced));
            Assert.Equal("NewsLate - Pilot - 2008-03-14.mpg", run(rename));
            // Frees the date-suffixed name, so the AdvancedFileRename run with AppendShowDate
            // below can take it.
            File.Delete(Path.Combine(_dir, "NewsLate - Pilot - 2008-03-14.mpg"));
            advanced.WhenFileExists = IfFileExists.AppendShowDate;
            rename.WhenFileExists = IfFileExists.AppendGuid;
            Assert.Equal("NewsLate - Pilot - 2008-03-14.mpg", run(advanced));
            Assert.Matches(guid, run(rename));
        }

        [Fact]
        public void RegexAndInputRenamesLeaveAMissingOrUnmatchedFileAndStayInItsFolder()
        {
            RenameFileWithRegex regex = new RenameFileWithRegex();
            Hashtable c = TestUtil.NewContext(Path.Combine(_dir, "gone.dvr-ms"), "out.mpg");
            // a missing file is a success that changes nothing
            Assert.True(TestUtil.RunStep(regex, c));
            Assert.Equal(Path.Combine(_dir, "gone.dvr-ms"), c["InputFile"]);
            // a taken new name fails
            string file = Plain("rec.dvr-ms");
            Plain("rec.wmv");
            c["InputFile"] = file;
            // The .wmv name the regex would give is already taken, so the step fails and keeps the
            // file.
            Assert.False(TestUtil.RunStep(regex, c));
            Assert.True(File.Exists(file));

            RenameInputFile amp = new RenameInputFile();
            c["InputFile"] = file;
            // The name has no "&", so the step succeeds without a change.
            Assert.True(TestUtil.RunStep(amp, c));
            Assert.Equal(file, c["InputFile"]);
            c["InputFile"] = Path.Combine(_dir, "Tom & Jerry.mpg");
            // Unlike the regex rename, RenameInputFile fails on a missing file.
            Assert.False(TestUtil.RunStep(amp, c));
            // the name changes, not the folder
            string inFolder = Plain(Path.Combine("Tom & Co", "Tom & Jerry.mpg"));
            c["InputFile"] = inFolder;
            string log;
            Assert.True(TestUtil.RunStep(amp, c, out log), log);
            // Only the file name is rewritten. The "&" in the folder name stays as it is.
            Assert.Equal(Path.Combine(_dir, "Tom & Co", "Tom And Jerry.mpg"), c["InputFile"]);
        }

        [Fact]
        public void ReplaceSageTvFileKeepsTheRecordingWhenTheOutputIsMissing()
        {
            string rec = Plain("show.mpg", "recording");
            Plain("show.edl");
            Plain("show.log");
            ReplaceSageTvFile replace = new ReplaceSageTvFile();
            replace.DestinationPath = Path.Combine(_dir, "dest");
            replace.CleanupExt = ".edl,.log";
            Hashtable c = TestUtil.NewContext(rec, Path.Combine(_dir, "none.avi"));
            // The output file is missing, so the step fails before touching anything. The
            // recording and its sidecars stay, even though the destination folder does not exist
            // yet.
            Assert.False(TestUtil.RunStep(replace, c));
            Assert.Equal("recording", File.ReadAllText(rec));
            Assert.True(File.Exists(Path.Combine(_dir, "show.edl")));

            Directory.CreateDirectory(replace.DestinationPath);
            c["OutputFile"] = Plain("out.mkv", "converted");
            Assert.True(TestUtil.RunStep(replace, c));
            // The result keeps the recording's base name and takes the output's extension. The
            // sidecars listed in CleanupExt are removed from the recording's folder.
            Assert.Equal("converted", File.ReadAllText(Path.Combine(replace.DestinationPath, "show.mkv")));
            Assert.False(File.Exists(rec));
            Assert.False(File.Exists(Path.Combine(_dir, "show.edl")));
            Assert.False(File.Exists(Path.Combine(_dir, "show.log")));
        }
    }
}
