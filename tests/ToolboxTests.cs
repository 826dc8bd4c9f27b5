/*
 * Runs DVRMSToolbox.exe over a processing folder of recordings that carry a title tag. Conditions
 * on Title choose a profile per file. The tests check the printed context values and
 * ProcessedFiles.log, the list of handled files that makes a later run skip them. Other tests run
 * the executable's installer action through InstallUtil.exe under mono, with the registry held in
 * a folder via MONO_REGISTRY_PATH, ProgramFiles pointed at the test folder and a CACLS.EXE script
 * first on PATH. They then read back registry values, the saved Settings and folder modes via
 * stat. The constructor and Dispose delete the processed log so that one test's entries never make
 * another skip its files.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using Wellenor.Common;
using Wellenor.Plugins;
using Xunit;

namespace Wellenor.Tests
{
    /// <summary>
    /// DVRMSToolbox.exe on a folder of recordings, and its installer action CACLS run by an
    /// installutil host.
    /// </summary>
    public class ToolboxTests : IDisposable
    {
        /// <summary>
        /// Holds the recordings, the out folder, the registry folder and the ProgramFiles tree of
        /// the installer tests.
        /// </summary>
        private string _dir = TestUtil.NewFolder();

        public ToolboxTests()
        {
            TestUtil.Reset();
            File.Delete(ProcessedLog);
        }

        public void Dispose()
        {
            TestUtil.Reset();
            File.Delete(ProcessedLog);
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Shared by every test because it lives in the install folder, so each test clears it
        /// before and after.
        /// </summary>
        private static string ProcessedLog
        {
            get { return Path.Combine(TestUtil.InstallDir, "ProcessedFiles.log"); }
        }

        /// <summary>
        /// Makes an asf file whose title tag is what the conditions test; callers choose the
        /// .dvr-ms names.
        /// </summary>
        private string Recording(string name, string title)
        {
            return TestUtil.MakeMedia(Path.Combine(_dir, name), "asf", "-metadata title=\"" + title + "\"");
        }

        /// <summary>
        /// The condition sends a file to profile when its Title contains titleContains; ordinal
        /// orders the conditions.
        /// </summary>
        private static void SaveCondition(string name, int ordinal, string profile, string titleContains)
        {
            TestUtil.SaveCondition(name, ordinal, profile, false, CompareOperator.And, new Condition("Title", CompareCondition.Contains, titleContains));
        }

        /// <summary>
        /// A step that logs Context[key] as: Context["key"] = value.
        /// </summary>
        private static ChangeContextValue Show(string key)
        {
            ChangeContextValue step = new ChangeContextValue();
            step.SourceContext = key;
            step.CreateNewContext = true;
            step.NewContextName = "Shown" + key;
            return step;
        }

        /// <summary>
        /// A step that fails: the OutputFile of the toolbox does not exist yet.
        /// </summary>
        private FileOperation OutputExists(bool continueOnFail)
        {
            FileOperation step = new FileOperation();
            step.WhatOperation = FileOp.Exists;
            step.DestinationPath = _dir;
            step.ContinueOnFail = continueOnFail;
            return step;
        }

        private string Toolbox(string args)
        {
            return TestUtil.Run("DVRMSToolbox.exe", args);
        }

        /// <summary>
        /// The log is an xml-serialized StringCollection; sorting makes comparisons independent of
        /// processing order.
        /// </summary>
        private static string[] Processed()
        {
            return ((StringCollection)BaseSettings.DeserializeXml(ProcessedLog, typeof(StringCollection))).Cast<string>().OrderBy(f => f).ToArray();
        }

        [Fact]
        public void HelpIsPrintedWithoutArgumentsAndForQuestionMark()
        {
            // Both empty arguments and /? must print the usage text and must not complain about a
            // missing folder.
            foreach (string args in new[] { "", "/?" })
            {
                string output = Toolbox(args);
                Assert.Contains("/pd=", output);
                Assert.Contains("Specfies the directory which will be scaned", output);
                Assert.DoesNotContain("does not exist", output);
            }
        }

        [Fact]
        public void EachRecordingRunsTheFirstMatchingProfileAndIsSkippedOnTheNextRun()
        {
            string news = Recording("news.dvr-ms", "Evening News");
            string film = Recording("film.dvr-ms", "Film");
            // Not a .dvr-ms, so the scan never names it, as the DoesNotContain below checks.
            TestUtil.MakeMedia(Path.Combine(_dir, "other.mpg"), "mpg");
            string od = Directory.CreateDirectory(Path.Combine(_dir, "out")).FullName;
            TestUtil.SaveProfile("NewsProfile", Show("OutputFile"), Show("HideProgress"), new DoNothing());
            TestUtil.SaveProfile("Second", Show("InputFile"));
            // Lowercase "news" still matches "Evening News", so this Contains ignores case. The
            // ordinal-2 AlsoNews match for the same file never runs its profile.
            SaveCondition("News", 1, "NewsProfile", "news");
            SaveCondition("AlsoNews", 2, "Second", "News");
            string args = string.Format("/pd=\"{0}\" /od=\"{1}\"", _dir, od);

            string output = Toolbox(args);

            // The output name is the input's base name plus _tooled with the same extension,
            // placed in /od.
            Assert.Contains("Context[\"OutputFile\"] = " + Path.Combine(od, "news_tooled.dvr-ms"), output);
            Assert.Contains("Context[\"HideProgress\"] = False", output);
            Assert.Contains(news + " Processed.", output);
            Assert.DoesNotContain("Context[\"InputFile\"]", output);
            // The film matches no condition, so it is skipped and not logged, and the next run
            // looks at it again.
            Assert.Contains(film + " Skipped.", output);
            Assert.DoesNotContain("other.mpg", output);
            Assert.Equal(new[] { news }, Processed());

            output = Toolbox(args);

            // On the second run news is still listed but its profile no longer runs, because the
            // log names it.
            Assert.Contains("FileName = " + news, output);
            Assert.DoesNotContain("Context[\"OutputFile\"]", output);
            Assert.DoesNotContain(news + " Processed.", output);
            Assert.Contains(film + " Skipped.", output);
            Assert.Equal(new[] { news }, Processed());
        }

        [Fact]
        public void WithoutOdTheOutputIsBesideTheInputAndThePriorityComesFromPOrTheSettings()
        {
            string news = Recording("news.dvr-ms", "News");
            TestUtil.SaveProfile("NewsProfile", Show("OutputFile"), Show("HideProgress"));
            SaveCondition("News", 1, "NewsProfile", "News");
            Settings s = new Settings();
            s.DefaultPriority = ProcessPriorityClass.BelowNormal;
            // Without /p, the priority comes from DefaultPriority in the saved settings.
            TestUtil.SaveSettings(s);

            string output = Toolbox(string.Format("/pd=\"{0}\" /hideprogress", _dir));

            Assert.Contains("Setting Priority = BelowNormal", output);
            // Without /od, the output goes beside the input.
            Assert.Contains("Context[\"OutputFile\"] = " + Path.Combine(_dir, "news_tooled.dvr-ms"), output);
            Assert.Contains("Context[\"HideProgress\"] = True", output);

            // /p takes the numeric ProcessPriorityClass value: 64 is Idle and 32768 is
            // AboveNormal. The log is deleted each time so news is processed again.
            foreach (string p in new[] { "64", "32768" })
            {
                File.Delete(ProcessedLog);
                output = Toolbox(string.Format("/pd=\"{0}\" /p={1}", _dir, p));
                Assert.Contains("Setting Priority = " + (p == "64" ? "Idle" : "AboveNormal"), output);
                Assert.Contains(news + " Processed.", output);
            }
        }

        [Fact]
        public void AFailedOrMissingProfileIsReportedAndTheFileIsNotRetried()
        {
            string fails = Recording("fails.dvr-ms", "Fails");
            string goesOn = Recording("goeson.dvr-ms", "GoesOn");
            string missing = Recording("missing.dvr-ms", "Missing");
            // The failing Exists check stops this profile before Show("InputFile") can print.
            TestUtil.SaveProfile("Fails", OutputExists(false), Show("InputFile"));
            // Here the same failure is passed over, so DoNothing runs and the file counts as
            // processed.
            TestUtil.SaveProfile("GoesOn", OutputExists(true), new DoNothing());
            SaveCondition("Fails", 1, "Fails", "Fails");
            SaveCondition("GoesOn", 2, "GoesOn", "GoesOn");
            // The profile this condition names was never saved.
            SaveCondition("Missing", 3, "NoSuchProfile", "Missing");
            string args = string.Format("/pd=\"{0}\"", _dir);

            string output = Toolbox(args);

            Assert.Contains(Path.Combine(_dir, "fails_tooled.dvr-ms") + " does not exist", output);
            Assert.DoesNotContain("Context[\"InputFile\"]", output);
            Assert.Contains("Error processing file " + fails, output);
            Assert.Contains(fails + " Skipped.", output);
            Assert.Contains(goesOn + " Processed.", output);
            Assert.Contains("Profile - \"NoSuchProfile\" not found", output);
            Assert.Contains(missing + " Skipped.", output);
            // All three are logged, the failed and missing ones too, so the second run retries
            // none of them.
            Assert.Equal(new[] { fails, goesOn, missing }.OrderBy(f => f), Processed());

            output = Toolbox(args);

            Assert.DoesNotContain("Error processing file", output);
            Assert.DoesNotContain("not found", output);
        }

        [Fact]
        public void AMissingProcessingOrOutputFolderIsReported()
        {
            string none = Path.Combine(_dir, "none");

            // A /pd naming a missing folder and a /pd left out both print the same message.
            Assert.Contains("Processing Directory (/pd) must be specified. does not exist", Toolbox("/pd=\"" + none + "\""));
            Assert.Contains("Processing Directory (/pd) must be specified. does not exist", Toolbox("/od=\"" + _dir + "\""));
            Assert.Contains("Output Directory (/od) must be specified. does not exist", Toolbox(string.Format("/pd=\"{0}\" /od=\"{1}\"", _dir, none)));
            // No log is written when the folders are bad.
            Assert.False(File.Exists(ProcessedLog));
        }

        /// <summary>
        /// Makes the key HKLM\Software\Dragon Global\ShowAnalyzer in Mono's emulated registry at
        /// registry (MONO_REGISTRY_PATH), which keeps a key as a folder of lower case name.
        /// </summary>
        private static void CreateShowAnalyzerKey(string registry)
        {
            Directory.CreateDirectory(Path.Combine(registry, "LocalMachine", "software", "dragon global", "showanalyzer"));
        }

        private static string ShowAnalyzerValue(string registry, string name)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(registry, "LocalMachine", "software", "dragon global", "showanalyzer", "values.xml"));
            // values.xml holds one value element per registry value, found by its name attribute.
            return doc.SelectSingleNode("/values/value[@name='" + name + "']").InnerText;
        }

        /// <summary>
        /// The install folder as /TD= takes it: with a trailing separator.
        /// </summary>
        private static string TargetDir
        {
            get { return TestUtil.InstallDir.TrimEnd('/') + "/"; }
        }

        /// <summary>
        /// Runs the installutil host on DVRMSToolbox.exe as the README says, with ProgramFiles at
        /// this test's folder and the CACLS.EXE stand-in on PATH.
        /// </summary>
        private string Install(string registry, string args)
        {
            // Runs InstallUtil.exe from the install folder under mono, with the given switches
            // before the target DVRMSToolbox.exe.
            ProcessStartInfo psi = new ProcessStartInfo("mono", string.Format("\"{0}\" {1} \"{2}\"",
                Path.Combine(TestUtil.InstallDir, "InstallUtil.exe"), args, Path.Combine(TestUtil.InstallDir, "DVRMSToolbox.exe")));
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            // MONO_IOMAP=all lets paths with backslashes or another case resolve on Linux.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            psi.EnvironmentVariables["ProgramFiles"] = _dir;
            psi.EnvironmentVariables["PATH"] = Path.Combine(TestUtil.RepoDir, "stubs", "cacls") + ":" + Environment.GetEnvironmentVariable("PATH");
            using (Process p = Process.Start(psi))
            {
                // stderr is read asynchronously while stdout is read to its end, so neither pipe
                // fills and stalls the child; the 60 s wait then bounds the run.
                var err = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(60000), "InstallUtil.exe did not end");
                return output + err.Result;
            }
        }

        /// <summary>
        /// stat -c %a prints the octal permission bits, such as 755.
        /// </summary>
        private static string Mode(string path)
        {
            ProcessStartInfo psi = new ProcessStartInfo("stat", "-c %a \"" + path + "\"");
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            using (Process p = Process.Start(psi))
            {
                string mode = p.StandardOutput.ReadToEnd().Trim();
                p.WaitForExit();
                return mode;
            }
        }

        private static void SetMode(string path, string mode)
        {
            using (Process p = Process.Start("chmod", mode + " \"" + path + "\""))
                p.WaitForExit();
        }

        [Fact]
        public void TheInstallerWritesTheShowAnalyzerKeyTheSettingsAndTheFolderRights()
        {
            string registry = Path.Combine(_dir, "registry");
            CreateShowAnalyzerKey(registry);
            string saSettings = Directory.CreateDirectory(Path.Combine(_dir, "Dragon Global", "ShowAnalyzer", "Settings")).FullName;
            // Both folders start at 755, so finding 777 afterwards shows that the installer
            // widened them.
            SetMode(saSettings, "755");
            SetMode(TestUtil.InstallDir, "755");
            Settings before = new Settings();
            // A TempDirectory outside the install folder and a MaxWait of 7 are saved before the
            // install.
            before.TempDirectory = "/elsewhere/Temp";
            before.MaxWait = 7;
            TestUtil.SaveSettings(before);

            string output = Install(registry, "/TD=" + TargetDir + " /CP=1");

            Assert.Contains("The Install phase completed successfully.", output);
            // The installer joins the key's path with a backslash, so the expected value keeps
            // that separator.
            string sa = Path.Combine(_dir, "Dragon Global\\ShowAnalyzer");
            Assert.Equal(sa, ShowAnalyzerValue(registry, "DLL"));
            Assert.Equal(sa, ShowAnalyzerValue(registry, "Path"));
            Assert.Equal(Path.Combine(sa, "Settings"), ShowAnalyzerValue(registry, "Settings"));
            Settings after = Settings.Load();
            // The saved TempDirectory was replaced by one under the install folder.
            Assert.Equal(Path.Combine(TestUtil.InstallDir, "Temp"), after.TempDirectory);
            Assert.Equal(Path.Combine(TestUtil.InstallDir, "Templates"), after.TemplatesDirectory);
            Assert.Equal("777", Mode(saSettings));
            Assert.Equal("777", Mode(TestUtil.InstallDir));
        }

        [Fact]
        public void WithoutCpOneTheInstallFolderKeepsItsRights()
        {
            string registry = Path.Combine(_dir, "registry");
            CreateShowAnalyzerKey(registry);
            string saSettings = Directory.CreateDirectory(Path.Combine(_dir, "Dragon Global", "ShowAnalyzer", "Settings")).FullName;
            string target = Directory.CreateDirectory(Path.Combine(_dir, "target")).FullName;
            SetMode(saSettings, "755");
            SetMode(target, "755");

            // With /CP=0 and a separate target, settings.grd is still written there but the target
            // keeps 755, while the other settings folder still becomes 777.
            string output = Install(registry, "/TD=" + target + "/ /CP=0");

            Assert.Contains("The Install phase completed successfully.", output);
            Assert.True(File.Exists(Path.Combine(target, "settings.grd")));
            Assert.Equal("777", Mode(saSettings));
            Assert.Equal("755", Mode(target));
        }

        [Fact]
        public void TheInstallFailsWithoutTheShowAnalyzerKeyOrTheTargetDirectory()
        {
            string registry = Path.Combine(_dir, "registry");
            string settingsFile = Path.Combine(TestUtil.InstallDir, "settings.grd");

            // The registry key was never created, so the install fails before writing
            // settings.grd.
            string output = Install(registry, "/TD=" + TargetDir + " /CP=1");

            Assert.Contains("An exception occurred during the Install phase.", output);
            Assert.Contains("InstallException: Could not populate DG Reg.", output);
            Assert.False(File.Exists(settingsFile));

            CreateShowAnalyzerKey(registry);
            // With the key now present but no /TD, the install fails on the missing target
            // instead.
            output = Install(registry, "/CP=1");

            Assert.Contains("InstallException: Target Directory not specified.", output);
            Assert.False(File.Exists(settingsFile));
        }
    }
}
