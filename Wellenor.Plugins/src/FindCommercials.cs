/*
 * Produces a list of commercial breaks for the file named in the context and stores it, with the
 * file paths used, back into the context for later actions. Process first looks for breaks saved
 * earlier, either as XML in the configured folder or beside the recording, or as a tab-separated
 * .edl beside it. It runs the commercial analyzer only when none were found. The analyzer runs
 * asynchronously: Process blocks on a ManualResetEvent that the completion handler sets, while a
 * found-commercial handler writes intermediate results through DumpCommercialsXml. Each break is a
 * two-element double array holding the start and end times.
 */
using System;
using System.Collections;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.IO;
using System.Xml;
using System.Threading;


using Wellenor.Common;

namespace Wellenor.Plugins
{
	[Serializable()]
    public class FindCommercials : BaseAction
    {
        #region Member Variables
        /// <summary>
        /// Names the context key that holds the recording path; it is not the path itself.
        /// </summary>
        private string _ContextFile = "InputFile";
        private bool _useDefaultSettings = true;
        /// <summary>
        /// Created on the first found-commercial event and reused for later ones; it is not
        /// serialized with the action.
        /// </summary>
        [NonSerialized()]
        private DumpCommercialsXml dcx;
        private AnalyzerPreference _commercialAnalyzer;

        /// <summary>
        /// Exists only while Process waits for the analyzer; ca_Complete sets it to release that
        /// wait.
        /// </summary>
        [NonSerialized()]
        private ManualResetEvent mrAnalyze;

        [NonSerialized()]
        private int caRet;
        #endregion

        #region Properties
        /// <summary>
        /// When true, Process replaces CommercialAnalyzer with the analyzer from the application
        /// settings before detection.
        /// </summary>
        public bool UseDefaultSettings
        {
            get
            {
                return _useDefaultSettings;
            }
            set
            {
                _useDefaultSettings = value;
            }
        }

        [PluginConfigure(ConfigType.Analyzer, "UseDefaultSettings", false)]
        public AnalyzerPreference CommercialAnalyzer
        {
            get
            {
                return _commercialAnalyzer;
            }
            set
            {
                _commercialAnalyzer = value;
            }
        }

        [PluginConfigure(ConfigType.Generic)]
        public string ContextFile
        {
            get
            {
                return _ContextFile;
            }
            set
            {
                _ContextFile = value;
            }
        }
        #endregion
        protected override string GetDescription()
        {
            return "Find Commercials in file";
		}

		/// <summary>
		/// Reads every commercial element under root, taking the start and end attributes in
		/// invariant format. A missing file gives an empty list, and a missing attribute throws to
		/// the caller.
		/// </summary>
		public static ArrayList ReadCommercials(string commFile)
		{
			ArrayList al = new ArrayList();
			if (File.Exists(commFile))
			{
				lows.Info("Commercials xml file exists");

                XmlDocument xdoc = new XmlDocument();
                xdoc.Load(commFile);

				foreach (XmlNode cn in xdoc.SelectNodes(@"/root/commercial"))
				{
					double[] times = new double[2];
					times[0] = XmlConvert.ToDouble(cn.Attributes["start"].Value);
					times[1] = XmlConvert.ToDouble(cn.Attributes["end"].Value);
					al.Add(times);
				}
			}
			return al;
		}

		/// <summary>
		/// Reading stops at end of file or at the first empty line, so breaks after a blank line
		/// are not read.
		/// </summary>
		public static ArrayList ReadEdlCommercials(string commFile)
		{
			ArrayList al = new ArrayList();
			if (File.Exists(commFile))
			{
				using (StreamReader sr = File.OpenText(commFile))
				{
					string sLine = sr.ReadLine();
					while (!String.IsNullOrEmpty(sLine))
					{
						double[] times = new double[2];
						// A line must begin with two decimal numbers, each followed by a tab.
						// "12.50\t45.00\t0" yields 12.5 to 45.0, and "12\t45\t0" does not match.
						// "45.0\t12.0\t0" matches but is dropped because its start is not below
						// its end.
						Match m = Regex.Match(sLine, @"^(?<start>\d+\.\d+)\t(?<end>\d+\.\d+)\t", RegexOptions.Compiled);
						if (m.Success)
						{
							times[0] = XmlConvert.ToDouble(m.Groups["start"].Value);
							times[1] = XmlConvert.ToDouble(m.Groups["end"].Value);
							if (times[0] < times[1])
							{
								al.Add(times);
							}
						}
						sLine = sr.ReadLine();
					}
				}
			}
			return al;
		}

