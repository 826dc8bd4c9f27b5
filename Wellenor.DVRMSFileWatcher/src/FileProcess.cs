using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Wellenor.Common;
using Wellenor.Common.DVRMSFileWatcher;

namespace Wellenor.DVRMSFileWatcher
{
	/// <summary>
	/// Watches ProcessDir for new files that match WatchFilter and starts ProcessExe for each one
	/// once it has settled. What it does goes to LogFile in the install folder.
	/// </summary>
	public class FileProcess
	{
		/// <summary>
		/// A new file waiting to settle, with its length and write time at the last poll.
		/// </summary>
		private class PendingFile
		{
			public long Length = -1;
			public DateTime WriteTime;
		}

		private FWSettings _settings;
		private FileSystemWatcher _watcher;
		private System.Threading.Timer _pollTimer;
		private Hashtable _pending = new Hashtable();
		private object _lock = new object();

		public string LogFile
		{
			get { return Path.Combine(Settings.AppPath, "DVRMSFileWatcher.log"); }
		}

		/// <summary>
		/// Loads FWSettings and watches ProcessDir, in place of any watch already running.
		/// </summary>
		public void Start()
		{
			lock (_lock)
			{
				Unwatch();
				_settings = FWSettings.Load();
				_watcher = new FileSystemWatcher(_settings.ProcessDir);
				_watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size;
				_watcher.Created += new FileSystemEventHandler(OnCreated);
				_watcher.Changed += new FileSystemEventHandler(OnChanged);
				_watcher.Deleted += new FileSystemEventHandler(OnDeleted);
				_watcher.Renamed += new RenamedEventHandler(OnRenamed);
				_watcher.EnableRaisingEvents = true;
				_pollTimer = new System.Threading.Timer(new TimerCallback(Poll), null, _settings.PollTime * 1000, _settings.PollTime * 1000);
				Log("Watching {0} for {1}", _settings.ProcessDir, _settings.WatchFilter);
			}
		}

		/// <summary>
		/// Ends the watching; files still waiting to settle are forgotten.
		/// </summary>
		public void Stop()
		{
			lock (_lock)
			{
				if (_watcher != null)
				{
					Unwatch();
					_pending.Clear();
					Log("Stopped watching {0}", _settings.ProcessDir);
				}
			}
		}

		/// <summary>
		/// Reloads FWSettings: a running watch goes on with the new values, and the files that
		/// wait to settle go on waiting.
		/// </summary>
		public void Refresh()
		{
			lock (_lock)
			{
				if (_watcher != null)
				{
					Start();
				}
			}
		}

		private void Unwatch()
		{
			if (_watcher != null)
			{
				_watcher.EnableRaisingEvents = false;
				_watcher.Dispose();
				_watcher = null;
			}
			if (_pollTimer != null)
			{
				_pollTimer.Dispose();
				_pollTimer = null;
			}
		}

