/*
 * Holds the settings for a file watcher that runs an external program on matching files, and
 * stores them as XML in a file under Settings.AppPath. Load reads that file when it exists and
 * otherwise returns a new instance with default values, whose ProcessDir starts as
 * Settings.RecordedTvPath. Save writes the current instance back to the same path. The class is
 * marked Serializable, and each instance field has a public get/set property.
 */
using System;
using System.IO;
using Wellenor.Common;

namespace Wellenor.Common.DVRMSFileWatcher
{
	[Serializable]
	public class FWSettings
	{
		private string _ProcessExe = "DVRMStoMPEG.exe";
		/// <summary>
		/// A composite format string with two placeholders, each wrapped in escaped quotes so that
		/// a path containing spaces stays a single argument once it is formatted.
		/// </summary>
		private string _ProcessArg = "/if=\"{0}\" /of=\"{1}\"";
		private string _OutputDir;
		private string _ProcessDir;
		private int _waitTime = 5;
		private bool _handleDeletes;
		private int _pollTime = 30;
		private bool _logDelete = false;
		private bool _logUpdate = false;
		private bool _logCreate = false;
		private bool _logCheck = false;
		private int _numWorkers = 1;
		private string _watchFilter = "*.dvr-ms";

		public string ProcessExe
		{
			get { return _ProcessExe; }
			set { _ProcessExe = value; }
		}

		public string ProcessArg
		{
			get { return _ProcessArg; }
			set { _ProcessArg = value; }
		}

		public string OutputDir
		{
			get { return _OutputDir; }
			set { _OutputDir = value; }
		}

		public string ProcessDir
		{
			get { return _ProcessDir; }
			set { _ProcessDir = value; }
		}

		public int WaitTime
		{
			get { return _waitTime; }
			set { _waitTime = value; }
		}

		public bool HandleDelete
		{
			get { return _handleDeletes; }
			set { _handleDeletes = value; }
		}

		public int PollTime
		{
			get { return _pollTime; }
			set { _pollTime = value; }
		}

		public bool LogDelete
		{
			get { return _logDelete; }
			set { _logDelete = value; }
		}

		public bool LogUpdate
		{
			get { return _logUpdate; }
			set { _logUpdate = value; }
		}

		public bool LogCreate
		{
			get { return _logCreate; }
			set { _logCreate = value; }
		}

		public bool LogCheck
		{
			get { return _logCheck; }
			set { _logCheck = value; }
		}

		/// <summary>
		/// How many profiles may run at once after a throttle.
		/// </summary>
		public int NumWorkers
		{
			get { return _numWorkers; }
			set { _numWorkers = value; }
		}

		/// <summary>
		/// The files watched, e.g. "*.dvr-ms;*.mpg".
		/// </summary>
		public string WatchFilter
		{
			get { return _watchFilter; }
			set { _watchFilter = value; }
		}

        /// <summary>
        /// Computed once when the type is initialised; Load and Save both use it, so they always
        /// read and write the same file.
        /// </summary>
        private static string _settingsPath = Path.Combine(Settings.AppPath, "DVRMSFileWatcher.xml");

        public FWSettings()
		{
            // A newly created instance starts with the recorded TV path as its process directory,
            // instead of null like OutputDir.
            _ProcessDir = Settings.RecordedTvPath;
		}

		public void Save()
		{
            Wellenor.Common.Settings.SerializeXml(_settingsPath, this, true);
		}

        public static FWSettings Load()
		{
			FWSettings settings = null;
            // When the file is missing, Load returns defaults but does not write them to disk;
            // nothing is saved until Save is called.
            if (File.Exists(FWSettings._settingsPath))
			{
                settings = (FWSettings)Wellenor.Common.Settings.DeserializeXml(FWSettings._settingsPath, typeof(FWSettings));
			}
			else
			{
				settings = new FWSettings();
			}
			return settings;
		}
	}
}
