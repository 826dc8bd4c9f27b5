/*
 * Holds an integer setting and, when processed, passes it to BaseSettings.ChangeAffinity. Success
 * becomes true if that call returns, or false with the message logged if it throws.
 */
using Wellenor.Common;
using System;

namespace Wellenor.Plugins
{
    [Serializable]
    public class ChangeAffinity : BaseAction
    {
        private int _affinity;

        public string Affinity
        {
            get { return _affinity.ToString(); }
            // Convert.ToInt32 turns a null value into 0 and throws FormatException on non-numeric
            // text.
            set { _affinity = Convert.ToInt32(value); }
        }

        protected override string GetDescription()
        {
            return "Change core affinity";
        }

        public override void Process()
        {
            try
            {
                BaseSettings.ChangeAffinity(_affinity);
                Success = true;
            }
            catch (Exception ex)
            {
                Success = false;
                lows.Info("Error: {0}", ex.Message);
            }
        }
    }
}
