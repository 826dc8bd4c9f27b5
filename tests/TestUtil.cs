using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using DirectShowLib.SBE;
using Wellenor.Common;
using Wellenor.Plugins;
using Xunit;

// The tests share the install folder (tests/bin: settings.grd, Profiles), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Wellenor.Tests
{
    /// <summary>
    /// Runs the programs of the install folder, makes media files with ffmpeg and sets the
    /// user's settings for a test.
    /// </summary>
    public static class TestUtil
    {
        public static string InstallDir
        {
            get { return lows.AppPath; }
        }

        public static string RepoDir
        {
            get { return Path.GetFullPath(Path.Combine(InstallDir, "..", "..")); }
        }

        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "wellenor-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Runs a program of the install folder under mono and returns what it printed.
        /// </summary>
        public static string Run(string exe, string args, Action<Process> whileRunning = null)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", Path.Combine(InstallDir, exe) + " " + args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            psi.EnvironmentVariables["LD_LIBRARY_PATH"] = Path.Combine(RepoDir, "bin");
            using (Process p = Process.Start(psi))
            {
                var err = p.StandardError.ReadToEndAsync();
                var output = p.StandardOutput.ReadToEndAsync();
                if (whileRunning != null)
                    whileRunning(p);
                Assert.True(p.WaitForExit(120000), exe + " did not end");
                return output.Result + err.Result;
            }
        }

        /// <summary>
        /// Makes a short media file with ffmpeg: "asf" (what a .dvr-ms is) or "mpg".
        /// </summary>
        public static string MakeMedia(string path, string kind, string ffmpegMetadata = "", int seconds = 2)
        {
            string codecs = kind == "asf" ? "-c:v wmv2 -c:a wmav2 -f asf" : "-c:v mpeg2video -c:a mp2 -f vob";
            ProcessStartInfo psi = new ProcessStartInfo("ffmpeg", string.Format(
                "-y -v error -f lavfi -i testsrc=d={3}:s=320x240:r=25 -f lavfi -i sine=d={3} {0} {1} \"{2}\"", ffmpegMetadata, codecs, path, seconds));
            psi.UseShellExecute = false;
            using (Process p = Process.Start(psi))
                p.WaitForExit();
            Assert.True(File.Exists(path), "ffmpeg made no " + path);
            return path;
        }

        public static void SaveCondition(string name, int ordinal, string profile, bool continueOnMatch, CompareOperator op, params Condition[] conditions)
        {
            ConditionDefinition cd = new ConditionDefinition();
            cd.Name = name;
            cd.Description = name;
            cd.Ordinal = ordinal;
            cd.ProfileName = profile;
            cd.ContinueOnMatch = continueOnMatch;
            cd.Operator = op;
            foreach (Condition c in conditions)
                cd.CC.Add(c);
            lows.SaveConditionProfile(cd);
        }

        /// <summary>
        /// A ChangeContextValue step that puts the source value, with find replaced, under newKey.
        /// </summary>
        public static ChangeContextValue SetContext(string source, string find, string replace, string newKey)
        {
            ChangeContextValue ccv = new ChangeContextValue();
            ccv.SourceContext = source;
            ccv.FindRegex = find;
            ccv.ReplaceRegex = replace;
            ccv.CreateNewContext = true;
            ccv.NewContextName = newKey;
            return ccv;
        }

        public static FileOperation FileStep(FileOp op, string contextFile, string destination, bool continueOnFail = false, int ordinal = 0)
        {
            FileOperation fo = new FileOperation();
            fo.WhatOperation = op;
            fo.ContextFile = contextFile;
            fo.DestinationPath = destination;
            fo.ContinueOnFail = continueOnFail;
            fo.Ordinal = ordinal;
            return fo;
        }

        /// <summary>
        /// Saves a profile of the given steps; a step whose Ordinal is 0 gets its place (1, 2, ...).
        /// </summary>
        public static void SaveProfile(string name, params BaseAction[] steps)
        {
            ActionCollection ac = new ActionCollection();
            ac.Name = name;
            for (int i = 0; i < steps.Length; i++)
            {
                if (steps[i].Ordinal == 0)
                    steps[i].Ordinal = i + 1;
                ac.Add(steps[i]);
            }
            lows.SaveProfile(ac);
        }

        /// <summary>
        /// Runs DVRMStoMPEG.exe on a file with a profile named by /act=.
        /// </summary>
        public static string RunProfile(string profile, string inputFile, string moreArgs = "", Action<Process> whileRunning = null)
        {
            return Run("DVRMStoMPEG.exe", string.Format("/if=\"{0}\" /act={1} {2}", inputFile, profile, moreArgs), whileRunning);
        }

        /// <summary>
        /// Like Run, but keeps each line printed with the time it came.
        /// </summary>
        public static List<KeyValuePair<DateTime, string>> RunTimed(string exe, string args)
        {
            List<KeyValuePair<DateTime, string>> lines = new List<KeyValuePair<DateTime, string>>();
            ProcessStartInfo psi = new ProcessStartInfo("mono", Path.Combine(InstallDir, exe) + " " + args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            psi.EnvironmentVariables["LD_LIBRARY_PATH"] = Path.Combine(RepoDir, "bin");
            using (Process p = new Process())
            {
                p.StartInfo = psi;
                p.OutputDataReceived += (s, e) =>
                {
                    if (e.Data != null)
                        lock (lines)
                            lines.Add(new KeyValuePair<DateTime, string>(DateTime.Now, e.Data));
                };
                p.Start();
                p.BeginOutputReadLine();
                Assert.True(p.WaitForExit(120000), exe + " did not end");
                p.WaitForExit();
            }
            return lines;
        }

        /// <summary>
        /// A Context as DVRMStoMPEG.exe makes it, with String metadata from key/value pairs.
        /// </summary>
        public static Hashtable NewContext(string inputFile, string outputFile, params string[] metaKeyValues)
        {
            Hashtable meta = new Hashtable();
            for (int i = 0; i + 1 < metaKeyValues.Length; i += 2)
                meta[metaKeyValues[i]] = new MetadataItem(metaKeyValues[i], metaKeyValues[i + 1], MetadataItemType.String);
            Hashtable context = new Hashtable();
            context["HideProgress"] = false;
            context["Debug"] = false;
            context["InputFile"] = inputFile;
            context["OutputFile"] = outputFile;
            context["MetaData"] = meta;
            return context;
        }

        /// <summary>
        /// Runs one step in this process with BaseActionRunner and says whether it succeeded;
        /// what it logged is returned in log.
        /// </summary>
        public static bool RunStep(BaseAction step, Hashtable context, out string log)
        {
            step.Context = context;
            lows.ClearOutput();
            lows.writeToConsole = false;
            try
            {
                new BaseActionRunner(step).Run();
            }
            finally
            {
                lows.writeToConsole = true;
                log = lows.Output;
            }
            return (bool)typeof(BaseAction).GetProperty("Success", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(step, null);
        }

        public static bool RunStep(BaseAction step, Hashtable context)
        {
            string log;
            return RunStep(step, context, out log);
        }

        /// <summary>
        /// Writes the Sage show info "&lt;file&gt;.xml" beside a recording (read with UseSage): one
        /// airing with a UTC start and a duration in seconds.
        /// </summary>
        public static void WriteSageXml(string recording, string title, DateTime startUtc, int durationSeconds)
        {
            File.WriteAllText(recording + ".xml", string.Format(
                "<sageShowInfo><showList><show><title>{0}</title><airing channelId=\"7\" startTime=\"{1}\" duration=\"{2}\"/>" +
                "</show></showList></sageShowInfo>", title, startUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture), durationSeconds));
        }

        /// <summary>
        /// The README's step for the programs that actions start, done for the tests' install
        /// folder: links under Applications to Debian's ffmpeg and to the launchers of
        /// stubs/applications (mencoder, comskip), and the ComXml and Temp folders.
        /// </summary>
        public static void LinkApplications()
        {
            string apps = Path.Combine(InstallDir, "Applications");
            string launchers = Path.Combine(RepoDir, "stubs", "applications");
            string[][] links =
            {
                new[] { "/usr/bin/ffmpeg", "Ffmpeg/ffmpeg_MPGMUX.exe" },
                new[] { "/usr/bin/ffmpeg", "ConvertFfmpeg/Ffmpeg.exe" },
                new[] { Path.Combine(launchers, "Mencoder.exe"), "Mencoder/Mencoder.exe" },
                new[] { Path.Combine(launchers, "comskip.exe"), "comskip.exe" },
            };
            foreach (string[] link in links)
            {
                string path = Path.Combine(apps, link[1]);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (Process p = Process.Start("ln", string.Format("-sfn \"{0}\" \"{1}\"", link[0], path)))
                    p.WaitForExit();
            }
            Directory.CreateDirectory(Path.Combine(InstallDir, "ComXml"));
            Directory.CreateDirectory(Path.Combine(InstallDir, "Temp"));
        }

        public static void SaveSettings(Settings s)
        {
            BaseSettings.SerializeXml(Path.Combine(InstallDir, "settings.grd"), s);
        }

        /// <summary>
        /// Back to the defaults: no settings file, no profiles.
        /// </summary>
        public static void Reset()
        {
            File.Delete(Path.Combine(InstallDir, "settings.grd"));
            foreach (string f in Directory.GetFiles(Settings.ProfilePath))
                File.Delete(f);
        }
    }
}
