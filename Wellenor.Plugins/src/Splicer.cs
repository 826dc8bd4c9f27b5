/*
 * Wraps a DvrmsSplicer: DoWork builds one for the given output and spans, subscribes the caller's
 * handlers and starts the conversion asynchronously, so it returns before the file is written.
 * UnHook detaches the same handlers.
 */
using System;
using System.IO;
using Wellenor.Common;
using System.Xml.Serialization;

namespace Wellenor.Plugins
{
    [Serializable]
    public class Splicer
    {
        public void DoWork(FileInfo outputFile, VideoSpanCollection spans, ProgressChangedEventHandler gen_ProgressChanged, ConversionCompletedEventHandler gen_ConversionComplete, bool copyMetaData)
        {
            gen = new DvrmsSplicer(outputFile, spans, copyMetaData, false);
            ((DvrmsSplicer)gen).ProgressChanged += gen_ProgressChanged;
            ((DvrmsSplicer)gen).ConversionComplete += gen_ConversionComplete;
            ((DvrmsSplicer)gen).ConvertAsync();
        }
        public void UnHook(ProgressChangedEventHandler gen_ProgressChanged, ConversionCompletedEventHandler gen_ConversionComplete)
        {
            if (gen != null)
            {
                ((DvrmsSplicer)gen).ProgressChanged -= gen_ProgressChanged;
                ((DvrmsSplicer)gen).ConversionComplete -= gen_ConversionComplete;
            }
        }

        #region Variables
        /// <summary>
        /// Holds only the splicer from the latest DoWork call, so UnHook affects that one; it stays
        /// null until DoWork runs.
        /// </summary>
        private object gen;
        #endregion
    }

}
