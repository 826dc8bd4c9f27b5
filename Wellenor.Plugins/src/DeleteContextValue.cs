/*
 * Removes one configured key, OutputFile by default, from the shared Context so later actions no
 * longer see it.
 */
using System;
using System.Collections.Generic;
using Wellenor.Common;

namespace Wellenor.Plugins
{
    [Serializable()]
    public class DeleteContextValue : BaseAction
    {
        
        private string _deleteContext = "OutputFile";
        [PluginConfigure(ConfigType.Context)]
        public string DeleteContext
        {
            get
            {
                return _deleteContext;
            }
            set
            {
                _deleteContext = value;
            }
        }

        protected override string GetDescription()
        {
            return string.Format("Delete \"{0}\" from Context", this.DeleteContext);
        }

        public override void Process()
        {
            if (Context.ContainsKey(DeleteContext))
            {
                Context.Remove(DeleteContext);
            }
            // A missing key is not an error; the action succeeds either way.
            Success = true;
        }
    }
}
