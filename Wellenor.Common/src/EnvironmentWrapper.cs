using System;

namespace Wellenor.Common
{
    /// <summary>
    /// The process's environment variables.
    /// </summary>
    public static class EnvironmentWrapper
    {
        /// <summary>
        /// The variable's value, or null when it is not set.
        /// </summary>
        public static object GetEnvironment(string name)
        {
            return Environment.GetEnvironmentVariable(name);
        }
    }
}
