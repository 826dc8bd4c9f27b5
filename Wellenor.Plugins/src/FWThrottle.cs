/*
 * Holds a workflow step until the file named by the context key ContextFile has stopped changing.
 * A timer polls the file and releases the waiting Process once its last write time is more than
 * WaitTime minutes old and its length is above zero. When UseDefaultSettings is set, the values
 * come from the file-watcher settings. The poll callback sets Success, a WaitTime of 0 skips the
 * wait, and Context["Throttle"] receives the Throttle flag at the end.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;

using Wellenor.Common;
using Wellenor.Common.DVRMSFileWatcher;

namespace Wellenor.Plugins
{
    [Serializable]
	public class FWThrottle : BaseAction
	{
		#region Config variables
		bool _useDefaultSettings = true;
		int _waitTime = 5;
        int _pollTime = 30;

		public bool UseDefaultSettings
		{
			get {return _useDefaultSettings;}
			set {_useDefaultSettings = value;}
		}

        [NonSerialized]
		private Wellenor.Common.DVRMSFileWatcher.FWSettings _fw;

        /// <summary>
        /// WaitTime is read as minutes, through AddMinutes in PollFile, while PollTime is read as
        /// seconds for the timer period.
        /// </summary>
        [PluginConfigure(ConfigType.Integer, "UseDefaultSettings", false)]
		public string WaitTime
		{
			get {return _waitTime.ToString();}
			set {_waitTime = Convert.ToInt32(value);}
		}

        [PluginConfigure(ConfigType.Integer, "UseDefaultSettings",false)]
        public string PollTime
        {
            get { return _pollTime.ToString(); }
            set { _pollTime = Convert.ToInt32(value); }
        }
		#endregion
        [NonSerialized]
        string _fileName = string.Empty;
        string _contextFile="InputFile";
        bool _throttle = true;
        
        
        [NonSerialized]
        private ManualResetEvent _fileWait;

        [NonSerialized]
        private Timer _pollTimer;

        [PluginConfigure(ConfigType.ContextInput)]
        public string ContextFile
        {
            get { return _contextFile; }
            set { _contextFile = value; }
        }
        public bool Throttle
        {
            get { return _throttle; }
            set { _throttle = value; }
        }

        protected override string GetDescription()
        {
            return string.Format("Throttle DVRMStoMPEG");
        }

		public override void Process()
		{
			// The file-watcher settings are reloaded on every Process call, so changes to them
			// take effect on the next file.
			_fw = Wellenor.Common.DVRMSFileWatcher.FWSettings.Load();

            _fileName = (string)Context[ContextFile];

            if (!File.Exists(_fileName))
            {
                lows.Info("{0} does not exist", _fileName);
                base.Success = false;
                return;
            }

			lows.Info("FWThrottle: {0}", _fileName);

			// Default settings override both configured values and force Throttle to true.
			if (_useDefaultSettings)
			{
				_waitTime = _fw.WaitTime;
                _pollTime = _fw.PollTime;
                Throttle = true;
			}

			lows.Info("WaitTime: {0} PollTime: {1}", _waitTime, _pollTime);
			
			//Debugging give me time to attach debugger
			if ((bool)Context["Debug"])
				Thread.Sleep(10000);			

            // With a WaitTime of 0 there is no timer and no wait, and the step succeeds at once.
            if (_waitTime != 0)
            {
                using (_fileWait = new ManualResetEvent(false))
                {
                    // The first poll comes after 1 second, then every PollTime seconds; a PollTime
                    // of 0 polls every second. The timer is disposed once the wait is released.
                    using (_pollTimer = new Timer(new TimerCallback(PollFile), null, 1000, Math.Max(_pollTime, 1) * 1000))
                    {
                        lows.Info("Waiting to process file");
                        // Blocks the calling thread with no timeout until PollFile sets the event.
                        _fileWait.WaitOne();
                    }
                }
            }
            else
                base.Success = true;

            Context["Throttle"] = Throttle;
		}

        /// <summary>
        /// Runs on a timer thread. For example, with a last write at 10:00 and a WaitTime of 5, the
        /// first poll after 10:05 on a non-empty file sets Success true and releases the wait. If
        /// the file has disappeared, Success is set false and the wait is released as well.
        /// </summary>
        void PollFile(object notUsed)
        {
            if (File.Exists(_fileName))
            {
                FileInfo curFileInfo = new FileInfo(_fileName);
                DateTime curFileTime = curFileInfo.LastWriteTime;
                if (curFileTime.AddMinutes(_waitTime) < DateTime.Now && curFileInfo.Length > 0)
                {
                    lows.Info("Queue file");
                    Success = true;
                    _fileWait.Set();
                    return;
                }

                if (!(bool)Context["HideProgress"])
                    lows.Info("Waiting to process file: FT = {0} WT = {1} CT={2} LN={3}",
                        curFileTime.ToShortTimeString(), curFileTime.AddMinutes(_waitTime).ToShortTimeString(),
                        DateTime.Now.ToShortTimeString(), curFileInfo.Length);
            }
            else
            {
                lows.Info("File: {0} does not exist", _fileName);
                Success = false;
                _fileWait.Set();
                return;
            }
        }
	}
}