        /// <summary>
        /// Keeps only the file name, so callers combine it with a folder of their choice, as
        /// Process does with the configured commercial XML path.
        /// </summary>
        public static string GetXmlFilename(string dvrmsFile)
        {
            return Path.GetFileName(BaseAction.ChangeFileExtension(dvrmsFile, @"xml"));
        }

        public override void Process()
        {

			string FileToProcess,comXml, filename;
			comXml = mySettings.ComXmlPath;
			filename = GetXmlFilename((string)Context[ContextFile]);
			string commFile = Path.Combine(comXml, filename);

			try
			{
				string tmpPath = mySettings.TempDirectory;
				FileToProcess = (string)Context[ContextFile];
				string pathOnly = Path.GetFileName(FileToProcess);
				//commFile will be changed if reading from a source other that the com.xml path
				//later, so for now use the _ variants
				string _edlFilename = BaseAction.ChangeFileExtension((string)Context[ContextFile], ".edl");
				string _xmlFilename = BaseAction.ChangeFileExtension((string)Context[ContextFile], ".xml");

				Settings applicSettings = new Settings();

				bool foundEdlFile = false;

				ArrayList finalCommercials = null;

				// Sources are tried in order. With UseSage only the .edl beside the recording
				// counts. Otherwise the XML in the configured folder comes first, then the XML
				// beside the recording, then the .edl, which is also saved as XML beside the
				// recording or in the configured folder depending on StoreXmlWithFiles.
				if (applicSettings.UseSage)
				{
					if (File.Exists(_edlFilename))
					{
						lows.Info("Edl file exists.");
						finalCommercials = ReadEdlCommercials(_edlFilename);
						foundEdlFile = true;
					}
					else
					{
						finalCommercials = new ArrayList();
					}
				}
				else if (File.Exists(commFile))
				{
					finalCommercials = ReadCommercials(commFile);
				}
				else if (File.Exists(_xmlFilename))
				{
					finalCommercials = ReadCommercials(_xmlFilename);
					commFile = _xmlFilename;
				}
				else if (File.Exists(_edlFilename))
				{
					lows.Info("Edl file exists.");
					finalCommercials = ReadEdlCommercials(_edlFilename);
					foundEdlFile = true;
					if (applicSettings.StoreXmlWithFiles)
					{
						DumpCommercialsXml.WriteCommercials(_xmlFilename, finalCommercials);
						commFile = _xmlFilename;
					}
					else
					{
						DumpCommercialsXml.WriteCommercials(commFile, finalCommercials);
					}
				}
				else
				{
					//file not present, no others found
					//set our array up so it's not null
					finalCommercials = new ArrayList();
				}


				// Detection runs only when nothing was read and no .edl was found. An .edl with no
				// valid lines therefore still skips detection and later counts as success.
				if (finalCommercials.Count == 0 && !foundEdlFile)
				{
                    //begin commercial detection
                    CommercialCollection cc = null;

                    #region Optional Defaults
                    if (UseDefaultSettings)
                    {
                        #region Get Analyzer Prefs
                        this.CommercialAnalyzer = mySettings.CommercialAnalyzer;

                        #endregion
                    }
                    #endregion

                    // Waits in ten-second steps until the file is ScanWait minutes old. A file
                    // created two minutes ago with a ScanWait of 5 waits about three more minutes.
                    while (File.GetCreationTime(FileToProcess).AddMinutes(mySettings.ScanWait) > DateTime.Now)
                    {
                        lows.Info("Wait 10 seconds before scanning file");
                        Thread.Sleep(10000);
                    }


                    bool settingChanged = false;
                    ProcessPriorityClass priority = ProcessPriorityClass.Normal;
                    using (Process p = System.Diagnostics.Process.GetCurrentProcess())
                    {
                        priority = p.PriorityClass;
                    }

                    try
                    {
                        // Background priority is requested only when the process already runs at
                        // Idle, and settingChanged records whether the finally block must undo it.
                        if (priority == ProcessPriorityClass.Idle)
                        {
                            lows.Info("Set background priority, if running on Vista/7");
							settingChanged = BaseSettings.SetBackgroundPriority();
                        }

                        lows.Info("Create Analyzer: {0}", this.CommercialAnalyzer);

                        using (CommercialAnalyzer ca = new CommercialAnalyzer(FileToProcess, this.CommercialAnalyzer))
                        {
                            using(mrAnalyze = new ManualResetEvent(false))
                            {
                                // An optional MaxScanTime in the context limits the scan, and its
                                // value must convert to an int.
                                if (Context.ContainsKey(@"MaxScanTime"))
                                {
                                    ca.MaxScanTime = Convert.ToInt32(Context[@"MaxScanTime"]);
                                }

                                ca.Progress += new AnalyzerProgressEventHandler(ca_Progress);
                                ca.Complete += new AnalyzerCompletedEventHandler(ca_Complete);
                                // Intermediate results are written only outside Sage mode,
                                // matching the .edl-only source used there.
                                if (!applicSettings.UseSage)
                                {
                                    ca.CommercialFound += new AnalyzerFoundCommercial(ca_CommercialFound);
                                }
                                ca.Context = Context;

                                ca.AnalyzeAsync();

                                // Blocks until ca_Complete signals. The results are fetched only
                                // after that, while the analyzer is still undisposed.
                                mrAnalyze.WaitOne();

                                cc = ca.GetFoundCommercials();
                            }
                        }
                    }
                    finally
                    {
                        if (settingChanged)
                        {
                            lows.Info("Reset background priority");
							BaseSettings.ResetBackgroundPriority();
                        }
                    }

					// A null collection, as when an exception stopped detection before results
					// were fetched, becomes an empty list.
					finalCommercials = formatCommercials(cc);
				}

				// CommercialFile points to whichever XML was read or written, or to the
				// configured-folder path when none existed.
				Context["CommercialFile"] = commFile;
				Context["Commercials"] = finalCommercials;
				Context["EdlFile"] = _edlFilename;
				
				// Success is set here regardless of what ca_Complete reported, so an empty result
				// fails and a found .edl succeeds.
				if (finalCommercials.Count > 0 || foundEdlFile)
				{
					Success = true;
				}
				else
				{
					lows.Info("No commercials found");
					Success = false;
				}
			}
			catch (Exception e)
			{
				lows.Info(e.Message);
				Success = false;
			}
        }

