using System;

namespace Wellenor.Common
{
    public delegate void ConversionCompletedEventHandler(object sender, ConversionCompletedEventArgs e);

    public delegate void ProgressChangedEventHandler(object sender, ProgressChangedEventArgs e);

    /// <summary>
    /// The end of a run: Error is null when it succeeded, and Result holds what it produced.
    /// </summary>
    [Serializable]
    public class ConversionCompletedEventArgs : EventArgs
    {
        private Exception _error;
        private object _result;

        public ConversionCompletedEventArgs(Exception error, object result)
        {
            _error = error;
            _result = result;
        }

        public Exception Error
        {
            get { return _error; }
        }

        public object Result
        {
            get { return _result; }
        }
    }
}
