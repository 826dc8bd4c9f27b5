/*
 * Drives a console run from start to finish. It parses the arguments, fills a shared Context
 * hashtable, lets a subclass adjust it through ConsoleFunction, and sets process priority and CPU
 * affinity. It then reads the input file's metadata, polling for it when needed, and chooses
 * action profiles either by the /act name or by testing the stored condition definitions in
 * Ordinal order. Each chosen profile runs against the same Context while a timer keeps the machine
 * from sleeping. OutputHelpLine formats the help text into two aligned columns.
 */
using System;
using System.IO;
using System.Threading;
using System.Reflection;
using System.Diagnostics;
using System.Security.Principal;
using System.Collections;
using System.Collections.Generic;

namespace Wellenor.Common
{
    public class ConsoleBase
    {
        /// <summary>
        /// Help layout: parameters are indented 2 spaces, and their descriptions start at column
        /// 21.
        /// </summary>
        public const int L_HELP_LINE_COL_1 = 2;
        public const int L_HELP_LINE_COL_2 = 21;
    
        public ConsoleBase()
        {
        }

        public void ConsoleMain(string[] args, string sDescription, string sAdditionalParams)
        {
            CommandLine cl;
            string sWorkingDirectory;
            // Created outside the try block, so a failure in Settings propagates to the caller
            // instead of being printed.
            Settings settings = new Settings();
            try
            {
                cl = new CommandLine(args);
                // No arguments, /? or /help only print the standard help and the subclass's
                // SpecificHelp, and nothing is processed.
                if (cl.Length == 0 || cl.Exists("/?") || cl.Exists("/help"))
                {
                    OutputHelpString(sDescription, sAdditionalParams);
                    this.SpecificHelp();
                    return;
                }

                // Without /wd the process's current directory is used. A given /wd is passed
                // through lows.MapPath first.
                if (!cl.Value(out sWorkingDirectory, "/wd"))
                {
                    sWorkingDirectory = lows.CurrentDirectory;
                }
                else
                {
                    sWorkingDirectory = lows.MapPath(sWorkingDirectory);
                }

                lows.DirectoryExists(sWorkingDirectory, "Working directory /wd");

                ConditionProfiles cps;
                // Create a Context hashtable which will be passed in to each component to read/write values from
                Hashtable Context = new Hashtable();
                Context["Debug"] = cl.Exists("/debug");
                // /of, /if and /gf are each resolved against the working directory by
                // lows.StandardFileProperty.
                Context["OutputFile"] = lows.StandardFileProperty(cl, "/of", sWorkingDirectory);
                Context["InputFile"] = lows.StandardFileProperty(cl, "/if", sWorkingDirectory);
                Context["Graph"] = lows.StandardFileProperty(cl, "/gf", sWorkingDirectory);
                Context["WorkingDirectory"] = sWorkingDirectory;
                Context["HideProgress"] = cl.Exists("/hideprogress");
                Context["InstallDir"] = settings.InstallDir;
                Context["RunDir"] = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                Context["TempFolder"] = settings.TempDirectory;

                try
                {
                    // deactivate WER dialogs, if WER is not installed on this box, an exception will be throw.
                    // Also, don't disable WER on Windows XP, since it takes forever to get the original values back.
                    if (Environment.OSVersion.Version.Major > 5)
                    {
                        BaseSettings.DisableWer();
                    }
                }
                catch (Exception e)
                {
                    // The WER failure is only logged, so processing carries on with dialogs in
                    // whatever state they were.
                    lows.Info("WER Error: {0}", e.Message);
                }

                lows.Info(string.Format("InputFile={0}", (string)Context["InputFile"]));

                // Runs before priority, affinity and metadata are handled, so a subclass can read
                // its own options and change Context. For example, changing InputFile here changes
                // which file the metadata lookup uses.
                ConsoleFunction(cl, Context);
                Console.WriteLine("Processing actions, this may take some time!!");

                using (Process currentProcess = Process.GetCurrentProcess())
                {
                    if (cl.Exists("/p"))
                    {
                        // The number is cast straight to ProcessPriorityClass. For example, 64 is
                        // Idle and 128 is High. A non-numeric /p throws FormatException, which the
                        // outer catch prints.
                        int priority = Convert.ToInt32(cl.Value("/p"));
                        currentProcess.PriorityClass = (ProcessPriorityClass)priority;
                    }
                    else
                    {
                        currentProcess.PriorityClass = settings.DefaultPriority;
                    }
                }

                int affinity = 0;
                if (cl.Exists("/a"))
                {
                    affinity = Convert.ToInt32(cl.Value("/a"));
                }
                else
                {
                    affinity = settings.DefaultAffinity;
                }
                // 15 to 1 for 4 core
                // 3 to 1 for 2 core
                BaseSettings.ChangeAffinity(affinity);

                // Later code treats an empty string as meaning that no profile was named.
                string act = cl.Value("/act");

                Profiles profiles = lows.GetProfiles();

                // A case-insensitive ".xml" suffix is stripped, so metadata and actions use the
                // file named without it. For example, "show.ts.xml" becomes "show.ts".
                if (Path.GetExtension((string)Context["InputFile"]).ToLower() == ".xml")
                {
                    string inputFile = (string)Context["InputFile"];
                    Context["InputFile"] = inputFile.Remove(inputFile.Length - 4);
                }

                // MediaInfoDetail is a bit set, so adding MediaInfo gives FileInfo|MediaInfo,
                // which is 0x01|0x02 = 0x03.
                MediaInfoDetail mediaInfoDetail = MediaInfoDetail.FileInfo;

                if (settings.AddMediaTypeToMetadata)
                {
                    mediaInfoDetail = MediaInfoDetail.MediaInfo | mediaInfoDetail;
                }

                Hashtable MetaTags = lows.GetMetaTags((string)Context["InputFile"], false, mediaInfoDetail);

                // Two or fewer entries count as having no usable metadata.
                if (MetaTags == null || MetaTags.Count <= 2)
                {
                    // Waiting happens only when no /act was given and DelayProcessing is Nothing
                    // or Both. Nothing also runs the detection profile first, while Both only
                    // polls. Any other setting logs a warning and continues.
                    if ((settings.DelayProcessing == ProcessingDelayType.Nothing ||
                        settings.DelayProcessing == ProcessingDelayType.Both) && act == string.Empty)
                    {
                        lows.Info("Couldn't retrieve meta data");
                        if (settings.DelayProcessing == ProcessingDelayType.Nothing)
                        {
                            lows.Info("Running detection profile");
                            ActionCollection profile = profiles[settings.DetectionProfile];
                            if (profile != null)
                            {
                                lows.Info(string.Format("Profile = {0}", profile.Name));
                                profile.Run(Context);
                            }
                            else
                            {
                                lows.Info("Could not load Profile = {0}", settings.DetectionProfile);
                            }
                        }
                        // MaxWait is compared in minutes using integer division. For example, with
                        // a 30 s poll and MaxWait 5, i = 0..9 give 0..4 and pass, while i = 10
                        // gives 5 and stops. That allows at most 10 sleeps, or 300 s. The loop
                        // also ends as soon as more than two tags are read.
                        for (int i = 0; (MetaTags == null || MetaTags.Count <= 2) && i * settings.MetaDataPollSec / 60 < settings.MaxWait; i++)
                        {
                            lows.Info("Wait {0} seconds for metadata. Iteration {1}.", settings.MetaDataPollSec, i);
                            Thread.Sleep(settings.MetaDataPollSec * 1000);
                            MetaTags = lows.GetMetaTags((string)(Context["InputFile"]), false, mediaInfoDetail);
                        }
                    }
                    else
                    {
                        lows.Info("Meta data could not be read, some actions may not function properly");
                    }
                }
                // Stored even when it is still null or sparse, so actions must handle missing
                // metadata.
                Context["MetaData"] = MetaTags;

                List<ActionCollection> actionCollectionList = new List<ActionCollection>();

                // A named profile overrides condition testing entirely. An unknown name leaves the
                // list empty, and nothing runs.
                if (act != string.Empty)
                {
                    if (profiles.ContainsKey(act))
                    {
                        ActionCollection ac = profiles[act];
                        actionCollectionList.Add(ac);
                    }
                    else
                    {
                        lows.Info("{0} is not a valid profile name", act);
                    }
                }
                else
                {
                    // ConditionProfiles yields definitions in ascending Ordinal. A match stops the
                    // search unless ContinueOnMatch is set, even when its ProfileName has no
                    // profile.
                    cps = lows.GetConditions();
                    foreach (ConditionDefinition cd in cps)
                    {
                        lows.Info(string.Format("Testing \"{0}\"", cd.Description));
                        if (lows.TestConditions(MetaTags, cd.CC, cd.Operator))
                        {
                            lows.Info(string.Format("\"{0}\" is a match.", cd.Description));
                            ActionCollection ac = profiles[cd.ProfileName];
                            if (ac != null)
                                actionCollectionList.Add(ac);

                            if (!cd.ContinueOnMatch)
                                break;
                        }
                    }
                }

                if (actionCollectionList.Count > 0)
                {
                    Timer standbyTimer = null;
                    try
                    {
                        if (settings.PreventStandby)
                        {
                            // First fires after 20 s, then every 20 s, on a thread-pool thread
                            // while the profiles run.
                            standbyTimer = new Timer(PreventStandby, null, 20000, 20000);
                        }
                        // All profiles share one Context, so values written by an earlier profile
                        // are visible to later ones.
                        foreach (ActionCollection actionCollection in actionCollectionList)
                        {
                            lows.Info(string.Format("Run Profile = {0}", actionCollection.Name));
                            actionCollection.Run(Context);
                        }
                    }
                    finally
                    {
                        // The finally block stops the timer even when a profile throws, so standby
                        // prevention never outlives the run.
                        if (standbyTimer != null)
                        {
                            standbyTimer.Dispose();
                        }
                    }
                }
                else
                {
                    // In the condition path act is empty, so this message names no profile.
                    lows.Info("Could not load Profile = {0}", act);
                }
            }
            catch (Exception eg)
            {
                // Every failure ends here as printed text, and nothing propagates to the caller.
                Console.WriteLine("\n\n" + eg.ToString() + "\n\nuse /? for help");
            }
        }

