/*
 * Exercises Wellenor.Common in-process, without starting the executable: CommandLine parsing,
 * lows.TestConditions over a fixed metadata table, the BaseSettings file-name helpers, Settings
 * defaults and saving, profile and condition storage through lows, BaseActionRunner with
 * RecordingAction, and DVRMStoMpegSemaphore. Each test starts and ends with TestUtil.Reset, so
 * settings and profiles saved by one test are gone before the next. xUnit builds a new instance
 * for every test and disposes it afterwards. Meta builds a fresh table on every Test call, so no
 * condition can change what another one sees.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;
using DirectShowLib.SBE;
using Wellenor.Common;
using Xunit;

namespace Wellenor.Tests
{
    /// <summary>
    /// A step of the test's own, only to test the runner and the profile storage.
    /// </summary>
    [Serializable]
    public class RecordingAction : BaseAction
    {
        /// <summary>
        /// A public field on a [Serializable] class, so the storage test can set it to "kept" and
        /// check that the value survives saving and loading. The runner test relies on the default
        /// "note".
        /// </summary>
        public string Note = "note";

        /// <summary>
        /// The Context keys steer the outcome. "Fail" throws before anything is written, so "Ran"
        /// keeps whatever an earlier run left there. Otherwise "Ran" is set, and Success is false
        /// whenever "Unfinished" is present.
        /// </summary>
        public override void Process()
        {
            if (Context.Contains("Fail"))
                throw new InvalidOperationException("asked to fail");
            Context["Ran"] = Note;
            Success = !Context.Contains("Unfinished");
        }
    }

    public class CommonTests : IDisposable
    {
        /// <summary>
        /// Resets both before and after each test, so a test that fails halfway still leaves
        /// nothing behind for the next one.
        /// </summary>
        public CommonTests()
        {
            TestUtil.Reset();
        }

        public void Dispose()
        {
            TestUtil.Reset();
        }

        [Fact]
        public void CommandLineFindsSwitchesWithAndWithoutEquals()
        {
            // The third argument holds two '=' signs; only the first one splits the switch from
            // its value, so "/of" yields "a=b". Length counts the three arguments.
            CommandLine cl = new CommandLine(new[] { @"/wd=C:\x", "/debug", "/of=a=b" });
            string wd;
            Assert.Equal(3, cl.Length);
            // The switch matches with or without the trailing '=', and Exists ignores case
            // ("/DEBUG" finds "/debug"). For an absent switch, the out overload returns false
            // while the string overload returns an empty string rather than null.
            Assert.True(cl.Value(out wd, "/wd"));
            Assert.Equal(@"C:\x", wd);
            Assert.Equal(@"C:\x", cl.Value("/wd="));
            Assert.True(cl.Exists("/DEBUG"));
            Assert.Equal("a=b", cl.Value("/of"));
            Assert.False(cl.Value(out wd, "/act"));
            Assert.Equal(string.Empty, cl.Value("/act="));
        }

        /// <summary>
        /// One tag of each type the conditions must handle: two String tags, a QWord held as a long
        /// and a Bool.
        /// </summary>
        private static Hashtable Meta()
        {
            Hashtable meta = new Hashtable();
            meta["Title"] = new MetadataItem("Title", "Evening News", MetadataItemType.String);
            meta["Duration"] = new MetadataItem("Duration", 36000000000L, MetadataItemType.QWord);
            meta["Channel"] = new MetadataItem("Channel", "9", MetadataItemType.String);
            meta["IsHD"] = new MetadataItem("IsHD", true, MetadataItemType.Bool);
            return meta;
        }

        /// <summary>
        /// Packs the conditions into a ConditionCollection in argument order and tests them against
        /// a new Meta table with the given operator.
        /// </summary>
        private static bool Test(CompareOperator op, params Condition[] conditions)
        {
            ConditionCollection cc = new ConditionCollection();
            foreach (Condition c in conditions)
                cc.Add(c);
            return lows.TestConditions(Meta(), cc, op);
        }

        [Fact]
        public void EachCompareConditionFollowsItsRule()
        {
            // Equal ignores case ("evening news" against "Evening News"). Non-string values are
            // compared through their text: the long as its digits, and true as "True".
            Assert.True(Test(CompareOperator.And, new Condition("Title", CompareCondition.Equal, "evening news")));
            Assert.True(Test(CompareOperator.And, new Condition("Duration", CompareCondition.Equal, "36000000000")));
            Assert.True(Test(CompareOperator.And, new Condition("IsHD", CompareCondition.Equal, "True")));
            Assert.True(Test(CompareOperator.And, new Condition("Title", CompareCondition.Contains, "NEWS")));
            Assert.True(Test(CompareOperator.And, new Condition("Title", CompareCondition.NotEqual, "Film")));
            Assert.True(Test(CompareOperator.And, new Condition("Title", CompareCondition.DoesNotContain, "Film")));
            // numeric only when both are plain digits, else ordinal text order
            Assert.True(Test(CompareOperator.And, new Condition("Channel", CompareCondition.LessThan, "10")));
            // Title is not numeric, so ordinal order is used: 'E' comes after 'A', which makes the
            // condition true.
            Assert.True(Test(CompareOperator.And, new Condition("Title", CompareCondition.GreaterThan, "A")));
            Assert.True(Test(CompareOperator.And, new Condition("Title", CompareCondition.RegexIsMatch, "^evening")));
            // an absent tag matches only the negative conditions
            Assert.True(Test(CompareOperator.And, new Condition("Missing", CompareCondition.NotEqual, "x")));
            Assert.False(Test(CompareOperator.And, new Condition("Missing", CompareCondition.Equal, "x")));
        }

        [Fact]
        public void AndNeedsEveryConditionOrAnyOne()
        {
            Condition yes = new Condition("Title", CompareCondition.Contains, "News");
            Condition no = new Condition("Title", CompareCondition.Equal, "Film");
            // And fails as soon as one condition fails. Or succeeds even when the failing
            // condition comes first, so its result does not depend on order.
            Assert.False(Test(CompareOperator.And, yes, no));
            Assert.True(Test(CompareOperator.Or, no, yes));
            // With no conditions, And gives false, not true. A null metadata table with an empty
            // collection also gives false under Or.
            Assert.False(Test(CompareOperator.And));
            Assert.False(lows.TestConditions(null, new ConditionCollection(), CompareOperator.Or));
        }

        [Fact]
        public void FileNameHelpersTakeTheExtensionWithOrWithoutPeriod()
        {
            string dir = Path.Combine("tv", "shows");
            // The new extension may be passed with or without its leading period; both produce
            // "show.mpg" in the same folder.
            Assert.Equal(Path.Combine(dir, "show.mpg"), BaseSettings.ChangeFileExtension(Path.Combine(dir, "show.dvr-ms"), ".mpg"));
            Assert.Equal(Path.Combine(dir, "show.mpg"), BaseSettings.ChangeFileExtension(Path.Combine(dir, "show.dvr-ms"), "mpg"));
            // With false as the third argument, the folder is dropped and only the file name comes
            // back.
            Assert.Equal("show.my", BaseSettings.ChangeFileExtension(Path.Combine(dir, "show.dvr-ms"), "my", false));
            Assert.Equal(Path.Combine(dir, "show_cut.dvr-ms"), BaseSettings.AppendToFileName(Path.Combine(dir, "show.dvr-ms"), "_cut"));
            Assert.Equal("show_cut.dvr-ms", BaseSettings.AppendToFileName(Path.Combine(dir, "show.dvr-ms"), "_cut", false));
            // A name without an extension simply gets the suffix at its end.
            Assert.Equal("show_cut", BaseSettings.AppendToFileName("show", "_cut"));
        }

        [Fact]
        public void SettingsGiveDefaultsAndThenTheSavedValues()
        {
            Settings defaults = new Settings();
            // Every default path lies under TestUtil.InstallDir, and processing is not delayed by
            // default.
            Assert.Equal(Path.Combine(TestUtil.InstallDir, "Temp"), defaults.TempDirectory);
            Assert.Equal(ProcessingDelayType.None, defaults.DelayProcessing);
            Assert.StartsWith(TestUtil.InstallDir, Settings.ProfilePath);
            Assert.StartsWith(TestUtil.InstallDir, defaults.ComXmlPath);

            defaults.TempDirectory = "/tmp/elsewhere";
            defaults.UseSage = true;
            // After saving, a plain new Settings() already returns the saved values, just as
            // Settings.Load does, so the constructor reads the stored file.
            TestUtil.SaveSettings(defaults);

            Assert.Equal("/tmp/elsewhere", new Settings().TempDirectory);
            Assert.True(Settings.Load().UseSage);
        }

        [Fact]
        public void ProfilesAndConditionsRoundTripThroughTheProfileFolder()
        {
            ActionCollection ac = new ActionCollection();
            ac.Name = "Stored";
            RecordingAction act = new RecordingAction();
            act.Note = "kept";
            ac.Add(act);
            // Saved under Settings.ProfilePath; next to it goes a .dpc file that is not a profile,
            // which GetProfiles must skip rather than fail on.
            lows.SaveProfile(ac);
            File.WriteAllText(Path.Combine(Settings.ProfilePath, "Broken.dpc"), "not a profile");

            Profiles profiles = lows.GetProfiles();
            Assert.Single(profiles);
            // Profiles are looked up by ActionCollection.Name, and the derived action type comes
            // back with its field value intact.
            Assert.Equal("kept", ((RecordingAction)profiles["Stored"][0]).Note);

            lows.DeleteProfile(ac);
            // Empty even though Broken.dpc is still in the folder, which confirms that unreadable
            // files are never counted.
            Assert.Empty(lows.GetProfiles());

            ConditionDefinition cd = new ConditionDefinition();
            cd.Name = "News";
            cd.ProfileName = "Stored";
            cd.CC.Add(new Condition("Title", CompareCondition.Contains, "News"));
            // The condition set names the profile it runs by ProfileName; its conditions
            // round-trip down to CompareValue.
            lows.SaveConditionProfile(cd);
            ConditionProfiles cps = lows.GetConditions();
            Assert.Equal("Stored", cps[0].ProfileName);
            Assert.Equal("News", cps[0].CC[0].CompareValue);
            lows.DeleteConditionProfile(cd);
            Assert.Empty(lows.GetConditions());
        }

        [Fact]
        public void RunnerReportsTheResultOrTheError()
        {
            RecordingAction act = new RecordingAction();
            act.Context = new Hashtable();
            // The runner wraps a single action. ConversionComplete hands over the action's Context
            // as Result, and Error stays null when Process succeeds.
            BaseActionRunner runner = new BaseActionRunner(act);
            ConversionCompletedEventArgs seen = null;
            runner.ConversionComplete += (s, e) => seen = e;
            runner.Run();
            Assert.Null(seen.Error);
            Assert.Equal("note", ((Hashtable)seen.Result)["Ran"]);

            // returned without setting Success: a failure too
            act.Context["Unfinished"] = true;
            // The same runner and Context are reused, so "Ran" from the first run is still
            // present; Error is set only because Success ended up false.
            runner.Run();
            Assert.NotNull(seen.Error);

            act.Context["Fail"] = true;
            ManualResetEvent done = new ManualResetEvent(false);
            // Handlers run in the order they were added, so seen is assigned before done is set,
            // and the wait below sees the final value. On the async path the exception thrown by
            // Process arrives as Error with its own type.
            runner.ConversionComplete += (s, e) => done.Set();
            runner.RunAsync();
            Assert.True(done.WaitOne(10000));
            Assert.IsType<InvalidOperationException>(seen.Error);
        }

        [Fact]
        public void SemaphoreAllowsAtMostItsWorkers()
        {
            // The two instances share one limit of 1: while first holds it, a wait on second
            // blocks.
            using (DVRMStoMpegSemaphore first = new DVRMStoMpegSemaphore(1))
            using (DVRMStoMpegSemaphore second = new DVRMStoMpegSemaphore(1))
            {
                // Released before anything is held. The assertion below still expects the waiter
                // to block, so this release must not raise the shared count above 1.
                second.ReleaseLock();
                first.WaitOne();
                Thread waiter = new Thread(() => second.WaitOne());
                waiter.Start();
                // Still blocked after 2.5 s. It must then finish within 5 s once first lets go.
                Assert.False(waiter.Join(2500));
                first.ReleaseLock();
                Assert.True(waiter.Join(5000));
            }
        }
    }
}
