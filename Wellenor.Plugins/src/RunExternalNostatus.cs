using System;

using Wellenor.Common;

namespace Wellenor.Plugins
{
    /// <summary>
    /// Runs an external process without reading its output
    /// </summary>
    [Serializable]
    public class RunExternalNostatus : RunExternal
    {
        protected override string GetDescription()
        {
            if (this.ProcessName == String.Empty)
                return "Runs an external exe, cmd, or bat sliently";
            else
                return string.Format("Run {0} {1} sliently", this.ProcessName, this.ArgumentsContext);
        }

        /// <summary>
        /// Same as the base run, but the process's output is not read.
        /// </summary>
        public override void Process()
        {
            InternalProcess(true);
        }
    }
}
