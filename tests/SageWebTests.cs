/*
 * Tests metadata lookup through the web server named in Settings (UseSageWebserver, SageServer)
 * and the RescanSageMediaLibrary step, against a Python server script from the repository's stubs
 * folder running on loopback. StartSage launches the script with _kept as its data folder. Keep
 * writes the xml answer for a file name there, and Commands reads back the commands.log the script
 * appends to. Tags runs lows.GetMetaTags with console output muted and hands back what lows
 * captured. Dispose kills the server if it is still running, then resets shared state and deletes
 * both folders.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Wellenor.Common;
using Wellenor.Common.DVRMSFileWatcher;
using Wellenor.Plugins;
using Xunit;

namespace Wellenor.Tests
{
    /// <summary>
    /// Metadata from the SageTV web interface and its library rescan, against the stand-in
    /// stubs/sagetv/sagetv.py on loopback.
    /// </summary>
    public class SageWebTests : IDisposable
    {
        private string _dir = TestUtil.NewFolder();
        /// <summary>
        /// Data folder passed to the script: it holds the per-file xml answers written by Keep and
        /// the commands.log read by Commands.
        /// </summary>
        private string _kept = TestUtil.NewFolder();
        private string _watcherSettings = Path.Combine(TestUtil.InstallDir, "DVRMSFileWatcher.xml");
        /// <summary>
        /// Stays null in tests that never call StartSage, which is why Dispose checks for it.
        /// </summary>
        private Process _sage;
        private string _mpg;

        public SageWebTests()
        {
            TestUtil.Reset();
            _mpg = TestUtil.MakeMedia(Path.Combine(_dir, "show.mpg"), "mpg");
        }

        public void Dispose()
        {
            if (_sage != null)
            {
                if (!_sage.HasExited)
                    _sage.Kill();
                _sage.WaitForExit();
                _sage.Dispose();
            }
            TestUtil.Reset();
            File.Delete(_watcherSettings);
            Directory.Delete(_dir, true);
            Directory.Delete(_kept, true);
        }

        // Starts the stand-in on a free port and points SageServer at it.
        private Settings StartSage()
        {
            // Port 0 is passed, and the port in use is read from the script's first stdout line;
            // ReadLine blocks until that line is printed.
            ProcessStartInfo psi = new ProcessStartInfo("python3", string.Format("\"{0}\" 0 \"{1}\"",
                Path.Combine(TestUtil.RepoDir, "stubs", "sagetv", "sagetv.py"), _kept));
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            _sage = Process.Start(psi);
            // stderr is drained asynchronously so the script cannot block on a full error pipe.
            _sage.BeginErrorReadLine();
            return SageSettings(_sage.StandardOutput.ReadLine());
        }

        private static Settings SageSettings(string port)
        {
            Settings s = new Settings();
            s.UseSage = true;
            s.UseSageWebserver = true;
            s.SageServer = "http://127.0.0.1:" + port;
            return s;
        }

        /// <summary>
        /// Lets the OS pick an unused loopback port, then closes the listener so nothing answers
        /// there; this gives an unreachable SageServer.
        /// </summary>
        private static string FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port.ToString();
        }

        /// <summary>
        /// The answer is keyed by the recording's file name plus .xml: one show on channel 7
        /// lasting 3600 seconds.
        /// </summary>
        private void Keep(string fileName, string title)
        {
            File.WriteAllText(Path.Combine(_kept, fileName + ".xml"), "<sageShowInfo><showList><show><title>" + title +
                "</title><airing channelId=\"7\" startTime=\"2009-01-02T20:00:00Z\" duration=\"3600\"/></show></showList></sageShowInfo>");
        }

        /// <summary>
        /// Returns an empty string when the script never logged a command.
        /// </summary>
        private string Commands()
        {
            string log = Path.Combine(_kept, "commands.log");
            return File.Exists(log) ? File.ReadAllText(log) : string.Empty;
        }

        /// <summary>
        /// Console writing is turned off so the step's messages collect only in lows.Output. The
        /// finally block restores console output and captures the log even when GetMetaTags throws.
        /// </summary>
        private static Hashtable Tags(string file, out string log)
        {
            lows.ClearOutput();
            lows.writeToConsole = false;
            try
            {
                return lows.GetMetaTags(file, MediaInfoDetail.FileInfo);
            }
            finally
            {
                lows.writeToConsole = true;
                log = lows.Output;
            }
        }

        [Fact]
        public void GetMetaTagsFetchesTheSageMetadataAndSavesItBesideTheFile()
        {
            Keep("show.mpg", "Film");
            Settings s = StartSage();
            // SageSaveXml makes the fetched xml get written beside the recording as show.mpg.xml.
            s.SageSaveXml = true;
            TestUtil.SaveSettings(s);

            string log;
            Hashtable tags = Tags(_mpg, out log);

            Assert.Equal("Film", ((MetadataItem)tags["Title"]).Value);
            // The 3600-second duration as 100-ns ticks: 3600 × 10,000,000.
            Assert.Equal(36000000000L, ((MetadataItem)tags["Duration"]).Value);
            Assert.Equal(true, ((MetadataItem)tags["IsSageFile"]).Value);
            Assert.Contains("MetaData retrieved from", log);
            Assert.Contains("<title>Film</title>", File.ReadAllText(_mpg + ".xml"));
        }

        [Fact]
        public void AConditionOnASageKeyPicksTheProfile()
        {
            Keep("show.mpg", "Film");
            TestUtil.SaveSettings(StartSage());
            TestUtil.SaveProfile("SageShow", new DoNothing());
            // channelId Equal 7 matches the attribute of the kept airing, so the run picks
            // SageShow without being given /act.
            TestUtil.SaveCondition("Channel7", 1, "SageShow", false, CompareOperator.And, new Condition("channelId", CompareCondition.Equal, "7"));

            string output = TestUtil.Run("DVRMStoMPEG.exe", "/if=\"" + _mpg + "\"");

            Assert.Contains("\"Channel7\" is a match.", output);
            Assert.Contains("Run Profile = SageShow", output);
        }

        [Fact]
        public void RescanSageMediaLibrarySendsTheRescan()
        {
            Settings s = StartSage();
            // Sage metadata is turned off while the server address stays set, so the rescan is the
            // only work sent to the server.
            s.UseSage = false;
            TestUtil.SaveSettings(s);
            TestUtil.SaveProfile("Rescan", new RescanSageMediaLibrary());

            string output = TestUtil.RunProfile("Rescan", _mpg);

            Assert.DoesNotContain("Action did not complete successfully", output);
            // Exactly one UpdateMediaLibrary line, so the step sent its command once.
            Assert.Equal("UpdateMediaLibrary\n", Commands());
        }

        [Fact]
        public void AnUnreachableServerIsReportedAndTheRunGoesOn()
        {
            TestUtil.SaveSettings(SageSettings(FreePort()));
            RescanSageMediaLibrary rescan = new RescanSageMediaLibrary();
            // ContinueOnFail lets DoNothing run after the failed rescan.
            rescan.ContinueOnFail = true;
            TestUtil.SaveProfile("Rescan", rescan, new DoNothing());

            string output = TestUtil.RunProfile("Rescan", _mpg);

            Assert.Contains("Error retrieving metadata", output);
            Assert.Contains("MetaData could not be retrieved", output);
            Assert.Contains("Error: ", output);
            // Do Nothing printed after the error shows that the profile went on past the failed
            // step.
            Assert.True(output.IndexOf("Do Nothing") > output.IndexOf("Error: "));
            Assert.DoesNotContain("Action did not complete successfully", output);
        }

        [Fact]
        public void TheWatchersOtherExtensionsAreTriedAndALocalXmlGoesFirst()
        {
            // Only show.ts has an answer, so show.mpg can be found only through an alternate
            // extension.
            Keep("show.ts", "Film");
            Settings s = StartSage();
            s.PerformExtSubForMetaData = true;
            s.SageSaveXml = true;
            TestUtil.SaveSettings(s);
            string log;
            // without the watcher's settings only its default, *.dvr-ms, is tried
            Tags(_mpg, out log);
            Assert.Contains("Try alternate ext: .dvr-ms", log);
            Assert.Contains("MetaData could not be retrieved", log);
            Assert.Contains("Error saving xml", log);
            Assert.False(File.Exists(_mpg + ".xml"));

            FWSettings fw = new FWSettings();
            // Both ";" and "," split the patterns. The recording's own .mpg is left out, and the
            // others are tried in filter order, .dvr-ms before .ts.
            fw.WatchFilter = "*.mpg;*.dvr-ms,*.ts";
            fw.Save();
            Hashtable tags = Tags(_mpg, out log);
            Assert.DoesNotContain("Try alternate ext: .mpg", log);
            Assert.True(log.IndexOf("Try alternate ext: .dvr-ms") < log.IndexOf("Try alternate ext: .ts"));
            Assert.Equal("Film", ((MetadataItem)tags["Title"]).Value);

            // the saved xml is read and the server is not asked
            _sage.Kill();
            _sage.WaitForExit();
            File.WriteAllText(_mpg + ".xml", File.ReadAllText(_mpg + ".xml").Replace("Film", "Local"));
            tags = Tags(_mpg, out log);
            Assert.Equal("Local", ((MetadataItem)tags["Title"]).Value);
            Assert.DoesNotContain("Error retrieving", log);
        }
    }
}
