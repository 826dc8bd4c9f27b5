/*
 * Drives the actions that leave the process, each through a saved one-step profile run by
 * TestUtil.RunProfile. CopyToPPC is checked with RAPI_DEVICE_DIR pointing at a folder that plays
 * the device. WakeOnLan sends to a UDP socket on loopback whose port is written into the settings.
 * RemoteProcessRequest talks to a Python service on loopback that logs accepted requests into the
 * test folder, as well as to a closed port and to a listener that never answers.
 * MPEG2FileInformation reads a clip made by ffmpeg, and API.WritePrivateProfileString writes an
 * ini file. Each test gets its own folder, and Dispose clears the environment variable so no later
 * test sees a device.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Wellenor.Common;
using Wellenor.Plugins;
using Xunit;

namespace Wellenor.Tests
{
    /// <summary>
    /// The actions that reach a device, the network or a native library: CopyToPPC (RAPI),
    /// WakeOnLan, RemoteProcessRequest, and MPEG2FileInformation and API.WritePrivateProfileString
    /// of Wellenor.Common.
    /// </summary>
    public class DeviceNetworkNativeTests : IDisposable
    {
        private string _dir = TestUtil.NewFolder();

        public DeviceNetworkNativeTests()
        {
            TestUtil.Reset();
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("RAPI_DEVICE_DIR", null);
            TestUtil.Reset();
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// ContextFile names the Context entry whose file is copied ("InputFile" or "OutputFile").
        /// The timeout is a string, and "1" is treated as one second by the test below.
        /// </summary>
        private static CopyToPPC CopyStep(string contextFile, string timeout)
        {
            CopyToPPC step = new CopyToPPC();
            step.ContextFile = contextFile;
            step.ConnectionTimeout = timeout;
            return step;
        }

        [Fact]
        public void CopyToPPCCopiesTheFileToTheStorageCardWithProgress()
        {
            string device = Path.Combine(_dir, "device");
            Directory.CreateDirectory(Path.Combine(device, "Storage Card"));
            // The copy is expected in the "Storage Card" folder under this path, under the same
            // file name.
            Environment.SetEnvironmentVariable("RAPI_DEVICE_DIR", device);
            // 70000 bytes from a seeded Random, so the content is the same on every run. Progress
            // of 46.81% and 93.62% matches 32768 and 65536 bytes out of 70000, that is, a copy in
            // 32768-byte blocks.
            byte[] data = new byte[70000];
            new Random(7).NextBytes(data);
            string src = Path.Combine(_dir, "show.mpg");
            File.WriteAllBytes(src, data);
            TestUtil.SaveProfile("ToPPC", CopyStep("InputFile", "10"));

            string output = TestUtil.RunProfile("ToPPC", src);

            Assert.Equal(data, File.ReadAllBytes(Path.Combine(device, "Storage Card", "show.mpg")));
            Assert.Contains("46.81%", output);
            Assert.Contains("93.62%", output);
            Assert.Contains("100%", output);
            Assert.Contains("Copy Complete", output);
            Assert.DoesNotContain("Action did not complete successfully", output);
        }

        [Fact]
        public void CopyToPPCReportsAMissingFileAndAnAbsentDevice()
        {
            string src = TestUtil.MakeMedia(Path.Combine(_dir, "show.mpg"), "mpg");
            string device = Path.Combine(_dir, "device");
            Directory.CreateDirectory(Path.Combine(device, "Storage Card"));
            Environment.SetEnvironmentVariable("RAPI_DEVICE_DIR", device);
            TestUtil.SaveProfile("ToPPC", CopyStep("OutputFile", "10"));

            // OutputFile takes the /of path, which does not exist, so the action fails and nothing
            // reaches the card.
            string output = TestUtil.RunProfile("ToPPC", src, "/of=\"" + Path.Combine(_dir, "gone.mpg") + "\"");
            Assert.Contains("Action did not complete successfully", output);
            Assert.DoesNotContain("Copy Complete", output);
            Assert.Empty(Directory.GetFiles(Path.Combine(device, "Storage Card")));

            // No device folder: no device is connected, so the connection times out.
            Environment.SetEnvironmentVariable("RAPI_DEVICE_DIR", null);
            TestUtil.SaveProfile("ToPPC", CopyStep("InputFile", "1"));
            Stopwatch watch = Stopwatch.StartNew();
            output = TestUtil.RunProfile("ToPPC", src);
            Assert.Contains("Could not connect to PPC", output);
            Assert.Contains("Action did not complete successfully", output);
            // The connection timeout is 1 s, so the whole run, including process start, must end
            // well within 8 s.
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(8), "the connection timeout of 1 s took " + watch.Elapsed);

            // The device has no storage card: the file cannot be made there.
            Environment.SetEnvironmentVariable("RAPI_DEVICE_DIR", device);
            // With the folder gone, the target file cannot be created, and the action must fail
            // without reporting completion.
            Directory.Delete(Path.Combine(device, "Storage Card"));
            output = TestUtil.RunProfile("ToPPC", src);
            Assert.Contains("Action did not complete successfully", output);
            Assert.DoesNotContain("Copy Complete", output);
        }

        /// <summary>
        /// Binding to port 0 lets the system pick a free port, which is read back and saved as the
        /// WakeOnLan target. The 5 s receive timeout makes a missing packet fail the test instead
        /// of hanging it.
        /// </summary>
        private static UdpClient ListenUdp(out int port)
        {
            UdpClient listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            listener.Client.ReceiveTimeout = 5000;
            port = ((IPEndPoint)listener.Client.LocalEndPoint).Port;
            Settings s = new Settings();
            s.WakeOnLanAddress = "127.0.0.1";
            s.WakeOnLanPort = port;
            TestUtil.SaveSettings(s);
            return listener;
        }

        private static void SaveWakeProfile(string mac)
        {
            WakeOnLan step = new WakeOnLan();
            step.WakeMac = mac;
            TestUtil.SaveProfile("Wake", step);
        }

        [Fact]
        public void WakeOnLanSendsTheMagicPacketToTheSetAddress()
        {
            string mpg = TestUtil.MakeMedia(Path.Combine(_dir, "show.mpg"), "mpg");
            int port;
            using (UdpClient listener = ListenUdp(out port))
            {
                // The separators are mixed ('-', ':' and none) and so is the hex case, so the
                // parser must ignore separators and case.
                SaveWakeProfile("00-1A:2b3C-4d:5E");

                string output = TestUtil.RunProfile("Wake", mpg);

                Assert.Contains("WOL Packet Sent", output);
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                byte[] packet = listener.Receive(ref from);
                byte[] mac = { 0x00, 0x1A, 0x2B, 0x3C, 0x4D, 0x5E };
                // A magic packet: six 0xFF bytes followed by the MAC repeated 16 times, 6 + 96 =
                // 102 bytes.
                byte[] expected = Enumerable.Repeat((byte)0xFF, 6).Concat(Enumerable.Repeat(mac, 16).SelectMany(m => m)).ToArray();
                Assert.Equal(expected, packet);
            }
        }

        [Fact]
        public void WakeOnLanReportsAMalformedMacAndSendsNothing()
        {
            string mpg = TestUtil.MakeMedia(Path.Combine(_dir, "show.mpg"), "mpg");
            int port;
            using (UdpClient listener = ListenUdp(out port))
            {
                // One address has only five bytes and the other has a non-hex 'G'. Both must be
                // rejected with the address quoted in the message.
                foreach (string mac in new[] { "00:1A:2B:3C:4D", "00:1A:2B:3C:4D:5G" })
                {
                    SaveWakeProfile(mac);

                    string output = TestUtil.RunProfile("Wake", mpg);

                    Assert.Contains("Failed to send WOL: " + mac + " is not a MAC address", output);
                    Assert.Contains("Action did not complete successfully", output);
                }
                // Nothing was sent for either address, so a receive with a short timeout throws
                // instead of returning a packet.
                listener.Client.ReceiveTimeout = 500;
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                Assert.Throws<SocketException>(() => listener.Receive(ref from));
            }
        }

        /// <summary>
        /// Starts the remote processing service's stand-in on loopback; it keeps its queue in folder.
        /// </summary>
        private static Process StartRemoteService(string folder, out int port)
        {
            // The script gets port 0 and the folder, and prints the port it listens on as its
            // first output line. ReadLine blocks until that line arrives.
            ProcessStartInfo psi = new ProcessStartInfo("python3", string.Format("\"{0}\" 0 \"{1}\"",
                Path.Combine(TestUtil.RepoDir, "stubs", "remoteservice", "remote_service.py"), folder));
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            Process p = Process.Start(psi);
            port = int.Parse(p.StandardOutput.ReadLine());
            return p;
        }

        /// <summary>
        /// Port and timeout are strings; "Archive" is the profile name sent to the service.
        /// </summary>
        private static void SaveRemoteProfile(int port, string timeout)
        {
            RemoteProcessRequest step = new RemoteProcessRequest();
            step.Host = "127.0.0.1";
            step.Port = port.ToString();
            step.RemoteProfile = "Archive";
            step.TimeOut = timeout;
            TestUtil.SaveProfile("Remote", step);
        }

        [Fact]
        public void RemoteProcessRequestReachesTheServiceWithTheNames()
        {
            string mpg = TestUtil.MakeMedia(Path.Combine(_dir, "show.mpg"), "mpg");
            string outFile = Path.Combine(_dir, "show.wmv");
            int port;
            Process service = StartRemoteService(_dir, out port);
            try
            {
                SaveRemoteProfile(port, "30");

                string output = TestUtil.RunProfile("Remote", mpg, "/of=\"" + outFile + "\"");

                Assert.Contains("Request submitted", output);
                // The service logs one tab-separated line per accepted request: input file, output
                // file and profile name.
                Assert.Equal(new[] { mpg + "\t" + outFile + "\tArchive" }, File.ReadAllLines(Path.Combine(_dir, "requests.log")));
            }
            finally
            {
                // Killed in finally, so the Python process never outlives a failed assertion.
                service.Kill();
                service.WaitForExit();
                service.Dispose();
            }
        }

        [Fact]
        public void RemoteProcessRequestReportsARefusalAClosedPortAndASilentService()
        {
            string mpg = TestUtil.MakeMedia(Path.Combine(_dir, "show.mpg"), "mpg");
            string gone = Path.Combine(_dir, "gone.mpg");
            int port;
            Process service = StartRemoteService(_dir, out port);
            try
            {
                SaveRemoteProfile(port, "30");
                // The file does not exist, so the service answers "ERROR no file" with the path.
                // The action must quote that answer and log nothing.
                string output = TestUtil.RunProfile("Remote", gone);
                Assert.Contains("Failed to submit remote process request: The remote service refused the request: ERROR no file " + gone, output);
                Assert.DoesNotContain("Request submitted", output);
                Assert.False(File.Exists(Path.Combine(_dir, "requests.log")));
            }
            finally
            {
                service.Kill();
                service.WaitForExit();
                service.Dispose();
            }

            // A closed port, then a service that takes the connection but never answers: each is
            // reported within the timeout of 2 s.
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            int closedPort = ((IPEndPoint)silent.LocalEndpoint).Port;
            silent.Stop();
            silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            try
            {
                foreach (int p in new[] { closedPort, ((IPEndPoint)silent.LocalEndpoint).Port })
                {
                    SaveRemoteProfile(p, "2");
                    Stopwatch watch = Stopwatch.StartNew();
                    string output = TestUtil.RunProfile("Remote", mpg);
                    Assert.Contains("Failed to submit remote process request", output);
                    Assert.Contains("Action did not complete successfully", output);
                    // The timeout is 2 s, and each case must be reported within 9 s.
                    Assert.True(watch.Elapsed < TimeSpan.FromSeconds(9), "port " + p + " took " + watch.Elapsed);
                }
            }
            finally
            {
                silent.Stop();
            }
        }

        [Fact]
        public void MPEG2FileInformationReadsTheSequenceHeader()
        {
            string mpg = Path.Combine(_dir, "show.mpg");
            // One second of test pattern at 720x576 and 30000/1001 frames per second, with a 16:9
            // display aspect, encoded as MPEG-2 in a VOB stream.
            Process ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", "-y -v error -f lavfi -i testsrc=d=1:s=720x576:r=30000/1001 -c:v mpeg2video -aspect 16:9 -f vob \"" + mpg + "\"") { UseShellExecute = false });
            ffmpeg.WaitForExit();

            MPEG2FileInformation info = new MPEG2FileInformation(mpg);

            Assert.Equal(720, info.Width);
            Assert.Equal(576, info.Height);
            // 30000/1001 is 29.97 to two places; the aspect ratio is the display ratio, 16/9 ≈
            // 1.778.
            Assert.Equal(29.97, info.FrameRate, 2);
            Assert.Equal(16.0 / 9, info.AspectRatio, 3);
            // A missing file throws ArgumentException naming the parameter "MPEGFile".
            ArgumentException e = Assert.Throws<ArgumentException>(() => new MPEG2FileInformation(Path.Combine(_dir, "gone.mpg")));
            Assert.Equal("MPEGFile", e.ParamName);
        }

        [Fact]
        public void WritePrivateProfileStringWritesAndRewritesKeysInTheirSections()
        {
            string ini = Path.Combine(_dir, "sub.ini");

            API.WritePrivateProfileString("Paths", "Input", "/tv/a.mpg", ini);
            API.WritePrivateProfileString("Times", "Start", "10", ini);
            // Writing Input again replaces its value in [Paths] rather than adding a second line,
            // and the sections keep the order in which they were first written.
            API.WritePrivateProfileString("Paths", "Input", "/tv/b.mpg", ini);

            Assert.Equal(new[] { "[Paths]", "Input=/tv/b.mpg", "[Times]", "Start=10" }, File.ReadAllLines(ini));
        }
    }
}
