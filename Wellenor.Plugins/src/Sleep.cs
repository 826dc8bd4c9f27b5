/*
 * Pauses the action chain for a configured span and then reports success.
 */
using System;
using System.Diagnostics;

using System.Threading;

using Wellenor.Common;

namespace Wellenor.Plugins
{
	[Serializable()]
    public class Sleep : BaseAction
    {
		[PluginConfigure("Sleep Time",ConfigType.Time)]
		public string SleepTime
		{
			get
			{
				return _sleepTime.ToString();
			}
			// The text must parse as an int: Convert.ToInt32 throws otherwise, and null becomes 0.
			set
			{
				_sleepTime = Convert.ToInt32(value);
			}
		}

		[PluginConfigure("Time Type")]
		public TimeType TimeType
		{
			get
			{
				return _timeType;
			}
			set
			{
				_timeType = value;
			}
		}
		private int _sleepTime = 30;
		private TimeType _timeType = TimeType.Seconds;

		protected override string GetDescription()
		{
			return string.Format("Sleep for {0} {1}", SleepTime, Enum.GetName(typeof(TimeType),_timeType));
		}

        public override void Process()
        {
            lows.Info("Sleep.");
			// The span in milliseconds is SleepTime times the integer value of TimeType, so the
			// enum values act as millisecond multipliers.
			System.Threading.Thread.Sleep(_sleepTime * (int)_timeType);
            lows.Info("Wake.");
            this.Success = true;
        }
	}
}
