using System;
using System.Diagnostics;
using System.IO;
using Wellenor.Common;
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
        public static string MakeMedia(string path, string kind, string ffmpegMetadata = "")
        {
            string codecs = kind == "asf" ? "-c:v wmv2 -c:a wmav2 -f asf" : "-c:v mpeg2video -c:a mp2 -f vob";
            ProcessStartInfo psi = new ProcessStartInfo("ffmpeg", string.Format(
                "-y -v error -f lavfi -i testsrc=d=2:s=320x240:r=25 -f lavfi -i sine=d=2 {0} {1} \"{2}\"", ffmpegMetadata, codecs, path));
            psi.UseShellExecute = false;
            using (Process p = Process.Start(psi))
                p.WaitForExit();
            Assert.True(File.Exists(path), "ffmpeg made no " + path);
            return path;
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
