/*
 * This event data reports completion with an integer result and an exception or null, both fixed
 * at construction.
 */
using System;

namespace Wellenor.Plugins
{
    public class CompletedEventArgs : EventArgs
    {
        public readonly int Result;
        public readonly Exception Error;

        public CompletedEventArgs(Exception error, int result)
        {
            Error = error;
            Result = result;
        }
    }
}