        /// <summary>
        /// Timer callback. Each tick resets the system standby timer and registers a wake-up event
        /// with the same 20 the timer uses as its period.
        /// </summary>
        private void PreventStandby(object notUsed)
        {
            BaseSettings.ResetStandbyTimer();
            BaseSettings.CreateWakeUpEvent(20);
        }

        internal static void OutputHelpString(string sDescription, string sAdditionalParams)
        {
            try
            {
                string appName = AppDomain.CurrentDomain.FriendlyName;
                Console.WriteLine(sDescription + "v" + System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString());
                // The usage line's hanging indent is the app name's length plus one, so wrapped
                // parameter text lines up after the name.
                ConsoleBase.OutputHelpLine(appName, 0, "/if= /of= /act= " + sAdditionalParams, appName.Length + 1);

                Console.WriteLine();
                OutputHelpLineParameter("/if= ", "Specfies the location of the file to perform actions on");
                OutputHelpLineParameter("/of= [optional]", "Specfies the file to output data to");
                OutputHelpLineParameter("/act= [optional]", "Specfies the action profile to run, optional if not specified PC are evaluated to determine value");
                Console.WriteLine();
                Console.WriteLine();
                Console.WriteLine();
            }
            catch (Exception e)
            {
                // Any failure, such as no entry assembly, is wrapped so the cause stays attached.
                throw new Exception("Failed to create help string", e);
            }
        }

