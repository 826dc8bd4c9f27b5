/*
 * This event data carries a progress percentage as a double, fixed at construction.
 */
using System;

namespace Wellenor.Plugins
{
    public class ProgressEventArgs : EventArgs
    {
        public readonly double ProgressPercentage;

        public ProgressEventArgs(double percentage)
        {
            ProgressPercentage = percentage;
        }
    }
}
