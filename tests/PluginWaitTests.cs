/*
 * Runs the plugin steps that pause a profile (CreateTimeout, Sleep, MetadataWait, FWThrottle and
 * ChangeAffinity) in two ways. Some tests run them inside a full DVRMStoMPEG.exe run through
 * TestUtil.RunProfile and read the timings back from the printed durations. Others run a single
 * step through TestUtil.RunStep against a hand-built context Hashtable. The constructor and
 * Dispose both call TestUtil.Reset, so saved settings and profiles from one test never reach the
 * next. Dispose also deletes the test folder and the watcher settings file that FWSettings.Save
 * writes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using DirectShowLib.SBE;
using Wellenor.Common;
using Wellenor.Common.DVRMSFileWatcher;
using Wellenor.Plugins;
using Xunit;

namespace Wellenor.Tests
{
    /// <summary>
    /// The plugin steps that wait (for time, metadata or a worker) and the system steps.
    /// </summary>
    public class PluginWaitTests : IDisposable
    {
        /// <summary>
        /// Per-test folder holding the recording and, in the throttle test, the watched file;
        /// Dispose deletes it with its contents.
        /// </summary>
        private string _dir = TestUtil.NewFolder();
        /// <summary>
        /// Dispose deletes this file so that watcher settings saved by one test cannot change
        /// FWThrottle's defaults in a later one.
        /// </summary>
        private string _watcherSettings = Path.Combine(TestUtil.InstallDir, "DVRMSFileWatcher.xml");

        public PluginWaitTests()
        {
            TestUtil.Reset();
        }

        public void Dispose()
        {
            TestUtil.Reset();
            File.Delete(_watcherSettings);
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Every test that needs a real recording calls this once; the file is always show.mpg in
        /// the test folder.
        /// </summary>
        private string Recording()
        {
            return TestUtil.MakeMedia(Path.Combine(_dir, "show.mpg"), "mpg");
        }

        /// <summary>
        /// SleepTime is a string property, so the int is converted here; unit chooses what the run
        /// prints as "Sleep for 2 Seconds" or "Sleep for 2 Minutes".
        /// </summary>
        private static Sleep SleepStep(int time, TimeType unit)
        {
            Sleep sleep = new Sleep();
            sleep.SleepTime = time.ToString();
            sleep.TimeType = unit;
            return sleep;
        }

        [Fact]
        public void CreateTimeoutEndsTheProfileAtAStepStillRunningAfterItsMinutes()
        {
            string mpg = Recording();
            // The step is built from its assembly-qualified type name, and NumMinutes is set
            // through reflection as the string "1", meaning a one-minute limit.
            BaseAction timeout = BaseAction.CreateNew("Wellenor.Plugins.CreateTimeout, Wellenor.Plugins", 0);
            timeout.GetType().GetProperty("NumMinutes").SetValue(timeout, "1", null);
            // Order matters: the timeout comes first so it covers every later step. The 1-second
            // sleep ends normally, the 2-minute sleep is cut at the one-minute limit, and
            // DoNothing must never run.
            TestUtil.SaveProfile("Timeout", timeout, SleepStep(1, TimeType.Seconds), SleepStep(2, TimeType.Minutes), new DoNothing());

            bool ended = false;

            string output = TestUtil.RunProfile("Timeout", mpg, "", p =>
            {
                // the step is cut at 60 s; a process still there at 70 s is ended here
                ended = p.WaitForExit(70000);
                // A killed process leaves ended false, so the output assertions still run first
                // and the final assertion then reports the hang.
                if (!ended)
                    p.Kill();
            });

            Assert.Contains("Create a maximum action time of 1 minutes.", output);
            Assert.Contains("Sleep for 2 Minutes", output);
            // Exactly one Wake. is printed, from the 1-second sleep, because the cut 2-minute
            // sleep never wakes.
            Assert.Single(Regex.Matches(output, @"Wake\."));
            Assert.Contains("Action did not complete successfully", output);
            Assert.DoesNotContain("Do Nothing", output);
            Match total = Regex.Match(output, @"Total Duration = (\S+)");
            Assert.True(total.Success, output);
            // 1 s of finished sleep plus the 60 s limit gives about 61 s, with 2 s of slack. If
            // the 2-minute sleep had been let through, the total would be near 121 s.
            Assert.InRange(TimeSpan.Parse(total.Groups[1].Value).TotalSeconds, 61, 63);
            Assert.True(ended, "DVRMStoMPEG.exe did not end after the timed-out step:\n" + output);
        }

        [Fact]
        public void SleepWaitsItsSecondsBeforeTheNextStep()
        {
            string mpg = Recording();
            TestUtil.SaveProfile("Nap", SleepStep(2, TimeType.Seconds), new DoNothing());

            string output = TestUtil.RunProfile("Nap", mpg);

            Assert.Contains("Sleep for 2 Seconds", output);
            // The duration is the token after Wake.; the range allows up to 0.9 s of overhead on
            // top of the 2 s asked for.
            Match m = Regex.Match(output, @"Wake\.\s+Duration = (\S+)");
            Assert.True(m.Success, output);
            Assert.InRange(TimeSpan.Parse(m.Groups[1].Value).TotalSeconds, 2, 2.9);
            // Searching only after the Wake. match shows that DoNothing ran after the sleep, not
            // before it.
            Assert.Contains("Do Nothing", output.Substring(m.Index));
        }

        [Fact]
        public void MetadataWaitWaitsUntilTheRecordingHasEnded()
        {
            string mpg = Recording();
            // The recording starts 3 s from now.
            DateTime start = DateTime.UtcNow.AddSeconds(3);
            // The sub-second ticks are removed, so 12:00:05.734 becomes 12:00:05, a time with
            // whole seconds only.
            start = start.AddTicks(-(start.Ticks % TimeSpan.TicksPerSecond));
            TestUtil.WriteSageXml(mpg, "Film", start, 2);
            // UseSage is switched on so that the run reads the metadata that WriteSageXml wrote
            // for the recording.
            Settings s = new Settings();
            s.UseSage = true;
            TestUtil.SaveSettings(s);
            TestUtil.SaveProfile("Ended", new MetadataWait(), new DoNothing());

            string output = TestUtil.RunProfile("Ended", mpg);

            // RunProfile returns only after the wait, so the clock must be past the end: start
            // plus the 2 given to WriteSageXml.
            Assert.True(DateTime.UtcNow >= start.AddSeconds(2));
            Assert.Matches(@"Wait [\d.]+ seconds", output);
            // Continue must stand on its own line; \r? accepts Windows line ends.
            Assert.Matches(@"(?m)^Continue\r?$", output);
            Assert.Contains("Do Nothing", output);
            Assert.DoesNotContain("Action did not complete successfully", output);
        }

        [Fact]
        public void FWThrottleLetsTheSecondProfileGoOnOnlyAfterTheFirstHasEnded()
        {
            string mpg = Recording();
            FWThrottle throttle = new FWThrottle();
            throttle.UseDefaultSettings = false;
            // With no idle time asked of the file, only the worker limit can hold the second run
            // back.
            throttle.WaitTime = "0";
            TestUtil.SaveProfile("Throttled", throttle, SleepStep(3, TimeType.Seconds));
            new FWSettings().Save();   // NumWorkers 1
            string args = "/if=\"" + mpg + "\" /act=Throttled";

            List<KeyValuePair<DateTime, string>> a = null, b = null;
            // Both runs start at once; RunTimed stamps each output line with the time it arrived.
            Thread runA = new Thread(() => a = TestUtil.RunTimed("DVRMStoMPEG.exe", args));
            Thread runB = new Thread(() => b = TestUtil.RunTimed("DVRMStoMPEG.exe", args));
            runA.Start();
            runB.Start();
            runA.Join();
            runB.Join();

            // Returns the time of the first line starting with text, and fails the test if no such
            // line was printed.
            Func<List<KeyValuePair<DateTime, string>>, string, DateTime> at = (lines, text) =>
            {
                KeyValuePair<DateTime, string> line = lines.FirstOrDefault(l => l.Value.StartsWith(text));
                Assert.True(line.Value != null, text + " not printed");
                return line.Key;
            };
            List<KeyValuePair<DateTime, string>> first = a, second = b;
            // Which run gets the single worker first depends on the scheduler, so the roles are
            // swapped to match.
            if (at(second, "Worker allocated") < at(first, "Worker allocated"))
            {
                first = b;
                second = a;
            }
            // The second run must announce its wait before the first wakes from its 3-s sleep,
            // which shows it was blocked while the first held the only worker.
            Assert.True(at(second, "Waiting for available worker") < at(first, "Wake."), "the second did not wait");
            // A worker allocated at or after the first run's Wake. means the slot was handed over
            // only when the first profile was done.
            Assert.True(at(second, "Worker allocated") >= at(first, "Wake."), "the second went on before the first ended");
            Assert.DoesNotContain(first.Concat(second), l => l.Value.Contains("Action did not complete successfully"));
        }

        [Fact]
        public void ChangeAffinityRunsAndTheProfileGoesOn()
        {
            // Mono's Process.ProcessorAffinity does not pin the process on Linux, so the step's
            // effect cannot be seen here; it must succeed and let the next step run.
            string mpg = Recording();
            ChangeAffinity affinity = new ChangeAffinity();
            // Affinity is taken as a string.
            affinity.Affinity = "1";
            TestUtil.SaveProfile("Pin", affinity, new DoNothing());

            string output = TestUtil.RunProfile("Pin", mpg);

            Assert.Contains("Change core affinity", output);
            Assert.Contains("Do Nothing", output);
            Assert.DoesNotContain("Action did not complete successfully", output);
        }

        /// <summary>
        /// Builds a MetadataWait on one metadata property; minutes goes into WaitTime as a string
        /// and may be negative.
        /// </summary>
        private static MetadataWait WaitOn(string property, string minutes)
        {
            MetadataWait wait = new MetadataWait();
            wait.MetaDataProperty = property;
            wait.WaitTime = minutes;
            return wait;
        }

        [Fact]
        public void MetadataWaitTakesStringOrTickDatesAndFailsOnOthers()
        {
            // Soon is a string date 30 s ahead in round-trip "o" format; the MetaData Hashtable of
            // this context also receives the two items added below.
            Hashtable c = TestUtil.NewContext("in.mpg", "out.mpg", "Soon", DateTime.Now.AddSeconds(30).ToString("o"));
            Hashtable meta = (Hashtable)c["MetaData"];
            // A QWord of ticks is the other accepted date form; one minute ago with a wait of 0 is
            // already past.
            meta["Ended"] = new MetadataItem("Ended", DateTime.UtcNow.AddMinutes(-1).Ticks, MetadataItemType.QWord);
            // A DWord is neither a date string nor ticks, so waiting on it fails with Unsupported
            // type.
            meta["Count"] = new MetadataItem("Count", 5, MetadataItemType.DWord);
            Stopwatch sw = Stopwatch.StartNew();
            // a negative wait goes on before the time
            Assert.True(TestUtil.RunStep(WaitOn("Soon", "-1"), c));
            Assert.True(TestUtil.RunStep(WaitOn("Ended", "0"), c));
            // Both successful waits together took under 5 s, so neither slept toward its time.
            Assert.True(sw.Elapsed.TotalSeconds < 5);
            string log;
            Assert.False(TestUtil.RunStep(WaitOn("Count", "0"), c, out log));
            Assert.Contains("Unsupported type", log);
            // A property that is not in the metadata fails the step as well.
            Assert.False(TestUtil.RunStep(WaitOn("Absent", "0"), c));
        }

        [Fact]
        public void FWThrottleTakesTheWatcherSettingsAndWaitsForAnIdleFile()
        {
            // The file is not created yet, so the first run must report it missing.
            string file = Path.Combine(_dir, "rec.mpg");
            Hashtable c = TestUtil.NewContext(file, "out.mpg");
            FWThrottle throttle = new FWThrottle();
            throttle.UseDefaultSettings = false;
            // The file must be idle for 1 minute, it is polled at PollTime "1", and Throttle is
            // off on the step.
            throttle.WaitTime = "1";
            throttle.PollTime = "1";
            throttle.Throttle = false;
            string log;
            Assert.False(TestUtil.RunStep(throttle, c, out log));
            Assert.Contains(file + " does not exist", log);

            // written two minutes ago: idle for the one minute asked
            File.WriteAllText(file, "recording");
            File.SetLastWriteTime(file, DateTime.Now.AddMinutes(-2));
            Assert.True(TestUtil.RunStep(throttle, c));
            // The step copies its Throttle setting into Context["Throttle"].
            Assert.Equal(false, c["Throttle"]);

            // the watcher's settings override the step's and turn the throttle on
            FWSettings fw = new FWSettings();
            fw.WaitTime = 0;
            fw.Save();
            throttle.UseDefaultSettings = true;
            // A file touched just now would block the step's own 1-minute wait, so an immediate
            // success shows that the watcher's WaitTime of 0 was used.
            File.SetLastWriteTime(file, DateTime.Now);
            Assert.True(TestUtil.RunStep(throttle, c));
            Assert.Equal(true, c["Throttle"]);

            // the file going away while waiting fails the step
            throttle.UseDefaultSettings = false;
            throttle.WaitTime = "1";
            bool queued = true;
            // The file was touched just now and the wait is 1 minute again, so RunStep keeps
            // polling until the file is deleted 300 ms later; it must then return false within 10
            // s.
            Thread waiting = new Thread(() => queued = TestUtil.RunStep(throttle, c));
            waiting.Start();
            Thread.Sleep(300);
            File.Delete(file);
            Assert.True(waiting.Join(10000));
            Assert.False(queued);

            // a PollTime of 0 polls every second until the file is idle
            throttle.PollTime = "0";
            File.WriteAllText(file, "recording");
            // Last written 58 s ago against a 1-minute wait, the file turns idle about 2 s later,
            // well inside the 10-s join.
            File.SetLastWriteTime(file, DateTime.Now.AddSeconds(-58));
            waiting = new Thread(() => queued = TestUtil.RunStep(throttle, c));
            // A background thread cannot keep the test process alive if the step never returns.
            waiting.IsBackground = true;
            waiting.Start();
            Assert.True(waiting.Join(10000));
            Assert.True(queued);
        }
    }
}
