/*
 * Produces the commercial breaks for the file named in Context[ContextFile] and stores them in
 * Context["Commercials"] as an ArrayList of two-element double arrays holding start and end. A
 * commercial XML already saved for the file is read first. Only when that yields no entries is a
 * CommercialAnalyzer run, with arguments built by filling ArgPattern from the file's metadata. The
 * analyzer is started asynchronously and Process blocks on mrAnalyze until ca_Complete sets it;
 * caRet carries the analyzer's result across that wait. Each CommercialFound event rewrites
 * Context["Commercials"] and writes it out through one shared DumpCommercialsXml.
 */
using System;
using System.IO;
using System.Threading;
using System.Text.RegularExpressions;
using System.Collections;
using Wellenor.Common;

namespace Wellenor.Plugins {
    [Serializable]
    class ComskipAdvanced : BaseAction {
        /// <summary>
        /// Created for each analysis in Process; ca_Complete sets it to release the Process call
        /// waiting on it.
        /// </summary>
        [NonSerialized]
        private ManualResetEvent mrAnalyze;
        /// <summary>
        /// Process presets this to 1 and only ca_Complete overwrites it, so the found commercials
        /// are read only when completion reports 0.
        /// </summary>
        [NonSerialized]
        private int caRet = 0;
        /// <summary>
        /// Created on the first CommercialFound event and reused for later ones.
        /// </summary>
        [NonSerialized]
        private DumpCommercialsXml dcx;

        /// <summary>
        /// Key into Context whose value is the media file path; it is empty by default.
        /// </summary>
        private string _contextFile = string.Empty;
        /// <summary>
        /// Each %name% is replaced by that metadata value; a name the metadata lacks is left as
        /// it is. Names containing "Date" keep only the text before the 'T', when there is one.
        /// </summary>
        private string _argPattern = "--ini=channel%WM/MediaOriginalChannel%.ini";

        [PluginConfigure(ConfigType.File)]
        public string ContextFile {
            get { return _contextFile; }
            set { _contextFile = value; }
        }
        public string ArgPattern {
            get { return _argPattern; }
            set { _argPattern = value; }
        }

        protected override string GetDescription() {
            return "Scan with Comskip";
        }

        public override void Process() {
            try {
                string filename = (string)Context[ContextFile];
                Hashtable mData = lows.GetMetaTags((string)Context[ContextFile], MediaInfoDetail.Attributes);
                string argP = ArgPattern;
                
                // If a pattern was passed in, parse it
                if (mData != null && ArgPattern != string.Empty) {
                    // Example: the default pattern has one match whose group 1 is
                    // WM/MediaOriginalChannel; if that metadata value is 5, the argument becomes
                    // --ini=channel5.ini.
                    MatchCollection mc = Regex.Matches(ArgPattern, @"%([^%]+)%");

                    foreach (Match m in mc) {
                        MetadataItem mi = (MetadataItem)mData[m.Groups[1].Value]; 
                        if (mi == null)
                            continue;
                        string value = (string)mi.Value;

                        // If the value is a date remove the time portion
                        if (m.Value.IndexOf("Date") > -1 && value.IndexOf("T") > -1)
                            argP = argP.Replace(m.Value, value.Substring(0, value.IndexOf("T")));
                        else
                            argP = argP.Replace(m.Value, value);
                    }
                }

                // The XML is looked up under the shared ComXmlPath, or beside the media file when
                // StoreXmlWithFiles is set.
                string xmlPath = BaseAction.mySettings.ComXmlPath;
                if (BaseAction.mySettings.StoreXmlWithFiles) {
                    xmlPath = Path.GetDirectoryName((string)Context[ContextFile]);
                }
                
                string xmlFile = FindCommercials.GetXmlFilename((string)Context[ContextFile]);

                ArrayList commList = FindCommercials.ReadCommercials(Path.Combine(xmlPath, xmlFile));

                // An empty list starts a fresh scan; otherwise the stored commercials are reused
                // and the analyzer never runs.
                if (commList.Count == 0) {
                    CommercialCollection cc = null;

                    // Preset to a nonzero value, so a run that does not report 0 leaves cc null
                    // and yields an empty list.
                    caRet = 1;
                    using (CommercialAnalyzer ca = new CommercialAnalyzer(filename, argP)) {
                        using (mrAnalyze = new ManualResetEvent(false)) {
                            // The handlers are attached before AnalyzeAsync so events raised early
                            // are not lost; WaitOne then blocks until ca_Complete sets the event.
                            ca.Progress += new AnalyzerProgressEventHandler(ca_Progress);
                            ca.Complete += new AnalyzerCompletedEventHandler(ca_Complete);
                            ca.CommercialFound += new AnalyzerFoundCommercial(ca_CommercialFound);
                            ca.Context = Context;
                            ca.AnalyzeAsync();
                            mrAnalyze.WaitOne();
                            if (caRet == 0) {
                                cc = ca.GetFoundCommercials();
                            }
                        }
                    }

                    // A null cc becomes an empty list, which makes Success false below.
                    commList = formatCommercials(cc);
                }

                // Stored even when empty, replacing any partial list that ca_CommercialFound wrote
                // during the scan.
                Context["Commercials"] = commList;

                if (commList.Count > 0) {
                    Success = true;
                }
                else {
                    lows.Info("No commercials found");
                    Success = false;
                }
            }
            catch (Exception err) {
                lows.Info("Comskip scan failed: {0}"
                    , err.Message);
                Success = false;
            }
        }
        /// <summary>
        /// Turns each Commercial into a {startTime, endTime} pair; a null collection gives an empty
        /// list rather than an exception.
        /// </summary>
        private ArrayList formatCommercials(CommercialCollection cc) {
            ArrayList commList = new ArrayList(); 
            if (cc != null) {
                foreach (Commercial com in cc) {
                    double[] comm = new double[2];
                    comm[0] = com.startTime;
                    comm[1] = com.endTime;
                    commList.Add(comm);
                }
            }

            return commList;
        }

        /// <summary>
        /// Context["HideProgress"] must be present and hold a bool, because the unboxing cast
        /// throws otherwise; a 0% update is never logged.
        /// </summary>
        protected void ca_Progress(object sender, ProgressEventArgs e) {
            if (!(bool)Context["HideProgress"] && e.ProgressPercentage > 0) {
                lows.Info(string.Format("{0:##.##}%", e.ProgressPercentage));
            }
        }

        /// <summary>
        /// Records the result code before setting mrAnalyze, so the woken Process reads the final
        /// caRet.
        /// </summary>
        protected void ca_Complete(object sender, CompletedEventArgs e) {
            caRet = e.Result;
            if (e.Error != null) {
                lows.Info(e.Error.Message);
                Success = false;
            }
            else {
                lows.Info("Finished Commercial Detectection");
            }

            //If we have an Async thread.
            if (mrAnalyze != null) {
                mrAnalyze.Set();
            }
        }

        /// <summary>
        /// Publishes the commercials found so far to Context and writes them through dcx; failures
        /// are only printed to the console, so they do not propagate into the analyzer.
        /// </summary>
        private void ca_CommercialFound(CommercialFoundEventArgs e) {
            try {
                Context["Commercials"] = formatCommercials(e.FoundCommercials);
                if (dcx == null) {
                    dcx = new DumpCommercialsXml();
                }
                dcx.Context = Context;

                dcx.Process();
            }
            catch (Exception err) {
                Console.WriteLine(err.ToString());
            }
        }
    }
}
