/*
 * Starts DVRMStoMPEG.exe through TestUtil.Run with real command lines and checks only its console
 * output. Each test builds a show.mpg, with or without a show.my key=value file, in a folder of
 * its own, saves profiles, condition sets and settings through TestUtil, and resets them before
 * and after. The tests cover help output, the order in which condition sets are tried, choosing a
 * profile directly with /act, delayed processing that waits for metadata, and the priority,
 * affinity and standby options.
 */
using System;
using System.IO;
using System.Threading;
using Wellenor.Common;
using Xunit;

namespace Wellenor.Tests
{
    /// <summary>
    /// DVRMStoMPEG.exe as a user starts it, with condition files and profiles in the install folder.
    /// </summary>
    public class ConsoleTests : IDisposable
    {
        /// <summary>
        /// A field initializer, so every test gets its own new folder; Dispose deletes it with
        /// everything in it.
        /// </summary>
        private string _dir = TestUtil.NewFolder();

        public ConsoleTests()
        {
            TestUtil.Reset();
        }

        public void Dispose()
        {
            TestUtil.Reset();
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Passing null writes no show.my, which leaves the recording without any metadata from
        /// that file.
        /// </summary>
        private string RecordingWithSidecar(string myText)
        {
            string mpg = TestUtil.MakeMedia(Path.Combine(_dir, "show.mpg"), "mpg");
            if (myText != null)
                File.WriteAllText(Path.Combine(_dir, "show.my"), myText);
            return mpg;
        }

        [Fact]
        public void HelpIsPrintedWithoutArgumentsAndForQuestionMark()
        {
            // Both an empty command line and "/?" must print the switch list and never reach
            // action processing.
            foreach (string args in new[] { "", "/?" })
            {
                string output = TestUtil.Run("DVRMStoMPEG.exe", args);
                Assert.Contains("/if=", output);
                Assert.Contains("/mfg=", output);
                Assert.DoesNotContain("Processing actions", output);
            }
        }

        [Fact]
        public void ConditionsAreTestedInOrderAndTheMatchRunsItsProfile()
        {
            // The file uses the keys title and TVGenre, while the conditions test Title and
            // WM/Genre, so the program must map them. "news" matches "News" because Equal ignores
            // case.
            RecordingWithSidecar("title=Evening News\nTVGenre=News\n");
            TestUtil.SaveProfile("NewsProfile");
            TestUtil.SaveProfile("MovieProfile");
            TestUtil.SaveCondition("Movies", 1, "MovieProfile", false, CompareOperator.And, new Condition("WM/Genre", CompareCondition.Equal, "Movie"));
            TestUtil.SaveCondition("News", 2, "NewsProfile", false, CompareOperator.And, new Condition("Title", CompareCondition.Contains, "news"), new Condition("WM/Genre", CompareCondition.Equal, "news"));
            // Condition sets are tried by their number, 1 to 3, and testing stops at the first
            // match, so "Any" is never reached even though ".*" would match.
            TestUtil.SaveCondition("Any", 3, "MovieProfile", false, CompareOperator.Or, new Condition("Title", CompareCondition.RegexIsMatch, ".*"));

            // /wd sets the working folder, and the relative /if name is found inside it.
            string output = TestUtil.Run("DVRMStoMPEG.exe", string.Format("/wd=\"{0}\" /if=show.mpg", _dir));

            Assert.True(output.IndexOf("Testing \"Movies\"") < output.IndexOf("Testing \"News\""));
            Assert.DoesNotContain("\"Movies\" is a match", output);
            Assert.Contains("\"News\" is a match.", output);
            Assert.Contains("Run Profile = NewsProfile", output);
            Assert.DoesNotContain("Testing \"Any\"", output);
        }

        [Fact]
        public void NoMatchingConditionLoadsNoProfile()
        {
            string mpg = RecordingWithSidecar("title=Film\n");
            TestUtil.SaveProfile("NewsProfile");
            TestUtil.SaveCondition("News", 1, "NewsProfile", false, CompareOperator.And, new Condition("Title", CompareCondition.Equal, "News"));

            // Nothing matches "Film", so no profile runs. That is reported as a failure to load
            // one, not as a usage error.
            string output = TestUtil.Run("DVRMStoMPEG.exe", "/if=\"" + mpg + "\"");

            Assert.Contains("Testing \"News\"", output);
            Assert.Contains("Could not load Profile", output);
            Assert.DoesNotContain("Run Profile", output);
            Assert.DoesNotContain("use /? for help", output);
        }

        [Fact]
        public void ActSkipsTheConditionsAndAnUnknownNameIsReported()
        {
            string mpg = RecordingWithSidecar(null);
            TestUtil.SaveProfile("Chosen");
            TestUtil.SaveCondition("Never", 1, "Chosen", false, CompareOperator.And, new Condition("Title", CompareCondition.Equal, "x"));

            // /act names the profile outright, so no condition set is tested, not even "Never".
            string output = TestUtil.Run("DVRMStoMPEG.exe", "/if=\"" + mpg + "\" /act=Chosen");
            Assert.Contains("Run Profile = Chosen", output);
            Assert.DoesNotContain("Testing", output);

            output = TestUtil.Run("DVRMStoMPEG.exe", "/if=\"" + mpg + "\" /act=Missing");
            Assert.Contains("Missing is not a valid profile name", output);
        }

        [Fact]
        public void DelayProcessingRunsTheDetectionProfileOnceAndPollsUntilMetadataArrives()
        {
            string mpg = RecordingWithSidecar(null);
            TestUtil.SaveProfile("Detect");
            TestUtil.SaveProfile("NewsProfile");
            TestUtil.SaveCondition("News", 1, "NewsProfile", false, CompareOperator.And, new Condition("Title", CompareCondition.Equal, "News"));
            // Processing is delayed, a detection profile is named, and polling is every second;
            // MaxWait is set to 1 as well.
            Settings s = new Settings();
            s.DelayProcessing = ProcessingDelayType.Nothing;
            s.DetectionProfile = "Detect";
            s.MetaDataPollSec = 1;
            s.MaxWait = 1;
            TestUtil.SaveSettings(s);

            // The callback passed to TestUtil.Run writes the metadata only 3 s later, so the
            // program must run the detection profile and poll before show.my exists.
            string output = TestUtil.Run("DVRMStoMPEG.exe", "/if=\"" + mpg + "\"", p =>
            {
                Thread.Sleep(3000);
                File.WriteAllText(Path.Combine(_dir, "show.my"), "title=News\n");
            });

            Assert.Contains("Running detection profile", output);
            // "Profile = Detect" appears exactly once, so the detection profile is not rerun on
            // each poll.
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(output, "Profile = Detect"));
            Assert.Contains("Wait 1 seconds for metadata. Iteration 0.", output);
            // Polling must stop once the metadata arrives; the matching profile then runs on the
            // new title.
            Assert.DoesNotContain("Iteration 30.", output);
            Assert.Contains("Run Profile = NewsProfile", output);
        }

        [Fact]
        public void PriorityAffinityAndStandbyPreventionRunWithoutHarm()
        {
            string mpg = RecordingWithSidecar(null);
            TestUtil.SaveProfile("Chosen");
            Settings s = new Settings();
            s.PreventStandby = true;
            TestUtil.SaveSettings(s);

            // /p and /a set priority and affinity; the run must still reach the profile and must
            // not fall back to the usage hint.
            string output = TestUtil.Run("DVRMStoMPEG.exe", "/if=\"" + mpg + "\" /act=Chosen /p=16384 /a=1");

            Assert.Contains("Run Profile = Chosen", output);
            Assert.DoesNotContain("use /? for help", output);
            // Called directly only to show that neither static call throws.
            BaseSettings.ResetStandbyTimer();
            BaseSettings.CreateWakeUpEvent(20);
        }
    }
}