        /// <summary>
        /// Turns each Commercial into a start/end pair, kept in the collection's order; a null
        /// collection gives an empty list.
        /// </summary>
        private ArrayList formatCommercials(CommercialCollection cc)
        {
            ArrayList sort = new ArrayList();
            if (cc != null)
            {
                foreach (Commercial c in cc)
                {
                    double[] times = new double[2];
                    times[0] = c.startTime;
                    times[1] = c.endTime;
                    sort.Add(times);
                }
            }

            return sort;
        }

        #region Commercial Analyzer Thread End
        protected void ca_Progress(object sender, ProgressEventArgs e)
        {
            // Progress is logged only when HideProgress is false and the percentage is above zero;
            // the context must hold a bool under that key.
            if (!(bool)Context["HideProgress"])
            {
                if (e.ProgressPercentage > 0)
                {
                    lows.Info(string.Format("{0:##.##}%", e.ProgressPercentage));
                }
            }
        }

        protected void ca_Complete(object sender, CompletedEventArgs e)
        {
            // Keeps the analyzer's result code in caRet. An error is logged and clears Success,
            // which Process sets again afterwards.
            caRet = e.Result;
            if (e.Error != null)
            {
                lows.Info(e.Error.Message);
                Success = false;
            }
            else
            {
                lows.Info("Finished Commercial Detectection");
            }
            // Releases the wait in Process, but only when a wait has been set up.
            if (mrAnalyze != null)
            {
                mrAnalyze.Set();
            }
        }

        private void ca_CommercialFound(CommercialFoundEventArgs e)
        {
            try
            {
                // Replaces the context's list with the results so far and dumps them through the
                // shared DumpCommercialsXml. Failures are printed to the console so they do not
                // reach the analyzer.
                Context["Commercials"] = formatCommercials(e.FoundCommercials);

                if (dcx == null)
                {
                    dcx = new DumpCommercialsXml();
                }
                dcx.Context = Context;
                dcx.Process();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }
        #endregion
    }
}
