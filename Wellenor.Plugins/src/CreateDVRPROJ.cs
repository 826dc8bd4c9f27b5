/*
 * Builds a project file listing the parts of the input recording that lie outside detected
 * commercials. Process walks Context["Commercials"], an ArrayList of start/end pairs in seconds,
 * and keeps the gap before each commercial. It then adds the tail up to the recording's Duration
 * metadata. Spans of two seconds or less are dropped, and the collection is serialized under the
 * output name with a dvr-proj extension.
 */
using System;
using System.Collections;
using System.IO;
using System.Diagnostics;
using System.Xml.Serialization;

using Wellenor.Common;

namespace Wellenor.Plugins
{
    /// <summary>
    /// Create the dvr-proj video proj file
    /// </summary>
    [Serializable]
    public class CreateDVRPROJ : BaseAction
    {
        /// <summary>
        /// Description of the action
        /// </summary>
        /// <returns></returns>
        protected override string GetDescription()
        {
            return "Output DVR-PROJ file";
        }

        /// <summary>
        /// Create the dvr-proj file
        /// </summary>
        public override void Process()
        {
            double start_pos = 0;
            VideoSpanCollection spanCollection = new VideoSpanCollection();
            double total_seconds;

            ArrayList Commercials = (ArrayList)Context["Commercials"];
            string InputFile = (string)Context["InputFile"];
            string OutputFile = (string)Context["OutputFile"];
            Context["OutputFile"] = OutputFile;
            if (Commercials == null)
            {
                lows.Info("Commercials not loaded");
                Success = false;
                return;
            }

            if (InputFile == null)
            {
                lows.Info("InputFile cannot be null.");
                Success = false;
                return;
            }

            if (!File.Exists(InputFile))
            {
                lows.Info("InputFile must exist");
                Success = false;
                return;
            }

            try
            {
                // The pairs must be in ascending order, because each commercial's start ends the
                // current span and its end starts the next. Example: the pairs [300,420] and
                // [900,1020] give the spans 0–300 and 420–900, with 1020 carried to the tail.
                foreach (double[] dur in Commercials)
                {
                    VideoSpan span = new VideoSpan();
                    span.File = new FileInfo(InputFile);
                    span.StartPosition = start_pos;
                    span.StopPosition = dur[0];
                    start_pos = dur[1];
                    // A commercial that starts at 0 yields a zero-length first span, which this
                    // test drops.
                    if (span.StopPosition - span.StartPosition > 2)
                    {
                        spanCollection.Add(span);
                        DvrmsCutOutCommercials.LogSpan(span);
                    }
                    else
                        lows.Info("Span is smaller than 2 seconds : span length = {0}", span.StopPosition - span.StartPosition);
                }

                // Grab the duration property of the item
                IDictionary metaData = (IDictionary)Context["MetaData"];

                MetadataItem md = (MetadataItem)metaData["Duration"];
                // Duration is in 100-nanosecond units, and the long division truncates, so
                // 18,005,000,000 becomes 1800 seconds.
                total_seconds = Convert.ToInt64(md.Value) / 10000000;
                VideoSpan span_rec = new VideoSpan();
                span_rec.File = new FileInfo(InputFile);
                span_rec.StartPosition = start_pos;
                span_rec.StopPosition = total_seconds;
                // With a duration of 1800, the earlier example adds 1020–1800; a final commercial
                // that ends exactly at the duration leaves nothing to add.
                if (span_rec.StartPosition != span_rec.StopPosition)
                {
                    if (span_rec.StopPosition - span_rec.StartPosition > 2)
                    {
                        spanCollection.Add(span_rec);
                        DvrmsCutOutCommercials.LogSpan(span_rec);
                    }
                    else
                        lows.Info("Span is smaller than 2 seconds : span length = {0}", span_rec.StopPosition - span_rec.StartPosition);
                }

                // Only the local OutputFile gets the new extension; Context["OutputFile"] keeps
                // the name read above.
                OutputFile = ChangeFileExtension(OutputFile, "dvr-proj");
                BaseSettings.Serialize(OutputFile, spanCollection);
                lows.Info("dvr-proj file saved to - {0}", OutputFile);
                this.Success = true;
            }
            catch (System.Exception exp)
            {
                lows.Info(exp.Message);
                this.Success = false;
            }
        }
    }
}
