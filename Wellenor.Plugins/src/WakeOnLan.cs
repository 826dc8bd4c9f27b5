/*
 * Sends a Wake-on-LAN packet to the configured MAC address through BaseSettings.WakeUp, recording
 * success unless the call throws.
 */
using System;

using Wellenor.Common;
using Wellenor.Plugins;

namespace Wellenor.Plugins
{
    [Serializable()]
    public class WakeOnLan:BaseAction
    {
        private string _wakeMac = string.Empty;

        
        public string WakeMac
        {
            get
            {
                return _wakeMac;
            }
            set
            {
                _wakeMac=value;
            }
        }

        protected override string GetDescription()
        {
            return string.Format("Send WOL packet to {0}",WakeMac);
        }

        public override void Process()
        {
            try
            {
                BaseSettings.WakeUp(WakeMac);
                lows.Info("WOL Packet Sent");
                Success=true;
            }
            catch (Exception ex)
            {
                // Any exception from WakeUp fails the action and is logged with its message.
                this.Success = false;
                lows.Info("Failed to send WOL: {0}", ex.Message);
            }
        }
    }
}