		/// <summary>
		/// WatchFilter holds one or more patterns such as "*.dvr-ms;*.mpg", separated by ";" or ",".
		/// </summary>
		private bool Matches(string fileName)
		{
			foreach (string pattern in _settings.WatchFilter.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
			{
				string regex = "^" + Regex.Escape(pattern.Trim()).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
				if (Regex.IsMatch(Path.GetFileName(fileName), regex, RegexOptions.IgnoreCase))
				{
					return true;
				}
			}
			return false;
		}

		private void OnCreated(object sender, FileSystemEventArgs e)
		{
			lock (_lock)
			{
				if (sender == _watcher && Matches(e.FullPath))
				{
					if (_settings.LogCreate)
						Log("Created {0}", e.FullPath);
					_pending[e.FullPath] = new PendingFile();
				}
			}
		}

		private void OnChanged(object sender, FileSystemEventArgs e)
		{
			lock (_lock)
			{
				if (sender == _watcher && Matches(e.FullPath) && _settings.LogUpdate)
					Log("Updated {0}", e.FullPath);
			}
		}

		/// <summary>
		/// A file renamed to a matching name is new; one renamed away no longer waits.
		/// </summary>
		private void OnRenamed(object sender, RenamedEventArgs e)
		{
			lock (_lock)
			{
				if (sender != _watcher)
					return;
				_pending.Remove(e.OldFullPath);
				if (Matches(e.FullPath))
				{
					if (_settings.LogCreate)
						Log("Renamed {0} to {1}", e.OldFullPath, e.FullPath);
					_pending[e.FullPath] = new PendingFile();
				}
			}
		}

		/// <summary>
		/// A deleted file no longer waits. With HandleDelete its output goes too: the files in
		/// OutputDir with its name, whatever their extension, since a profile may change it.
		/// </summary>
		private void OnDeleted(object sender, FileSystemEventArgs e)
		{
			lock (_lock)
			{
				if (sender != _watcher || !Matches(e.FullPath))
					return;
				if (_settings.LogDelete)
					Log("Deleted {0}", e.FullPath);
				_pending.Remove(e.FullPath);
				if (_settings.HandleDelete && Directory.Exists(_settings.OutputDir))
				{
					string name = Path.GetFileNameWithoutExtension(e.FullPath);
					foreach (string output in Directory.GetFiles(_settings.OutputDir, name + ".*"))
					{
						if (Path.GetFileNameWithoutExtension(output) != name)
							continue;
						try
						{
							File.Delete(output);
							Log("Deleted output {0}", output);
						}
						catch (Exception ex)
						{
							Log("Could not delete {0}: {1}", output, ex.Message);
						}
					}
				}
			}
		}

		/// <summary>
		/// Every PollTime seconds: a waiting file is settled when it is not empty, has the same
		/// length and write time as at the poll before, and was last written WaitTime minutes ago
		/// or more; then it is processed. A file that is gone no longer waits.
		/// </summary>
		private void Poll(object state)
		{
			lock (_lock)
			{
				foreach (string file in new ArrayList(_pending.Keys))
				{
					PendingFile pf = (PendingFile)_pending[file];
					FileInfo fi = new FileInfo(file);
					if (!fi.Exists)
					{
						_pending.Remove(file);
						continue;
					}
					if (_settings.LogCheck)
						Log("Checked {0}: {1} bytes, last written {2}", file, fi.Length, fi.LastWriteTime);
					if (fi.Length > 0 && fi.Length == pf.Length && fi.LastWriteTime == pf.WriteTime
						&& fi.LastWriteTime.AddMinutes(_settings.WaitTime) <= DateTime.Now)
					{
						_pending.Remove(file);
						ProcessFile(file);
					}
					else
					{
						pf.Length = fi.Length;
						pf.WriteTime = fi.LastWriteTime;
					}
				}
			}
		}

		/// <summary>
		/// Starts ProcessExe (a name without folder is taken from the install folder) with
		/// ProcessArg: {0} is the file, {1} the same name in OutputDir.
		/// </summary>
		private void ProcessFile(string file)
		{
			string exe = _settings.ProcessExe;
			string args = null;
			try
			{
				exe = Path.Combine(Settings.AppPath, _settings.ProcessExe);
				args = string.Format(_settings.ProcessArg, file, Path.Combine(_settings.OutputDir, Path.GetFileName(file)));
				ProcessStartInfo psi = new ProcessStartInfo(exe, args);
				psi.UseShellExecute = false;
				System.Diagnostics.Process.Start(psi).Dispose();
				Log("Started {0} {1}", exe, args);
			}
			catch (Exception ex)
			{
				Log("Could not start {0} {1}: {2}", exe, args, ex.Message);
			}
		}

		private void Log(string format, params object[] args)
		{
			try
			{
				File.AppendAllText(LogFile, string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}{2}", DateTime.Now, string.Format(format, args), Environment.NewLine));
			}
			catch (IOException)
			{
			}
		}
	}
}
