/*
 * Runs one BaseAction either on the calling thread (Run) or on a thread-pool thread (RunAsync).
 * Either way, ConversionComplete reports the outcome: a null error with the action's Context, or
 * the failure. The constructor subscribes a private handler that clears the busy flag. This lets
 * RunAsync be called again once a run has finished.
 */
using System;
using System.Collections;

namespace Wellenor.Common
{
    public class BaseActionRunner
    {
        BaseAction _action;

        public event ConversionCompletedEventHandler ConversionComplete;

        private delegate object ConvertHandler();

        /// <summary>
        ///	Initialize BaseActionRunner class
        /// </summary>
        /// <param name="action">
        ///	Action to run
        /// </param>
        public BaseActionRunner(BaseAction action)
        {
            if (action == null)
            {
                throw new ArgumentNullException("action");
            }
            _action = action;
            // Handlers run in the order they were added, so the busy flag is cleared before any
            // outside listener sees the completion.
            this.ConversionComplete += new ConversionCompletedEventHandler(ResetWhenConversionComplete);
        }

        public Hashtable Run()
        {
            try
            {
                _action.Process();
                // A step that returns without setting Success has failed, so listeners get an error.
                OnConversionComplete(_action.Success ? null : new Exception("The action did not complete successfully"), _action.Context);
                return _action.Context;
            }
            catch (Exception err)
            {
                // Listeners get a null result alongside the error, and the exception still reaches
                // a synchronous caller.
                OnConversionComplete(err, null);
                throw err;
            }
        }

        /// <summary>
        /// Set by RunAsync and cleared only by the completion event. It is volatile because it is
        /// written on the pool thread and read on the caller's thread.
        /// </summary>
        private volatile bool _asyncRunning;
        /// <summary>
        ///	Begins asynchronously conversion operation.
        /// </summary>
        public void RunAsync()
        {
            // A second RunAsync before the first one has raised ConversionComplete throws instead
            // of starting a parallel run on the same action.
            if (_asyncRunning)
            {
                throw new InvalidOperationException();
            }
            else
            {
                _asyncRunning = true;
                ConvertHandler convertHandler = new ConvertHandler(Run);
                // No callback or EndInvoke is used, so the async outcome reaches callers only
                // through ConversionComplete.
                convertHandler.BeginInvoke(null, null);
            }
        }

        private void ResetWhenConversionComplete(object sender, ConversionCompletedEventArgs e)
        {
            _asyncRunning = false;
        }
        protected void OnConversionComplete(Exception error, object result)
        {
            if (ConversionComplete != null)
            {
                ConversionComplete(this, new ConversionCompletedEventArgs(error, result));
            }
        }
    }

}
