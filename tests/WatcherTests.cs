/*
 * Tests the file watcher two ways: by driving its FileProcess engine directly, and by running its
 * tray form Form1 in a WinForms message loop. Each test first writes its settings with
 * FWSettings.Save, and only then calls Start, Refresh or RunForm. Results are read back from the
 * log file and from args.txt, which the converter script appends to. The constructor and Dispose
 * both delete the settings file and the log, so no test sees state left by another.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Wellenor.Common;
using Wellenor.Common.DVRMSFileWatcher;
using Wellenor.DVRMSFileWatcher;
using Xunit;

namespace Wellenor.Tests
{
    /// <summary>
    /// The file watcher, DVRMSFileWatcher.exe: its engine FileProcess, and its tray form as the
    /// program runs it (under xvfb-run).
    /// </summary>
    public class WatcherTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own folder holding
        /// rec, out and args.txt.
        /// </summary>
        private string _dir = TestUtil.NewFolder();
        private string _rec;
        private string _out;
        private string _args;
        /// <summary>
        /// Save stores only this script's file name, but the converter test expects the full path
        /// in the log, so the script has to sit in InstallDir.
        /// </summary>
        private string _exe = Path.Combine(TestUtil.InstallDir, "record-args.sh");
        private FileProcess _fp = new FileProcess();

        public WatcherTests()
        {
            // Cleaning up before the folders are created means the first-start test really finds
            // no settings file.
            Clean();
            _rec = Directory.CreateDirectory(Path.Combine(_dir, "rec")).FullName;
            _out = Directory.CreateDirectory(Path.Combine(_dir, "out")).FullName;
            _args = Path.Combine(_dir, "args.txt");
            // A converter that only records the arguments it was started with.
            File.WriteAllText(_exe, "#!/bin/sh\nprintf '%s\\n' \"$@\" >> \"" + _args + "\"\n");
            // File.WriteAllText leaves the script without the execute bit, and the engine could
            // not run it.
            Chmod(_exe);
        }

        public void Dispose()
        {
            // The engine is stopped first so that it is no longer watching or logging while its
            // folders and log are removed.
            _fp.Stop();
            Clean();
            File.Delete(_exe);
            Directory.Delete(_dir, true);
        }

        private void Clean()
        {
            File.Delete(Path.Combine(TestUtil.InstallDir, "DVRMSFileWatcher.xml"));
            File.Delete(_fp.LogFile);
        }

        private static void Chmod(string file)
        {
            // WaitForExit makes sure the bit is set before any test can start the script.
            System.Diagnostics.Process.Start("chmod", "+x \"" + file + "\"").WaitForExit();
        }

        /// <summary>
        /// PollTime 1 keeps the tests quick. LogDelete true makes deletions show in the log as
        /// "Deleted &lt;path&gt;", which the HandleDelete test waits for. The filter may hold
        /// several patterns separated by semicolons.
        /// </summary>
        private FWSettings Save(int waitTime, string filter = "*.dvr-ms", bool handleDelete = false)
        {
            FWSettings s = new FWSettings();
            s.ProcessDir = _rec;
            s.OutputDir = _out;
            s.ProcessExe = Path.GetFileName(_exe);
            s.WaitTime = waitTime;
            s.PollTime = 1;
            s.WatchFilter = filter;
            s.HandleDelete = handleDelete;
            s.LogDelete = true;
            s.Save();
            return s;
        }

        private string Log
        {
            // Returning "" while there is no log lets Contains checks run before the first write
            // and after Clear Log.
            get { return File.Exists(_fp.LogFile) ? File.ReadAllText(_fp.LogFile) : ""; }
        }

        private string Args
        {
            get { return File.Exists(_args) ? File.ReadAllText(_args) : ""; }
        }

        private static string Watching(string dir)
        {
            // The text after "for " depends on the filter, so only this prefix is compared.
            return "Watching " + dir + " for ";
        }

        private static bool WaitFor(Func<bool> done, int seconds)
        {
            // The condition is checked before the deadline, so one that already holds returns at
            // once. Otherwise it is polled every 100 ms, and false comes back once the time is up.
            for (DateTime end = DateTime.Now.AddSeconds(seconds); !done(); Thread.Sleep(100))
                if (DateTime.Now > end)
                    return false;
            return true;
        }

        private static string Copy(string dir, string name)
        {
            string path = Path.Combine(dir, name);
            // The content does not matter; only creating, growing or deleting the file matters.
            File.WriteAllText(path, "recording");
            return path;
        }

        /// <summary>
        /// Runs the tray form as Main does. On each tick of a timer of the form's thread the
        /// next step runs; a step that returns false is tried again on the next tick.
        /// </summary>
        private void RunForm(params Func<Form1, bool>[] steps)
        {
            Form1 form = new Form1();
            int i = 0;
            DateTime end = DateTime.Now.AddSeconds(40);
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 200;
            timer.Tick += delegate
            {
                // Steps that are already satisfied all run within the same tick, one after the
                // other.
                while (i < steps.Length && steps[i](form))
                    i++;
                if (i == steps.Length || DateTime.Now > end)
                    timer.Stop();
                // On timeout, any open Configure dialog is closed first, so the queued Close can
                // end Application.Run and the assertion below can report the stuck step along with
                // the log.
                if (i < steps.Length && DateTime.Now > end)
                {
                    foreach (Configure dlg in Application.OpenForms.OfType<Configure>().ToArray())
                        dlg.Close();
                    form.BeginInvoke(new MethodInvoker(form.Close));
                }
            };
            timer.Start();
            Application.Run(form);
            // i equals steps.Length only if every step returned true before the 40-second
            // deadline.
            Assert.True(i == steps.Length, "stopped before step " + i + ":\n" + Log);
            // A disposed form shows that it closed by itself, normally through the final Exit
            // click.
            Assert.True(form.IsDisposed);
        }

        /// <summary>
        /// Clicks a tray menu item once the current step is done, as a user's click comes.
        /// </summary>
        private static bool Click(Form1 form, string menuItem)
        {
            // The menu items are private fields of Form1, reached by reflection under the name
            // that is passed in.
            MenuItem item = (MenuItem)typeof(Form1).GetField(menuItem, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            // Posting the click lets the tick handler return first. A dialog the click opens then
            // runs its own loop while later ticks keep running the steps.
            form.BeginInvoke(new MethodInvoker(item.PerformClick));
            return true;
        }

        /// <summary>
        /// Fills the open Configure dialog as a user would and presses OK; false while none is open.
        /// </summary>
        private static bool FillConfigure(string processDir, string outputDir)
        {
            Configure dlg = Application.OpenForms.OfType<Configure>().FirstOrDefault();
            if (dlg == null || !dlg.Visible)
                return false;
            // Find searches nested controls too. [0] throws if a control is renamed.
            dlg.Controls.Find("ProcessDir", true)[0].Text = processDir;
            dlg.Controls.Find("OutputDir", true)[0].Text = outputDir;
            ((NumericUpDown)dlg.Controls.Find("WaitTime", true)[0]).Value = 0;
            ((NumericUpDown)dlg.Controls.Find("PollTime", true)[0]).Value = 1;
            ((Button)dlg.Controls.Find("OK", true)[0]).PerformClick();
            return true;
        }

        [Fact]
        public void FirstStartOpensConfigureAndOkSavesTheFoldersAndStartsWatching()
        {
            // With no settings file, the form opens Configure by itself; OK must save both folders
            // and start the watch before Exit is clicked.
            RunForm(f => FillConfigure(_rec, _out), f => Log.Contains(Watching(_rec)), f => Click(f, "miExit"));

            FWSettings saved = FWSettings.Load();
            Assert.Equal(_rec, saved.ProcessDir);
            Assert.Equal(_out, saved.OutputDir);
            Assert.Contains("Stopped watching " + _rec, Log);
        }

        [Fact]
        public void ASettledRecordingStartsTheConverterOnceAndOtherFilesAreIgnored()
        {
            // "*.MPG" must match film.mpg, so the patterns are matched without regard to case;
            // notes.txt matches neither pattern.
            Save(0, "*.dvr-ms;*.MPG");
            _fp.Start();
            string show = Copy(_rec, "show.dvr-ms");
            string mpg = Copy(_rec, "film.mpg");
            Copy(_rec, "notes.txt");

            // Two runs of two lines each, plus the empty piece after the final newline, give 5.
            // Sleeping and counting again shows that later polls do not start the converter again.
            Assert.True(WaitFor(() => Args.Split('\n').Length == 5, 10), Log);
            Thread.Sleep(2500);
            Assert.Equal(5, Args.Split('\n').Length);
            // The output keeps the input's name, placed in OutputDir.
            Assert.Equal(new[] { "/if=" + show, "/of=" + Path.Combine(_out, "show.dvr-ms") },
                Args.Split('\n').Where(l => l.Contains("show")).ToArray());
            Assert.Contains("/if=" + mpg, Args);
            Assert.DoesNotContain("notes", Args);
            // The log shows the quoted command line, while the script receives the arguments
            // unquoted.
            Assert.Contains("Started " + _exe + " /if=\"" + show + "\" /of=\"" + Path.Combine(_out, "show.dvr-ms") + "\"", Log);
        }

        [Fact]
        public void AFileIsHandledOnlyAfterItStopsChangingAndWaitTimeHasPassed()
        {
            // Going by the back-dating below, WaitTime counts in minutes here.
            Save(1);
            _fp.Start();
            string show = Copy(_rec, "show.dvr-ms");
            // Old enough, but still growing.
            for (int i = 0; i < 12; i++)
            {
                Thread.Sleep(250);
                File.AppendAllText(show, "more");
                File.SetLastWriteTime(show, DateTime.Now.AddMinutes(-2));
            }
            Assert.Equal("", Args);
            // Done growing, but written less than WaitTime ago.
            File.AppendAllText(show, "end");
            Thread.Sleep(2500);
            Assert.Equal("", Args);

            // Back-dating by exactly WaitTime is enough for the file to be handled.
            File.SetLastWriteTime(show, DateTime.Now.AddMinutes(-1));
            Assert.True(WaitFor(() => Args.Contains(show), 5), Log);
        }

        [Fact]
        public void HandleDeleteRemovesTheOutputOfADeletedRecordingOnly()
        {
            // The output folder is seeded so that it is visible which of its files a deletion
            // removes.
            Save(1, "*.dvr-ms", true);
            foreach (string name in new[] { "a.mpg", "a.dvr-ms", "a.part2.mpg", "b.mpg", "c.mpg" })
                Copy(_out, name);
            _fp.Start();
            // Creating a file and deleting it at once is enough to trigger delete handling.
            File.Delete(Copy(_rec, "a.dvr-ms"));
            File.Delete(Copy(_rec, "b.txt"));

            Assert.True(WaitFor(() => !File.Exists(Path.Combine(_out, "a.mpg")), 5), Log);
            // Only a.mpg goes. a.dvr-ms and a.part2.mpg stay, and b.txt does not match the filter,
            // so b.mpg stays too.
            Assert.Equal(new[] { "a.part2.mpg", "b.mpg", "c.mpg" }, Directory.GetFiles(_out).Select(Path.GetFileName).OrderBy(n => n).ToArray());

            Save(1);
            // Refresh applies the new settings, now with HandleDelete off, without restarting the
            // engine; the deletion is still logged, but c.mpg is kept.
            _fp.Refresh();
            string c = Copy(_rec, "c.dvr-ms");
            File.Delete(c);
            Assert.True(WaitFor(() => Log.Contains("Deleted " + c), 5), Log);
            Assert.True(File.Exists(Path.Combine(_out, "c.mpg")));
        }

        [Fact]
        public void TrayMenuShowsAndClearsTheLogReconfiguresAndExits()
        {
            Save(0);
            string rec2 = Directory.CreateDirectory(Path.Combine(_dir, "rec2")).FullName;
            // Show Log starts NOTEPAD.EXE with the log file through the shell: here a recorder.
            string notepadArgs = Path.Combine(_dir, "notepad.txt");
            // A script named NOTEPAD.EXE records the arguments it gets. Putting _dir at the front
            // of PATH makes it the one that is found, and the finally block restores PATH.
            File.WriteAllText(Path.Combine(_dir, "NOTEPAD.EXE"), "#!/bin/sh\necho \"$*\" > \"" + notepadArgs + "\"\n");
            Chmod(Path.Combine(_dir, "NOTEPAD.EXE"));
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", _dir + ":" + path);
            try
            {
                // The steps wait for the watch, show the log, clear it once Notepad has run, and
                // reconfigure once the log is gone. They then check that only rec2 is watched, and
                // exit.
                RunForm(f => Log.Contains(Watching(_rec)),
                    f => Click(f, "miShowLog"),
                    f => File.Exists(notepadArgs) && Click(f, "miClearLog"),
                    f => !File.Exists(_fp.LogFile) && Click(f, "miConfigure"),
                    f => FillConfigure(rec2, _out),
                    f => Log.Contains(Watching(rec2)),
                    f => { Copy(_rec, "old.dvr-ms"); Copy(rec2, "new.dvr-ms"); return true; },
                    f => Args.Contains("new.dvr-ms"),
                    f => Click(f, "miExit"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }

            Assert.Equal(_fp.LogFile, File.ReadAllText(notepadArgs).Trim());
            // The log was cleared before reconfiguring, so the old watch message must not
            // reappear.
            Assert.DoesNotContain(Watching(_rec), Log);
            Assert.Equal(rec2, FWSettings.Load().ProcessDir);
            Assert.DoesNotContain("old.dvr-ms", Args);
            Assert.Contains("Stopped watching " + rec2, Log);
        }
    }
}
