/*
 * Command-line tool that scans a processing directory for .dvr-ms files and, for each file not yet
 * recorded in ProcessedFiles.log, tests the configured conditions against the file's metadata; the
 * first matching condition's profile runs with a context hashtable of paths and options. The
 * processed-file list is loaded at start and saved after the scan, so later runs skip recorded
 * files. Process priority comes from /p= or the saved default settings. The help helpers wrap
 * description text into aligned columns within a 78-character line.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using Wellenor.Common;

namespace Wellenor.DVRMSToolbox {
	class ToolRunner 
	{
		/// <summary>
		/// Parameter names are indented 2 spaces and their descriptions start at column 21.
		/// </summary>
		public const int L_HELP_LINE_COL_1 = 2;
		public const int L_HELP_LINE_COL_2 = 21;

		/// <summary>
		/// Kept beside lows.AppPath, not in the working or processing directory, so one list covers
		/// every directory scanned.
		/// </summary>
		private const string PROCESSED_FILES_LOG = "ProcessedFiles.log";

        
		[STAThread]
		static void Main(string[] args) {


			string  sWorkingDir = null
				,	sOutputDir
				,	sProcessingDir
				,	sPriority = "";

			CommandLine cmdLine;
			Profiles profiles;
			ConditionProfiles conditions;
			StringCollection processedFiles;
			string processedLog;

			try
			{
				cmdLine = new CommandLine(args);
				// With no arguments, /? or /help the help text is printed and nothing is
				// processed.
				if (cmdLine.Length == 0 || cmdLine.Exists("/?") || cmdLine.Exists("/help")) 
				{
					OutputHelpString(@"Given a specified Processing Directory (/pd); this tool will run through all of the DVR-MS files in that directory and apply defined processing conditions.");
					return;
				}

			
				// /wd= is optional; when given it is passed through lows.MapPath, otherwise the
				// current directory is used.
				if (!cmdLine.Value(out sWorkingDir , "/wd=") )
				{
					sWorkingDir = lows.CurrentDirectory;
				}
				else
				{
					sWorkingDir = lows.MapPath(sWorkingDir);
				}
			
				sProcessingDir = cmdLine.Value("/pd=");
				sOutputDir = cmdLine.Value("/od=");
				sPriority = cmdLine.Value("/p=");

				lows.DirectoryExists(sProcessingDir, "Processing Directory (/pd) must be specified.");
				lows.DirectoryExists(sWorkingDir, "Working directory /wd");
				// /od= is read again in its out form; when absent, output files go next to the
				// input files.
				if (!cmdLine.Value(out sOutputDir , "/od="))
				{
					sOutputDir = sProcessingDir;
				}
				else
				{
					lows.DirectoryExists(sOutputDir, "Output Directory (/od) must be specified.");
				}

				profiles = lows.GetProfiles();
				conditions = lows.GetConditions();

				processedLog = Path.Combine(lows.AppPath, PROCESSED_FILES_LOG);
				if (File.Exists(processedLog))
				{
					// The log holds the full paths as Directory.GetFiles returns them, so a file
					// is matched only by the same path.
					processedFiles = (StringCollection)Settings.DeserializeXml(processedLog , typeof(StringCollection));
				}
				else
				{
					processedFiles = new StringCollection();
				}

				ProcessPriorityClass prio;

				if (sPriority != "")
				{
					// /p= takes the numeric value of ProcessPriorityClass, for example "/p=64"
					// gives Idle; a non-numeric value throws and ends the run through the outer
					// catch.
					prio = (ProcessPriorityClass)Convert.ToInt32(sPriority);
				}
				else
				{
					Settings s = Settings.Load();
					prio = s.DefaultPriority;
				}

				try 
				{
					lows.Info(string.Format("Setting Priority = {0}", Enum.GetName(typeof(ProcessPriorityClass) , prio)));
					// A failure to change priority is logged and processing continues at the
					// current priority.
					Process.GetCurrentProcess().PriorityClass = prio;
				}
				catch
				{
					lows.Info("Setting Priority Failed");
				}

				// COMMERCIAL_DUMP is handed to every action as "Dump", empty when the variable is
				// unset.
				string dumpPath = (string)EnvironmentWrapper.GetEnvironment("COMMERCIAL_DUMP");
				if (dumpPath == null)
				{
						dumpPath = "";
				}
				foreach (string fileName in Directory.GetFiles(sProcessingDir, "*.dvr-ms"))
				{
					lows.Info(string.Format("FileName = {0}", fileName));

					if ((!processedFiles.Contains(fileName)) && File.Exists(fileName))
					{
						// we need to pass some reference to the 
						// file name for various conditions.
						Hashtable metaTags = lows.GetMetaTags(fileName, MediaInfoDetail.FileInfo);
						// Stays false when no condition matches, the profile is missing, or the
						// profile run fails; each of these logs the file as skipped.
						bool bOk = false;


						// loop through the condition set
						foreach (ConditionDefinition cd in conditions)
						{
							lows.Info(string.Format("Testing \"{0}\"",cd.Description));

							if (lows.TestConditions(metaTags , cd.CC, cd.Operator))
							{
								lows.Info(string.Format("\"{0}\" is a match.",cd.Description));

								Hashtable context = new Hashtable();

								// These keys are the whole interface to the actions in the
								// profile; each match gets a fresh hashtable.
								context["Debug"] =  cmdLine.Exists("/debug");
								context["HideProgress"] = cmdLine.Exists("/hideprogress");
								
								// optional params
								context["Graph"] = lows.StandardFileProperty(cmdLine, "/gf=" , sWorkingDir);


								context["Dump"] = dumpPath;
								context["WorkingDirectory"] = sWorkingDir;
								// Output goes to the output directory under the input's name with
								// "_tooled" passed to BaseAction.AppendToFileName.
								context["OutputFile"] = Path.Combine (sOutputDir, BaseAction.AppendToFileName(fileName , "_tooled", false));
								context["InputFile"] = fileName;
								context["MetaData"] = metaTags;
	
								// The indexer yields null for an unknown profile name, which is
								// logged instead of run.
								ActionCollection p = profiles[cd.ProfileName];
								if (p != null)
								{
									if (p.Run(context)) 
									{
										lows.Info(string.Format("{0} Processed.",fileName));
										bOk = true;
									}
									else
									{
										lows.Info(string.Format("Error processing file {0}", fileName));
										bOk = false;
									}
								}
								else
								{
									lows.Info(string.Format("Profile - \"{0}\" not found", cd.ProfileName));
								}

								// The file is recorded once any condition matches, even when the
								// profile failed or was missing, so it is not retried on later
								// runs.
								processedFiles.Add(fileName);
								// Only the first matching condition is applied; later conditions
								// are not tested for this file.
								break;
							}
						}

						if (!bOk) lows.Info(string.Format("{0} Skipped.",fileName));
					}
				}

				// Saved only when the scan completes; an exception earlier leaves the log file as
				// it was.
				Settings.SerializeXml(processedLog, processedFiles);

			}
			catch (Exception exc)
			{
				// Every failure is printed to the console instead of escaping Main.
				Console.WriteLine ("\n\n" + exc.ToString () + "\n\n");
			}
		}

		internal static void OutputHelpString(string sDescription)
		{
			try
			{
				string fn = AppDomain.CurrentDomain.FriendlyName;
				Console.WriteLine(sDescription + 
					"\n\nWritten by Sam Example & Wellenor\nWith thanks to Jordan Sample at Microsoft for DirectShow interop interfaces\nv" + 
					Assembly.GetEntryAssembly().GetName().Version.ToString());
				// Usage line: the program name at column 0, with the parameter summary starting
				// one space after it.
				OutputHelpLine(fn, 0, "/wd= /gf= /od= /pd=", fn.Length + 1);
				Console.WriteLine("");
				OutputHelpLineParameter("/wd= [optional]", "Specifies the working directory for all the parameters that do not have a directory set, defaults to the current directory");
				OutputHelpLineParameter("/od= [optional]", "Specfies the directory location where files will be output, defaults to directory specified in /pd");
				OutputHelpLineParameter("/pd= ", "Specfies the directory which will be scaned to run processing conditions against");
				OutputHelpLineParameter("/gff= [optional]", "Custom graph used to create mpg files");
				Console.WriteLine("");
				OutputHelpLineParameter("Filter names", "Can be obtained from GraphEdit by saving the graph as XML, open the file and filter names are the id attributes on the FILTER elements. Please note only certain version of GraphEdit allow the export to XML. Notably, the version supplied with the latest DirectX SDK does not support XML");
				Console.WriteLine("");
				Console.WriteLine("");
			}
			catch (Exception exception)
			{
				throw new Exception("Failed to create help string",exception);
			}
		}

		public static void OutputHelpLineParameter(string sParameter, string sDescription)
		{
			OutputHelpLine(sParameter,L_HELP_LINE_COL_1, sDescription,L_HELP_LINE_COL_2);
		}


		/// <summary>
		/// Prints sItem indented by iItemColumn and wraps sValue into lines starting at
		/// iValueColumn, breaking at spaces so no line passes column 78.
		/// </summary>
		public static void OutputHelpLine(string sItem,int iItemColumn, string sValue, int iValueColumn)
		{
			string		sOutput
				,	sSegment
				,	sSpace = new string(' ', iItemColumn);
			sOutput = sSpace + sItem;
			int itemLen = sOutput.Length ;
			// When the item runs past the value column, the value starts one space after the item
			// instead.
			if (iValueColumn < itemLen)
				iValueColumn = itemLen + 1;

			sSpace = new string(' ' , iValueColumn - itemLen);


			// Example: for iValueColumn 21 each value line holds at most 57 characters; "/wd=
			// [optional]" at column 2 ends at 17, so its first value line gets 4 padding spaces.
			int lineLen = 78 - iValueColumn;

			while (sValue.Length > lineLen){
				// Breaks at the last space within the allowed width; the remainder is trimmed and
				// wrapped again.
				itemLen = sValue.LastIndexOf(" ", lineLen + 1);
				sSegment = sValue.Substring(0,itemLen).Trim();
				sValue = sValue.Substring(itemLen).Trim();
				if (sSegment.Length>0) sOutput += sSpace + sSegment + "\n";
				// Continuation lines are padded by the full value column, since the item text
				// appears only on the first line.
				sSpace = new string(' ', iValueColumn);
			}

			sValue = sValue.Trim();
			if (sValue.Length>0) sOutput += sSpace + sValue + "\n";
			Console.Write (sOutput);
		}
	}
}
