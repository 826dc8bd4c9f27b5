/*
 * Stores a configured number of minutes in Context["Timeout"] for later actions.
 */
using System;

using Wellenor.Common;

namespace Wellenor.Plugins
{
    /// <summary>
    /// Sets a maximum action time in the context
    /// </summary>
    [Serializable]
    class CreateTimeout : BaseAction
    {
        private string _numMinutes = "0";

        [PluginConfigure("Timeout Minutes", ConfigType.Metadata)]
        public string NumMinutes
        {
            get { return _numMinutes; }
            set 
            {
                // The result is discarded; the call only makes text that is not a whole number
                // throw before it is stored.
                Convert.ToInt32(value);
                _numMinutes = value;
            }
        }

        protected override string GetDescription()
        {
            return string.Format("Create a maximum action time of {0} minutes.", NumMinutes);
        }

        public override void Process()
        {
            // The value is stored as the original string.
            Context["Timeout"] = NumMinutes;
            this.Success = true;
        }
    }
}