        public static void OutputHelpLineParameter(string sParameter, string sDescription)
        {
            OutputHelpLine(sParameter, L_HELP_LINE_COL_1, sDescription, L_HELP_LINE_COL_2);
        }

        /// <summary>
        /// Prints sItem indented by iItemColumn, then sValue from iValueColumn, wrapped at word
        /// boundaries. With columns 2 and 21, each chunk holds up to 57 characters (78 - 21); a
        /// word longer than that is cut at the chunk's width.
        /// </summary>
        public static void OutputHelpLine(string sItem, int iItemColumn, string sValue, int iValueColumn)
        {
            string sLine;
            string sSpace = new string(' ', iItemColumn);

            sLine = sSpace + sItem;

            int iCurrentLength = sLine.Length;

            // When the item runs past the value column, the value starts one space after it. For
            // example, "/act= [optional]" at column 2 ends at 18, so 3 spaces pad it to 21.
            if (iValueColumn < iCurrentLength)
                iValueColumn = iCurrentLength + 1;

            sSpace = new string(' ', iValueColumn - iCurrentLength);

            // Break the line into a width of 80
            int iCharCount = 78 - iValueColumn;
            while (sValue.Length > iCharCount)
            {
                // Breaks at the last space found searching back from position iCharCount + 1. If
                // there is none, the text is cut hard at iCharCount characters.
                iCurrentLength = sValue.LastIndexOf(" ", iCharCount + 1);
                if (iCurrentLength < 0)
                    iCurrentLength = iCharCount;
                string sSnipIt = sValue.Substring(0, iCurrentLength).Trim();
                sValue = sValue.Substring(iCurrentLength).Trim();
                // Chunks that trim to nothing, such as runs of spaces, are skipped, but the indent
                // still switches below.
                if (sSnipIt.Length > 0)
                {
                    sLine += sSpace + sSnipIt + "\n";
                }
                // After the first chunk, continuation lines are padded with iValueColumn spaces so
                // they align under the first chunk's text.
                sSpace = new string(' ', iValueColumn);
            }
            sValue = sValue.Trim();
            if (sValue.Length > 0)
            {
                sLine += sSpace + sValue + "\n";
            }

            Console.Write(sLine);
        }

        /// <summary>
        /// Called after the standard help, so a subclass can append its own parameters, typically
        /// through OutputHelpLineParameter.
        /// </summary>
        public virtual void SpecificHelp()
        {
        }

        /// <summary>
        /// Subclass hook, called once after Context is built and before priority, metadata and
        /// profiles are handled.
        /// </summary>
        public virtual void ConsoleFunction(CommandLine cl, Hashtable Context)
        {
        }
    }
}
