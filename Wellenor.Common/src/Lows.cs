/*
 * Static helper class for logging, path and file checks, COM object creation, reading metadata
 * from recordings, matching rules against that metadata, and loading and saving profile files.
 * GetMetaTags is the main path. It picks a reader by file extension: AsfParse for .dvr-ms,
 * DvrmsMetadataEditor for .wtv, and for any other extension either a server XML document (from a
 * file beside the recording or from DownloadFromSage, mapped by SageXmlToDTBMetadata) or a
 * key=value .my file. It may then add FileName and per-stream keys from AddMediaInfo, and it
 * always tries to add FileExt. TestConditions evaluates a ConditionCollection against the
 * Hashtable of MetadataItem values that GetMetaTags returns. Logging goes through Info, which
 * either writes to the console or appends to a shared buffer that Output reads and ClearOutput
 * empties.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Reflection;
using System.Xml;
using System.Net;
using System.Web;
using System.Collections;
using System.Text.RegularExpressions;
using System.Collections.Generic;

using babgVant.DvrmsToolbox.Shared;
using DirectShowLib;
using DirectShowLib.SBE;

namespace Wellenor.Common
{
	/// <summary>
	/// Sealed with a private constructor, so the class is only used through its static members. All
	/// of its state is static and shared by every caller in the process.
	/// </summary>
	public sealed class lows
	{
        /// <summary>
        /// Created once when the class is first touched. Only AppPath reads it, through InstallDir.
        /// </summary>
        private static BaseSettings bs = new BaseSettings();


		/// <summary>
		/// Buffers log text when console output is off; all access goes through outputLock.
		/// </summary>
		private static StringBuilder sbOutput   = new StringBuilder(); 
		/// <summary>
		/// The lock is taken on this separate object because ClearOutput reassigns sbOutput.
		/// Locking on the builder itself would let two threads hold locks on different builders at
		/// the same time.
		/// </summary>
		private static object outputLock        = new object();   
        /// <summary>
        /// Marked volatile so a change made on one thread is seen by Info on other threads without
        /// taking the lock. Setting it to false affects only later Info calls; lines already
        /// written to the console are not copied into Output.
        /// </summary>
        public static volatile bool writeToConsole = true;

		private lows() {}

		/// <summary>
		/// Returns a copy of the buffered text taken under the lock. While writeToConsole is true,
		/// Info adds nothing, so the value stays whatever was buffered before the switch.
		/// </summary>
		public static string Output
		{
			get
			{
				lock (outputLock)
				{
					// ToString copies the current text, so later Info calls do not change a string
					// that was already returned.
					return sbOutput.ToString();
				}
			}
		}

		/// <summary>
		/// Short form with bErrorIfZeroLength false and bErrorIfFileNotExist true. An empty or
		/// blank value returns an empty string, and any other value must name an existing file or
		/// this throws.
		/// </summary>
		public static string FilePropertyCheck(string sFile, string sDescription)
		{
			return FilePropertyCheck(sFile,sDescription, false,true);
		}

		/// <summary>
		/// Comes from the settings object's InstallDir, not from the location of the running
		/// assembly.
		/// </summary>
		public static string AppPath
		{
			get
			{
                return bs.InstallDir;
			}
		}

		/// <summary>
		/// Returns the entry assembly's file name with its extension. For example, a location of
		/// C:\Tools\App.exe yields App.exe.
		/// </summary>
		public static string AppName
		{
			get
			{
				string sLoc       = System.Reflection.Assembly.GetEntryAssembly().Location;
				// Takes the file name after the last backslash of the entry assembly's location.
				int iPos	      = sLoc.LastIndexOf(@"\");
				return sLoc.Substring(iPos+1);
			}
		}

		/// <summary>
		/// Deletes only the files directly inside sPath; subdirectories and their contents stay. If
		/// one file cannot be deleted, the exception stops the loop and the remaining files stay in
		/// place.
		/// </summary>
		public static void DirectoryDeleteFiles(string sPath)
		{
			foreach (string sFile in Directory.GetFiles(sPath ) )
			{
				File.Delete(sFile);
			}
		}

		/// <summary>
		/// Discards all buffered lines under the same lock Info uses. A line being appended at that
		/// moment therefore ends up wholly in the old buffer or wholly in the new one.
		/// </summary>
		public static void ClearOutput()
		{
			lock (outputLock)
			{
				sbOutput = new StringBuilder();
			}
		}

        /// <summary>
        /// When writeToConsole is true, text goes only to the console and is not kept in Output.
        /// </summary>
        public static void Info(string s)
        {
            if(writeToConsole)
            {
                System.Console.WriteLine(s);
                return;
            }
            lock (outputLock)
            {
                // A newline follows each text, so every call becomes exactly one line in Output.
                sbOutput.Append(s);
                sbOutput.AppendLine();
            }
        }

        /// <summary>
        /// Same routing as Info(string). The format string is applied in both branches, so literal
        /// braces in the text must be doubled or the call throws FormatException.
        /// </summary>
        public static void Info(string format, params object[] args)
        {
            if(writeToConsole)
            {
                System.Console.WriteLine(format, args);
                return;
			}
            lock (outputLock)
            {
                sbOutput.AppendFormat(format, args);
                sbOutput.AppendLine();
            }
        }

        /// <summary>
        /// Reads a command-line argument and places a relative path under sWorkingDirectory. For
        /// example, "out.txt" with working directory "C:\Work" gives "C:\Work\out.txt", while
        /// "D:\x.txt" is returned unchanged.
        /// </summary>
        public static string StandardFileProperty(CommandLine cl, string sArgName, string sWorkingDirectory)
		{
			string sValue     = cl.Value(sArgName);
			// An empty argument is returned before any joining, so AppendDirectoryIfNoDirectory
			// never receives an empty file name from here.
			if (sValue.Length == 0)
				return sValue;
            return AppendDirectoryIfNoDirectory(sValue, sWorkingDirectory);
		}

		/// <summary>
		/// Returns the trimmed path or an empty string. The flag bErrorIfFileNotExist chooses
		/// between two checks: the file itself must exist, or only its parent folder must exist.
		/// The second check lets a file that is yet to be created pass.
		/// </summary>
		public static string FilePropertyCheck(string sFile, string sDescription, bool bErrorIfZeroLength, bool bErrorIfFileNotExist)
		{
			// Trimming first makes a value of only spaces count as empty and keeps surrounding
			// spaces out of the returned path.
			sFile         = sFile.Trim();

			if (sFile.Length == 0)
			{
				if (bErrorIfZeroLength)
					throw new Exception(sDescription + " set, but no value");
				return "";
			}
 
			if (bErrorIfFileNotExist)
			{
				// File.Exists also returns false for a path that names a directory, so a folder
				// path fails this check.
				if ( File.Exists(sFile) == false)
					throw new Exception("The file " + sFile + " for property " + sDescription + " does not exist");
			}
			else
			{
				// Example: in C:\out\a.txt the last separator is at index 6, so the folder C:\out
				// must exist. Path.DirectorySeparatorChar is a backslash on Windows.
				int iPos      = sFile.LastIndexOf(Path.DirectorySeparatorChar);
				// With no directory separator the path is rejected; one at index 0 or 1 skips the
				// folder check.
				if (iPos == -1 || iPos > 1 && Directory.Exists(sFile.Substring(0,iPos)) == false)
					throw new Exception("The path does not exist for property " + sDescription);
			}
			// The trimmed value is returned, so callers should use the result rather than their
			// original string.
			return sFile;
		}

		/// <summary>
		/// Looks up the COM class registered under the GUID and creates an instance through
		/// Activator. A failure in the lookup or the creation is rethrown as an Exception whose
		/// message names the GUID and whose InnerException is the original error.
		/// </summary>
		public static object CoCreateInstance(Guid g, string object_name)
		{
			try
			{
				Info("Trying to create COM object '" + object_name + "' with guid '" + g.ToString() + "'" );
				Info("Created COM object '" + object_name + "'" );
				// Both log lines run before creation, so "Created" is logged even when creation
				// then fails.
				return Activator.CreateInstance(Type.GetTypeFromCLSID(g));
			}
			catch (Exception e)
			{
                // The new message names only the GUID; object_name appears only in the log lines
                // above.
                throw new Exception("Failed to create object with a guid of:" + g.ToString(), e);
			}
		}

		/// <summary>
		/// The string must be in a format the Guid constructor accepts. A malformed string throws
		/// FormatException here, before the wrapping try in the other overload is reached.
		/// </summary>
		public static object CoCreateInstance(string sGuid, string object_name)
		{
			return CoCreateInstance(new Guid(sGuid), object_name);
		}

		/// <summary>
		/// The result always ends in a backslash because FullPath adds one when it is missing.
		/// </summary>
		public static string CurrentDirectory
		{
			get
			{
				string sPath      = Directory.GetCurrentDirectory();
				return FullPath(sPath);
			}
		}

		/// <summary>
		/// sdirectory is trimmed and checked only when sfile is relative. A rooted sfile is
		/// therefore returned even when the directory argument is empty.
		/// </summary>
		public static string AppendDirectoryIfNoDirectory(string sfile, string sdirectory)
		{
            // UNC paths, paths with a drive letter and other rooted paths are returned unchanged;
            // anything else is joined to the directory.
            if (sfile.IndexOf(@"\\") == 0 || sfile.IndexOf(":")==1 || Path.IsPathRooted(sfile))
			{
				return sfile;
			}
            // A directory of only spaces becomes empty here and throws just below.
            sdirectory = sdirectory.Trim();
            if (sdirectory.Length == 0)
                throw new Exception("No directory passed");
            // FullPath trims again and adds the trailing backslash that the concatenation below
            // needs.
            sdirectory = lows.FullPath(sdirectory);
            // FullPath has ensured a trailing backslash, so plain concatenation makes a valid
            // path.
            return sdirectory + sfile;
		}

		/// <summary>
		/// Only trims the path and ensures a trailing backslash. It neither resolves relative parts
		/// nor checks that the directory exists, and a path of only spaces counts as zero length
		/// and throws.
		/// </summary>
		public static string FullPath(string spath)
		{
			spath         = spath.Trim();
			if (spath.Length == 0)
				throw new Exception("Path is zero length");
			// Adds a single trailing backslash so callers can append file names directly.
			if (spath.Substring(spath.Length-1,1) != @"\")
				spath += @"\";
			return spath;
		}

		/// <summary>
		/// Wraps the text in single quotes for log messages; quotes already inside s are left as
		/// they are.
		/// </summary>
		public static string Quote(string s)
		{
			return "'" + s + "'";
		}

		/// <summary>
		/// StreamReader decodes as UTF-8 by default and switches encoding if it finds a byte order
		/// mark. A missing file throws from File.OpenRead after the first log line.
		/// </summary>
		public static string TextFileLoad(string sfile)
		{
			Info("Reading file " + Quote(sfile));
			using( StreamReader sr  = new StreamReader(File.OpenRead(sfile)))
			{
				// This line is logged once the stream is open, before ReadToEnd runs.
				Info("Read file " + Quote(sfile));
				return sr.ReadToEnd();
			}
		}

        /// <summary>
        /// Wraps s in double quotes without escaping any double quotes it already contains.
        /// </summary>
        public static string QuoteDouble(string s)
		{
			return "\"" + s + "\"";
		}

		/// <summary>
		/// File.CreateText creates the file or overwrites an existing one, and writes UTF-8.
		/// </summary>
		public static void TextFileSave(string sfile, string sText)
		{
			Info("Saving file " + Quote(sfile));
			using(StreamWriter line = File.CreateText(sfile))
			{
				line.Write(sText);
				// The explicit Close flushes the text before the Saved message is logged; the
				// using block's Dispose afterwards has nothing left to flush.
				line.Close();
				Info("Saved file " + Quote(sfile));
			}
		}

		/// <summary>
		/// Path.GetFullPath resolves sPath against the current directory, then FullPath adds a
		/// trailing backslash. For example, with current directory C:\Work, "sub" becomes
		/// "C:\Work\sub\".
		/// </summary>
		public static string MapPath(string sPath)
		{
			return FullPath(Path.GetFullPath(sPath));
		}

		/// <summary>
		/// Works as a guard: it throws with the given description when the directory is missing and
		/// returns quietly otherwise.
		/// </summary>
		public static void DirectoryExists(string sDirectory, string sErrorDescription)
		{
			if (Directory.Exists(sDirectory) == false)
				throw new Exception(sErrorDescription + " does not exist");
		}

        /// <summary>
        /// Same evaluation as the overload below, with the trace discarded.
        /// </summary>
        public static bool TestConditions(System.Collections.IDictionary metaAtts, ConditionCollection conditionsToMatch, CompareOperator op)
        {
            string tcTrace = string.Empty;
            return TestConditions(metaAtts, conditionsToMatch, op, out tcTrace);
        }

        /// <summary>
        /// Builds a line-by-line trace of every condition evaluated, returned through tcTrace
        /// whatever the result; null metadata or null conditions give false with an empty trace.
        /// </summary>
        public static bool TestConditions(System.Collections.IDictionary metaAtts, ConditionCollection conditionsToMatch, CompareOperator op, out string tcTrace)
        {
            // tcTrace is set before the early return because an out parameter must be assigned on
            // every path.
            StringBuilder sb = new StringBuilder();
            tcTrace = string.Empty;
            if (metaAtts == null || conditionsToMatch == null)
                return false;

            // Every branch below assigns retVal on each pass, so no condition's result carries
            // over into the next one.
            bool retVal = false;
            // Conditions are checked in collection order, and the early exit at the end of the
            // loop makes this order decide which result is returned.
            foreach (Condition c in conditionsToMatch)
            {
                // Each condition's trace starts with its tag, operator and compare value, so a
                // caller can read the trace step by step.
                sb.AppendFormat("MetaTag: {0} Operator: {1} Value: {2}", c.MetaTag, c.Operator, c.CompareValue);
                sb.Append(Environment.NewLine);

                // A missing tag counts as a match only for NotEqual and DoesNotContain, so "tag
                // absent" satisfies a negative condition.
                MetadataItem mdi = ((MetadataItem)metaAtts[c.MetaTag]);
                if (mdi != null)
                {
                    // Only plain digit strings count as numeric; "-5" or "3.0" fall through to the
                    // type-based or ordinal string comparison below.
                    bool itemIsNumeric = Regex.IsMatch(mdi.Value.ToString(), @"^\d+$");
                    bool compareIsNumeric = Regex.IsMatch(c.CompareValue.ToString(), @"^\d+$");
                    sb.AppendFormat("Name: {0} Value: {1} IsNumeric: {2} IsCompareNumeric: {3}", mdi.Name, mdi.Value, itemIsNumeric, compareIsNumeric);
                    sb.Append(Environment.NewLine);
                    // Example: the value "007" and the compare value "7" both pass the digit test
                    // and compare equal as 7 == 7. A digit string beyond the Int64 range, such as
                    // twenty digits, throws OverflowException from Convert.ToInt64.
                    if (c.Operator == CompareCondition.Equal)
                    {
                        if (itemIsNumeric && compareIsNumeric)
                            retVal = (Convert.ToInt64(mdi.Value) == Convert.ToInt64(c.CompareValue));
                        else
                        {
                            // Values that are not pure digits fall back on the item's declared
                            // type. String and Guid compare text ignoring case, and the word types
                            // convert both sides to Int64, so a non-numeric compare value there
                            // throws FormatException. Bool accepts only "true" or "false" text,
                            // and any other type never matches.
                            if ((mdi.Type == MetadataItemType.String || mdi.Type == MetadataItemType.Guid)
                                && mdi.Value.ToString().ToLower() == c.CompareValue.ToString().ToLower())
                                retVal = true;
                            else if ((mdi.Type == MetadataItemType.DWord || mdi.Type == MetadataItemType.QWord || mdi.Type == MetadataItemType.Word)
                                && System.Convert.ToInt64(mdi.Value) == Convert.ToInt64(c.CompareValue))
                                retVal = true;
                            else if (mdi.Type == MetadataItemType.Bool)
                                retVal = (System.Convert.ToBoolean(mdi.Value) == Convert.ToBoolean(c.CompareValue));
                            else
                                retVal = false;
                        }
                    }
                    else if (c.Operator == CompareCondition.Contains && mdi.Value.ToString().ToLower().IndexOf(c.CompareValue.ToString().ToLower()) > -1)
                    {
                        // Contains compares lowercased text, so "news" matches "Evening NEWS", and
                        // an empty compare value always matches. If the text is not found, the
                        // later branches all test other operators, so control ends in the final
                        // else with false.
                        retVal = true;
                    }
                    else if (c.Operator == CompareCondition.NotEqual)
                    {
                        // Mirrors Equal with the tests inverted, except that an item of any other
                        // type (not String, Guid, a word type or Bool) still gives false.
                        if (itemIsNumeric && compareIsNumeric)
                            retVal = !(Convert.ToInt64(mdi.Value) == Convert.ToInt64(c.CompareValue));
                        else
                        {
                            if ((mdi.Type == MetadataItemType.String || mdi.Type == MetadataItemType.Guid)
                                && mdi.Value.ToString().ToLower() != c.CompareValue.ToString().ToLower())
                                retVal = true;
                            else if ((mdi.Type == MetadataItemType.DWord || mdi.Type == MetadataItemType.QWord || mdi.Type == MetadataItemType.Word)
                                && System.Convert.ToInt64(mdi.Value) != Convert.ToInt64(c.CompareValue))
                                retVal = true;
                            else if (mdi.Type == MetadataItemType.Bool)
                                retVal = (System.Convert.ToBoolean(mdi.Value) != Convert.ToBoolean(c.CompareValue));
                            else
                                retVal = false;
                        }
                    }
                    else if (c.Operator == CompareCondition.DoesNotContain && mdi.Value.ToString().ToLower().IndexOf(c.CompareValue.ToString().ToLower()) < 0)
                    {
                        // The inverse of Contains, so an empty compare value never satisfies
                        // DoesNotContain.
                        retVal = true;
                    }
                    else if (c.Operator == CompareCondition.LessThan)
                    {
                        // With either side non-numeric this is an ordinal-style string comparison,
                        // so "9" is greater than "10" unless both are pure digits.
                        if (itemIsNumeric && compareIsNumeric)
                            retVal = Convert.ToInt64(mdi.Value.ToString()) < Convert.ToInt64(c.CompareValue.ToString());
                        else
                            retVal = mdi.Value.ToString().CompareTo(c.CompareValue.ToString()) < 0;
                    }
                    else if (c.Operator == CompareCondition.GreaterThan)
                    {
                        // Same rule as LessThan: numbers only when both sides are pure digits.
                        // Otherwise string.CompareTo applies the current culture's ordering, so
                        // case and accents follow that culture's rules.
                        if (itemIsNumeric && compareIsNumeric)
                            retVal = Convert.ToInt64(mdi.Value.ToString()) > Convert.ToInt64(c.CompareValue.ToString());
                        else
                            retVal = mdi.Value.ToString().CompareTo(c.CompareValue.ToString()) > 0;
                    }
                    else if (c.Operator == CompareCondition.RegexIsMatch && Regex.IsMatch(mdi.Value.ToString(), c.CompareValue.ToString(), RegexOptions.IgnoreCase))
                    {
                        // The compare value is used as a case-insensitive pattern that may match
                        // anywhere in the value unless it is anchored. An invalid pattern throws
                        // ArgumentException out of TestConditions.
                        retVal = true;
                    }
                    else
                        retVal = false;
                }
                else
                {
                    sb.Append(string.Format("MetaItem is null"));
                    sb.Append(Environment.NewLine);
                    if (c.Operator == CompareCondition.NotEqual || c.Operator == CompareCondition.DoesNotContain)
                    {
                        retVal = true;
                    }
                    else
                        retVal = false;
                }

                // Each condition's trace block ends with its own result, which shows where
                // evaluation stopped.
                sb.Append(string.Format("Condition IsMatch: {0}", retVal));
                sb.Append(Environment.NewLine);

                // The loop stops at the first false under And and the first true under Or, so the
                // result is the last condition evaluated; with an empty collection the result is
                // false even under And.
                if (!retVal && op == CompareOperator.And || op == CompareOperator.Or && retVal)
                    break;
            }

            // The final trace line states the value being returned.
            sb.Append(string.Format("IsMatch: {0}", retVal));
            tcTrace = sb.ToString();
            return retVal;
        }

        /// <summary>
        /// Errors are logged by default.
        /// </summary>
        public static Hashtable GetMetaTags(string DvrmsPath, MediaInfoDetail miType)
        {
            return GetMetaTags(DvrmsPath, true, miType);
        }

        /// <summary>
        /// Errors inside the try are caught, logged only when showError is true, and the partly
        /// filled table is still returned. A caller cannot tell a failed read from a file with few
        /// tags except by the keys present.
        /// </summary>
        public static Hashtable GetMetaTags(string DvrmsPath, bool showError, MediaInfoDetail miType)
        {
            // TestConditions casts each looked-up value to MetadataItem. Every branch here builds
            // MetadataItem objects, except the .wtv branch, which stores the editor's values
            // unchanged.
            Hashtable metaTagsList = new Hashtable();
            // A new Settings instance on each call supplies the UseSage, web server, save and
            // extension options used below.
            Settings metaDataSettings = new Settings();

            try
            {
                Info("Getting MetaData");

                // A missing file is reported through the catch like any other error, so the caller
                // still gets a table holding FileExt.
                if (!File.Exists(DvrmsPath))
                {
                    throw new FileNotFoundException("File not found", DvrmsPath);
                }

                // check type of file there are duplicate keys sometimes
                if (Path.GetExtension(DvrmsPath).ToLower() == ".dvr-ms")
                {
                    //this is here incase it takes a second to recognize that the file is there
                    System.Threading.Thread.Sleep(1000);
                    //If its a dvr-ms file read the metadata from the file.
                    AsfParse Parser = new AsfParse(DvrmsPath);
                    // Each attribute type is converted by name from AsfMetadataItemType to the
                    // DirectShowLib MetadataItemType. A type name that is missing from the second
                    // enum makes Enum.Parse throw, which ends the loop and skips every later step
                    // inside the try.
                    Dictionary<string, AsfMetadataItem> rawMeta = Parser.GetAttributes();

                    //add all the attributes to the hashtable
                    foreach (string key in rawMeta.Keys)
                    {
                        // Duplicate keys in the file are kept first-wins and logged instead of
                        // throwing.
                        if (!metaTagsList.ContainsKey(key))
                            metaTagsList.Add(key, new MetadataItem(key, rawMeta[key].Value, (DirectShowLib.SBE.MetadataItemType)Enum.Parse(typeof(DirectShowLib.SBE.MetadataItemType), Enum.GetName(typeof(AsfMetadataItemType), rawMeta[key].Type))));
                        else
                            Info("{0} is already in the MetaData", key);
                    }
                    // These two flags are added only for .dvr-ms and .wtv files; AddMediaInfo
                    // relies on IsSBEFile to choose the DirectShow reader.
                    metaTagsList.Add("IsSBEFile", new MetadataItem("IsSBEFile", true, DirectShowLib.SBE.MetadataItemType.Bool));
                    metaTagsList.Add("IsSageFile", new MetadataItem("IsSageFile", false, DirectShowLib.SBE.MetadataItemType.Bool));
                }
                else if (Path.GetExtension(DvrmsPath).ToLower() == ".wtv")
                {
                    //this is here incase it takes a second to recognize that the file is there
                    System.Threading.Thread.Sleep(1000);
                    // The editor is disposed by the using block before the flags are added.
                    using (DvrmsMetadataEditor dme = new DvrmsMetadataEditor(DvrmsPath))
                    {
                        IDictionary rawDictMeta = dme.GetAttributes();
                        foreach (System.Collections.DictionaryEntry pair in rawDictMeta)
                        {
                            if (!metaTagsList.ContainsKey(pair.Key))
                                metaTagsList.Add(pair.Key, pair.Value);
                            else
                                Info("{0} is already in the MetaData", pair.Key);
                        }
                    }

                    // These use plain Add, so an IsSBEFile or IsSageFile key already returned by
                    // the editor throws into the catch.
                    metaTagsList.Add("IsSBEFile", new MetadataItem("IsSBEFile", true, DirectShowLib.SBE.MetadataItemType.Bool));
                    metaTagsList.Add("IsSageFile", new MetadataItem("IsSageFile", false, DirectShowLib.SBE.MetadataItemType.Bool));
                }
                else
                {
                    // For any other extension: with UseSage, metadata comes from server XML;
                    // without it, from a .my file next to the recording.
                    if (metaDataSettings.UseSage)
                    {
                        Info("Use Sage");

                        // The companion name is the full recording name plus .xml, so show.mpg
                        // gives show.mpg.xml, the same name that SageSaveXml writes below.
                        string xmlFilePath = DvrmsPath + ".xml";
                        XmlDocument sageXdoc = new XmlDocument();
                        // No external resources are resolved while the local XML loads.
                        sageXdoc.XmlResolver = null;
                        if (File.Exists(xmlFilePath))
                        {
                            Info("A metadata xml file exists.  Use it to populate.");
                            // A local XML file takes priority, and the web server is asked only
                            // when it is absent. A malformed file throws from Load into the outer
                            // catch.
                            sageXdoc.Load(xmlFilePath);
                            // we have xml now populate actual metadata
                            SageXmlToDTBMetadata(sageXdoc, metaTagsList, DvrmsPath);
                        }
                        else if (metaDataSettings.UseSageWebserver)
                        {
                            Info("Check the webserver for metatdata");
                            string encodedPath = string.Empty;
                            // The server is asked for the file in its own recordings folder; the
                            // local path stays for the saved xml, FileName and the media info.
                            string serverPath = DvrmsPath;
                            if (!string.IsNullOrEmpty(metaDataSettings.SageRecPath))
                                serverPath = Path.Combine(metaDataSettings.SageRecPath, Path.GetFileName(DvrmsPath));
                            // UrlEncode turns, for example, a space into + and a backslash into
                            // %5c before the path fills the {0} placeholder of SageFileQueryUrl.
                            if (metaDataSettings.SageUrlEncodeFilePath)
                                encodedPath = HttpUtility.UrlEncode(serverPath);
                            else
                                encodedPath = serverPath;
                            // DownloadFromSage prefixes this query with the server address from
                            // settings.
                            string requestUrl = string.Format(metaDataSettings.SageFileQueryUrl, encodedPath);
                            try
                            {
                                // With throwEx true a failure lands in the catch below, where
                                // alternate extensions can be tried.
                                sageXdoc = DownloadFromSage(requestUrl, true);
                            }
                            catch (Exception ex)
                            {
                                Info("Error retrieving metadata: {0}", ex.Message);
                                // Without PerformExtSubForMetaData the failure is only logged.
                                // sageXdoc then keeps the empty document created at the start of
                                // this branch, which the steps below accept.
                                if (metaDataSettings.PerformExtSubForMetaData)
                                {
                                    // try alternate extensions
                                    // comma separated values "*.dvr-ms;*.mpg;...;"
                                    DVRMSFileWatcher.FWSettings DWSettings = DVRMSFileWatcher.FWSettings.Load();
                                    // WatchFilter is split on "*", ";" and ",", so
                                    // "*.dvr-ms;*.mpg" yields ".dvr-ms" and ".mpg" for
                                    // ChangeFileExtension.
                                    string[] defaultExtensions = DWSettings.WatchFilter.Split(new string[] { "*", ";", ",", }, StringSplitOptions.RemoveEmptyEntries);
                                    for (int i = 0; i < defaultExtensions.Length; i++)
                                    {
                                        // The skip test compares extensions case-sensitively, so
                                        // .MPG and .mpg count as different and both may be
                                        // requested.
                                        string altExt = defaultExtensions[i];
                                        // The extension that already failed is skipped; the first
                                        // alternative that downloads ends the search.
                                        if (altExt == Path.GetExtension(DvrmsPath))
                                            continue;
                                        Info("Try alternate ext: {0}", altExt);
                                        string altDvrmsPath = BaseAction.ChangeFileExtension(serverPath, altExt);
                                        if (metaDataSettings.SageUrlEncodeFilePath)
                                            encodedPath = HttpUtility.UrlEncode(altDvrmsPath);
                                        else
                                            encodedPath = altDvrmsPath;
                                        requestUrl = string.Format(metaDataSettings.SageFileQueryUrl, encodedPath);

                                        try
                                        {
                                            sageXdoc = DownloadFromSage(requestUrl, true);
                                            // requestUrl now names the alternate that succeeded.
                                            // If every attempt fails, it names the last one tried,
                                            // and the log lines below report that URL.
                                            break;
                                        }
                                        catch (Exception taex)
                                        {
                                            Info("Error retrieving metadata: {0}", taex.Message);
                                        }
                                    }
                                }
                            }
                            
                            // Saving has its own try, so a failed write is only logged and the
                            // mapping below still runs.
                            try
                            {
                                // A document from a failed download is empty, not null, so with
                                // SageSaveXml on an empty document may still be saved.
                                if (metaDataSettings.SageSaveXml && sageXdoc != null)
                                    sageXdoc.Save(DvrmsPath + ".xml");
                            }
                            catch (Exception exsa)
                            {
                                Info("Error saving xml: {0}", exsa.Message);
                            }
                            // True only when at least one key was added, which is how a missing or
                            // empty server reply is told apart.
                            if (SageXmlToDTBMetadata(sageXdoc, metaTagsList, DvrmsPath))
                            {
                                Info("MetaData retrieved from: {0}", requestUrl);
                            }
                            else
                            {
                                Info("MetaData could not be retrieved from: {0}", requestUrl);
                            }
                        }
                    }   // use sage
                    else
                    {
                        // Reached only when UseSage is off.
                        Info("File is not a dvrms-file");
                        // A companion file with the same name and extension "my" holds key=value
                        // lines; reading stops at the first empty line.
                        string myZipFile = BaseAction.ChangeFileExtension(DvrmsPath, "my");
                        if (File.Exists(myZipFile))
                        {
                            #region Add .my zipfile to the metaTagsList
                            // StreamReader uses its default UTF-8 decoding for the .my file.
                            using (StreamReader sr = new StreamReader(myZipFile))
                            {
                                string kvpString = sr.ReadLine();
                                while (!string.IsNullOrEmpty(kvpString))
                                {
                                    // The try covers a single line: a duplicate key, whether the
                                    // same key twice or two lines mapping to one WM/ name, throws
                                    // from Add. Only that line is skipped, and reading goes on; in
                                    // the two-key cases the first Add may already have succeeded.
                                    try
                                    {
                                        // Lines without "=" or with an empty key or value are
                                        // skipped; the key ends at the first "=", so the value may
                                        // itself contain "=".
                                        Match kvpMatch = Regex.Match(kvpString, @"^([^=]+)=(.+)\z$", RegexOptions.Compiled);
                                        if (kvpMatch.Success)
                                        {
                                            // Example: "TVGenre=Drama" gives Key "TVGenre" and
                                            // Value "Drama", stored as both WM/Genre and TVGenre.
                                            string Key = kvpMatch.Groups[1].Value;
                                            string Value = kvpMatch.Groups[2].Value;

                                            // Known keys are stored both under their own name and
                                            // under the equivalent WM/ name so conditions can use
                                            // either.
                                            switch (Key)
                                            {
                                                // title is stored only as Title, with no separate
                                                // lowercase key.
                                                case "title":
                                                    metaTagsList.Add("Title",
                                                        new MetadataItem("Title",
                                                        Value,
                                                        MetadataItemType.String));
                                                    break;

                                                case "TVEpisode":
                                                    metaTagsList.Add("WM/SubTitle",
                                                        new MetadataItem("WM/SubTitle",
                                                        Value,
                                                        MetadataItemType.String));
                                                    metaTagsList.Add(Key,
                                                        new MetadataItem(Key,
                                                        Value,
                                                        MetadataItemType.String));
                                                    break;

                                                case "TVOverview":
                                                    metaTagsList.Add("WM/SubTitleDescription",
                                                        new MetadataItem("WM/SubTitleDescription",
                                                        Value,
                                                        MetadataItemType.String));
                                                    metaTagsList.Add(Key,
                                                        new MetadataItem(Key,
                                                        Value,
                                                        MetadataItemType.String));
                                                            break;

                                                case "TVGenre":
                                                    metaTagsList.Add("WM/Genre",
                                                        new MetadataItem("WM/Genre",
                                                        Value,
                                                        MetadataItemType.String));
                                                    metaTagsList.Add(Key,
                                                        new MetadataItem(Key,
                                                        Value,
                                                        MetadataItemType.String));
                                                    break;

                                                case "TVOriginalAiringDate":
                                                    metaTagsList.Add("WM/MediaOriginalBroadcastDateTime",
                                                        new MetadataItem("WM/MediaOriginalBroadcastDateTime",
                                                        Value,
                                                        MetadataItemType.String));
                                                    // The raw value is parsed as a date here, so an
                                                    // unparsable date throws and is caught below, after
                                                    // the WM/ entry was already added.
                                                    metaTagsList.Add(Key,
                                                        new MetadataItem(Key,
                                                        Convert.ToDateTime(Value),
                                                        MetadataItemType.String));
                                                    break;

                                                case "TVChannelNumber":
                                                    metaTagsList.Add("WM/MediaOriginalChannel",
                                                        new MetadataItem("WM/MediaOriginalChannel",
                                                        Value,
                                                        MetadataItemType.String));
                                                    metaTagsList.Add(Key,
                                                        new MetadataItem(Key,
                                                        Value,
                                                        MetadataItemType.String));
                                                    break;

                                                case "TVChannelName":
                                                    metaTagsList.Add("WM/MediaStationCallSign",
                                                        new MetadataItem("WM/MediaStationCallSign",
                                                        Value,
                                                        MetadataItemType.String));
                                                    metaTagsList.Add(Key,
                                                        new MetadataItem(Key,
                                                        Value,
                                                        MetadataItemType.String));
                                                    break;

                                                case "ChannelDescription":
                                                    metaTagsList.Add("WM/MediaStationName",
                                                        new MetadataItem("WM/MediaStationName",
                                                        Value,
                                                        MetadataItemType.String));
                                                    metaTagsList.Add(Key,
                                                        new MetadataItem(Key,
                                                        Value,
                                                        MetadataItemType.String));
                                                    break;

                                                default:
                                                    // The item's name is set to the value, not the key;
                                                    // the table key is still the key.
                                                    metaTagsList.Add(Key,
                                                        new MetadataItem(Value,
                                                        Value,
                                                        MetadataItemType.String));
                                                    break;
                                            }
                                        }

                                    }
                                    catch (Exception)
                                    {
                                        // The message names neither the line nor the key that
                                        // failed.
                                        Info("Error adding value.");
                                    }
                                    // The next line is read whether or not the previous one was
                                    // added.
                                    kvpString = sr.ReadLine();
                                }
                            }
                            #endregion
                        }
                    }
                }
                // The FileInfo and MediaInfo flags apply to every kind of file.
                if ((miType & MediaInfoDetail.FileInfo) == MediaInfoDetail.FileInfo && !metaTagsList.ContainsKey("FileName"))
                    metaTagsList.Add("FileName", new MetadataItem("FileName", DvrmsPath, MetadataItemType.String));

                // AddMediaInfo catches its own errors, so a failure while reading streams neither
                // skips FileExt nor discards earlier keys.
                if ((miType & MediaInfoDetail.MediaInfo) == MediaInfoDetail.MediaInfo)
                    AddMediaInfo(metaTagsList, DvrmsPath);
            }
            catch (Exception ex)
            {
                // With showError false a failure leaves no trace in the log, and the caller just
                // sees fewer keys.
                if (showError)
                    Info(ex.ToString());
            }
            // Added after the catch so FileExt is present even when reading the metadata failed;
            // it is the only key guaranteed in the result, and an earlier FileExt key would make
            // this Add throw.
            metaTagsList.Add("FileExt", new MetadataItem("FileExt", Path.GetExtension(DvrmsPath), MetadataItemType.String));

            return metaTagsList;
        }

        /// <summary>
        /// Adds per-stream keys; the first stream of a kind has no suffix and later ones get 1, 2,
        /// ..., so two audio streams give AudioType and AudioType1. Any failure, including a
        /// duplicate key, stops the rest and is only logged.
        /// </summary>
        private static void AddMediaInfo(Hashtable metaCopy, string FilePath)
        {
            try
            {
                // Only GetMetaTags's .dvr-ms and .wtv branches set IsSBEFile. Those files go
                // through GetFileInfoDS, whose FileInformation carries the streams in MediaTypes;
                // all other files go through GetFileInfoMI, which returns the dictionary directly.
                Dictionary<int, StreamInfo> fileInfo = null;

                if (metaCopy.ContainsKey("IsSBEFile") && (bool)((MetadataItem)metaCopy["IsSBEFile"]).Value)
                {
                    FileInformation fi = FileInformation.GetFileInfoDS(FilePath);
                    fileInfo = fi.MediaTypes;
                }
                else
                    fileInfo = FileInformation.GetFileInfoMI(FilePath);

                // A null result adds nothing, not even MediaStreams.
                if (fileInfo != null)
                {
                    // The three counters are independent, so a video stream between two audio
                    // streams does not shift the audio numbering.
                    string audioIndex = string.Empty;
                    string videoIndex = string.Empty;
                    string otherIndex = string.Empty;

                    // Streams are read by keys 0..Count-1, so the dictionary must be indexed
                    // contiguously from 0.
                    for (int i = 0; i < fileInfo.Count; i++)
                    {
                        // Audio details come from AudioInfo and are stored as DWord items. For
                        // example, a stereo 48 kHz track gives AudioChannels 2 and
                        // AudioSamplesPerSec 48000.
                        if (fileInfo[i].MediaType == DirectShowLib.MediaType.Audio)
                        {
                            metaCopy.Add(string.Format("AudioType{0}", audioIndex), new MetadataItem(string.Format("AudioType{0}", audioIndex), fileInfo[i].SimpleType, MetadataItemType.String));
                            metaCopy.Add(string.Format("AudioChannels{0}", audioIndex), new MetadataItem(string.Format("AudioChannels{0}", audioIndex), fileInfo[i].AudioInfo.nChannels, MetadataItemType.DWord));
                            metaCopy.Add(string.Format("AudioAvgBytesPerSec{0}", audioIndex), new MetadataItem(string.Format("AudioAvgBytesPerSec{0}", audioIndex), fileInfo[i].AudioInfo.nAvgBytesPerSec, MetadataItemType.DWord));
                            metaCopy.Add(string.Format("AudioSamplesPerSec{0}", audioIndex), new MetadataItem(string.Format("AudioSamplesPerSec{0}", audioIndex), fileInfo[i].AudioInfo.nSamplesPerSec, MetadataItemType.DWord));
                            metaCopy.Add(string.Format("AudioBitsPerSample{0}", audioIndex), new MetadataItem(string.Format("AudioBitsPerSample{0}", audioIndex), fileInfo[i].AudioInfo.wBitsPerSample, MetadataItemType.DWord));

                            // The counter is kept as text so the first stream of a kind has an
                            // empty suffix. After that it is parsed and incremented, "1" becoming
                            // "2".
                            if (string.IsNullOrEmpty(audioIndex))
                                audioIndex = "1";
                            else
                                audioIndex = string.Format("{0}", int.Parse(audioIndex) + 1);
                        }
                        else if (fileInfo[i].MediaType == DirectShowLib.MediaType.Video)
                        {
                            // Width and height come from the bitmap header, and the aspect ratio
                            // from PictAspectRatioX and PictAspectRatioY, each stored as its own
                            // DWord key.
                            metaCopy.Add(string.Format("VideoType{0}", videoIndex), new MetadataItem(string.Format("VideoType{0}", videoIndex), fileInfo[i].SimpleType, MetadataItemType.String));
                            metaCopy.Add(string.Format("VideoPictAspectRatioX{0}", videoIndex), new MetadataItem(string.Format("VideoPictAspectRatioX{0}", videoIndex), fileInfo[i].VideoInfo.PictAspectRatioX, MetadataItemType.DWord));
                            metaCopy.Add(string.Format("VideoPictAspectRatioY{0}", videoIndex), new MetadataItem(string.Format("VideoPictAspectRatioY{0}", videoIndex), fileInfo[i].VideoInfo.PictAspectRatioY, MetadataItemType.DWord));
                            metaCopy.Add(string.Format("VideoHeight{0}", videoIndex), new MetadataItem(string.Format("VideoHeight{0}", videoIndex), fileInfo[i].VideoInfo.BmiHeader.Height, MetadataItemType.DWord));
                            metaCopy.Add(string.Format("VideoWidth{0}", videoIndex), new MetadataItem(string.Format("VideoWidth{0}", videoIndex), fileInfo[i].VideoInfo.BmiHeader.Width, MetadataItemType.DWord));

                            if (string.IsNullOrEmpty(videoIndex))
                                videoIndex = "1";
                            else
                                videoIndex = string.Format("{0}", int.Parse(videoIndex) + 1);
                        }
                        else if (fileInfo[i].MediaType == DirectShowLib.MediaType.Stream)
                        {
                            // Only one Container key can exist; a second stream of this kind
                            // throws and ends the stream listing.
                            metaCopy.Add("Container", new MetadataItem("Container", fileInfo[i].SimpleType, MetadataItemType.String));
                        }
                        else
                        {
                            // A stream of another kind that has a SimpleType stores only that.
                            // Otherwise its MediaType and SubType are stored as text from
                            // ToString.
                            if (!string.IsNullOrEmpty(fileInfo[i].SimpleType))
                            {
                                metaCopy.Add(string.Format("OtherType{0}", otherIndex), new MetadataItem(string.Format("OtherType{0}", otherIndex), fileInfo[i].SimpleType, MetadataItemType.String));
                            }
                            else
                            {
                                metaCopy.Add(string.Format("OtherType{0}", otherIndex), new MetadataItem(string.Format("OtherType{0}", otherIndex), fileInfo[i].MediaType.ToString(), MetadataItemType.String));
                                metaCopy.Add(string.Format("OtherSubType{0}", otherIndex), new MetadataItem(string.Format("OtherSubType{0}", otherIndex), fileInfo[i].SubType.ToString(), MetadataItemType.String));
                            }

                            for (int j = 0; j < fileInfo[i].OtherInfo.Count; j++)
                            {
                                // The index is appended after the info name, e.g.
                                // OtherInfoLanguage1 for the second other stream.
                                metaCopy.Add(string.Format("OtherInfo{1}{0}", otherIndex, fileInfo[i].OtherInfo[j].Name), new MetadataItem(string.Format("OtherInfo{1}{0}", otherIndex, fileInfo[i].OtherInfo[j].Name), fileInfo[i].OtherInfo[j].Value, fileInfo[i].OtherInfo[j].Type));
                            }
                            // Advanced once per other stream, after all of its OtherInfo keys have
                            // been added with the current suffix.
                            if (string.IsNullOrEmpty(otherIndex))
                                otherIndex = "1";
                            else
                                otherIndex = string.Format("{0}", int.Parse(otherIndex) + 1);
                        }
                    }
                    // Counts every stream, including containers and other streams, not just audio
                    // and video.
                    metaCopy.Add("MediaStreams", new MetadataItem("MediaStreams", fileInfo.Count, MetadataItemType.DWord));
                }
            }
            catch (Exception)
            {
                // The exception is dropped without its message. Keys added before the failure stay
                // in the table.
                Info("Could not retrieve stream information");
            }
        }

        /// <summary>
        /// Errors are logged and an empty document is returned.
        /// </summary>
        public static XmlDocument DownloadFromSage(string requestUrl)
        {
            return DownloadFromSage(requestUrl, false);
        }

        /// <summary>
        /// The server address and credentials come from a new Settings instance on each call.
        /// </summary>
        public static XmlDocument DownloadFromSage(string requestUrl, bool throwEx)
        {
            Settings sageSettings = new Settings();
            return DownloadFromSage(requestUrl, sageSettings.SageServer, sageSettings.SageUsername, sageSettings.SagePassword, throwEx);
        }

        /// <summary>
        /// On failure with throwEx false the error is logged and an empty document returned, never
        /// null; an empty reply also gives an empty document.
        /// </summary>
        public static XmlDocument DownloadFromSage(string requestUrl, string serverPath, string username, string password, bool throwEx)
        {

            // The request address is serverPath and requestUrl joined with no separator, so any
            // separating slash must be part of one of the two strings.
            XmlDocument xdoc = new XmlDocument();
            // No external entities or DTDs are resolved when loading server XML.
            xdoc.XmlResolver = null;
            try
            {                
                using (DtbWebClient client = new DtbWebClient())
                {
                    client.Credentials = new NetworkCredential(username, password);
                    // DownloadData reads the whole reply into memory before parsing. A reply that
                    // is not XML throws from Load and is handled like a network error.
                    byte[] data = client.DownloadData(serverPath + requestUrl);
                    if (data.Length > 0)
                    {
                        using (MemoryStream ms = new MemoryStream(data))
                        {
                            xdoc.Load(ms);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // With throwEx the message is wrapped and the original error kept as
                // InnerException; GetMetaTags relies on this to try other extensions.
                if (throwEx)
                    throw new Exception(string.Format("Error retrieving xml from webserver: {0}", ex.Message), ex);
                Info("Error retrieving xml from webserver: {0}", ex.Message);
            }
            return xdoc;
        }

        /// <summary>
        /// Fills metaCopy from the first show/airing of a server XML document and returns whether
        /// any key was added. Keys already present are mostly left alone, but IsSageFile, the time
        /// keys and the bool flags use plain Add and throw if they already exist.
        /// </summary>
        public static bool SageXmlToDTBMetadata(XmlDocument sageXdoc, Hashtable metaCopy, string DvrmsPath)
        {
            // The result compares counts. When an airing exists and nothing throws, IsSageFile and
            // the four bool flags are always added, so the result is true.
            int countBefore = metaCopy.Count;
            // An empty document has no child nodes, so a failed download returns false here
            // without touching metaCopy.
            if (sageXdoc != null && sageXdoc.HasChildNodes)
            {
                // Only the first airing of the first show is used; other shows in showList are
                // ignored.
                XmlNode airing = sageXdoc.SelectSingleNode("/sageShowInfo/showList/show/airing");
                if (airing != null)
                {
                    // Throws when IsSageFile is already present, so .dvr-ms and .wtv tables cannot
                    // be passed here.
                    metaCopy.Add("IsSageFile", new MetadataItem("IsSageFile", true, MetadataItemType.Bool));
                    // channelId and favoriteId are collected from the attributes for the
                    // channelList and favoriteList lookups after the loop.
                    string channelId = string.Empty;
                    DateTime startTime = DateTime.MinValue;
                    long duration = 0;
                    string favoriteId = string.Empty;
                    for (int i = 0; i < airing.Attributes.Count; i++)
                    {
                        switch (airing.Attributes[i].Name)
                        {
                            case "channelId":
                                channelId = airing.Attributes[i].Value;
                                break;
                            case "startTime":
                                // DateTime.Parse uses the current culture and treats text without
                                // an offset as local time before ToUniversalTime converts it.
                                // Unparsable text throws out of this method.
                                DateTime st = DateTime.Parse(airing.Attributes[i].Value);
                                // Stored in UTC ticks; a duration attribute is in seconds, so 3600
                                // becomes 36,000,000,000 ticks (10,000,000 per second).
                                startTime = st.ToUniversalTime();
                                metaCopy.Add("WM/WMRVEncodeTime", new MetadataItem("WM/WMRVEncodeTime", startTime.Ticks, DirectShowLib.SBE.MetadataItemType.QWord));
                                metaCopy.Add("startTime", new MetadataItem("startTime", airing.Attributes[i].Value, DirectShowLib.SBE.MetadataItemType.String));
                                break;
                            case "duration":
                                // A non-numeric duration throws FormatException and stops the
                                // mapping, leaving earlier keys in place.
                                duration = Convert.ToInt64(airing.Attributes[i].Value) * 10000000;

                                metaCopy.Add("Duration", new MetadataItem("Duration", 
                                    duration, 
                                    DirectShowLib.SBE.MetadataItemType.QWord));
                                break;
                            case "favoriteId":
                                favoriteId = airing.Attributes[i].Value;
                                break;
                        }
                        // Every airing attribute is also kept under its own name unless the switch
                        // above already added it, e.g. startTime.
                        if (!metaCopy.ContainsKey(airing.Attributes[i].Name))
                            metaCopy.Add(airing.Attributes[i].Name, new MetadataItem(airing.Attributes[i].Name, airing.Attributes[i].Value, DirectShowLib.SBE.MetadataItemType.String));
                    }
                    // End time is only derived when both a start and a positive duration were
                    // read, whatever their order in the attributes.
                    if (duration > 0 && startTime != DateTime.MinValue)
                    {
                        // Example: a start of 20:00 UTC and a duration of 1800 seconds give an end
                        // of 20:30 UTC, stored both as ticks and as text.
                        metaCopy.Add("WM/WMRVEndTime", new MetadataItem("WM/WMRVEndTime", 
                            startTime.Ticks + duration,
                            DirectShowLib.SBE.MetadataItemType.QWord));
                        // endTime is formatted from UTC ticks with default DateTime formatting,
                        // while startTime keeps the server's original text.
                        metaCopy.Add("endTime", new MetadataItem("endTime", new DateTime(startTime.Ticks + duration).ToString(), DirectShowLib.SBE.MetadataItemType.String));
                    }
                    // These flags are true when the child element exists at all; its content is
                    // ignored.
                    XmlNode isHdTv = airing["isHDTV"];
                    if (isHdTv != null)
                        metaCopy.Add("isHDTV", new MetadataItem("isHDTV", true, DirectShowLib.SBE.MetadataItemType.Bool));
                    else
                        metaCopy.Add("isHDTV", new MetadataItem("isHDTV", false, DirectShowLib.SBE.MetadataItemType.Bool));

                    XmlNode manualRecord = airing["manualRecord"];
                    if (manualRecord != null)
                        metaCopy.Add("manualRecord", new MetadataItem("manualRecord", true, DirectShowLib.SBE.MetadataItemType.Bool));
                    else
                        metaCopy.Add("manualRecord", new MetadataItem("manualRecord", false, DirectShowLib.SBE.MetadataItemType.Bool));

                    XmlNode closedCaptioned = airing["closedCaptioned"];
                    if (closedCaptioned != null)
                        metaCopy.Add("closedCaptioned", new MetadataItem("closedCaptioned", true, DirectShowLib.SBE.MetadataItemType.Bool));
                    else
                        metaCopy.Add("closedCaptioned", new MetadataItem("closedCaptioned", false, DirectShowLib.SBE.MetadataItemType.Bool));

                    XmlNode stereo = airing["stereo"];
                    if (stereo != null)
                        metaCopy.Add("stereo", new MetadataItem("stereo", true, DirectShowLib.SBE.MetadataItemType.Bool));
                    else
                        metaCopy.Add("stereo", new MetadataItem("stereo", false, DirectShowLib.SBE.MetadataItemType.Bool));

                    XmlNode parentalRating = airing["parentalRating"];
                    // Added only when the element exists; unlike the show fields below, no empty
                    // default is stored.
                    if (parentalRating != null && !metaCopy.Contains("parentalRating"))
                        metaCopy.Add("parentalRating", new MetadataItem("parentalRating", parentalRating.InnerText, DirectShowLib.SBE.MetadataItemType.String));

                    // ShowNode is the show element that holds the airing. Each child field is
                    // stored under a WM/ name and its own name, with an empty string when the
                    // element is missing, so a condition sees an empty value rather than a missing
                    // key.
                    XmlNode ShowNode = airing.ParentNode;
                    XmlNode title = ShowNode["title"];
                    if (title != null)
                    {
                        if (!metaCopy.Contains("Title"))
                            metaCopy.Add("Title", new MetadataItem("Title", title.InnerText, DirectShowLib.SBE.MetadataItemType.String));
                    }
                    else
                    {
                        if (!metaCopy.Contains("Title"))
                            metaCopy.Add("Title", new MetadataItem("Title", string.Empty, DirectShowLib.SBE.MetadataItemType.String));
                    }

                    XmlNode episode = ShowNode["episode"];
                    if (episode != null)
                    {
                        if (!metaCopy.Contains("WM/SubTitle"))
                            metaCopy.Add("WM/SubTitle", new MetadataItem("WM/SubTitle", episode.InnerText, DirectShowLib.SBE.MetadataItemType.String));
                        if (!metaCopy.Contains("episode"))
                            metaCopy.Add("episode", new MetadataItem("episode", episode.InnerText, DirectShowLib.SBE.MetadataItemType.String));
                    }
                    else
                    {
                        if (!metaCopy.Contains("WM/SubTitle"))
                            metaCopy.Add("WM/SubTitle", new MetadataItem("WM/SubTitle", string.Empty, DirectShowLib.SBE.MetadataItemType.String));
                        if (!metaCopy.Contains("episode"))
                            metaCopy.Add("episode", new MetadataItem("episode", string.Empty, DirectShowLib.SBE.MetadataItemType.String));
                    }

                    XmlNode description = ShowNode["description"];
                    if (description != null)
                    {
                        if (!metaCopy.Contains("WM/SubTitleDescription"))
                            metaCopy.Add("WM/SubTitleDescription", new MetadataItem("WM/SubTitleDescription", description.InnerText, DirectShowLib.SBE.MetadataItemType.String));
                        if (!metaCopy.Contains("description"))
                            metaCopy.Add("description", new MetadataItem("description", description.InnerText, DirectShowLib.SBE.MetadataItemType.String));
                    }
                    else
                    {
                        if (!metaCopy.Contains("WM/SubTitleDescription"))
                            metaCopy.Add("WM/SubTitleDescription", new MetadataItem("WM/SubTitleDescription", string.Empty, DirectShowLib.SBE.MetadataItemType.String));
                        if (!metaCopy.Contains("description"))
                            metaCopy.Add("description", new MetadataItem("description", string.Empty, DirectShowLib.SBE.MetadataItemType.String));
                    }

                    XmlNode category = ShowNode["category"];
                    // An empty category is treated like a missing one and stored as empty strings.
                    if (category != null && !string.IsNullOrEmpty(category.InnerText))
                    {
                        if (!metaCopy.Contains("WM/Genre"))
                            metaCopy.Add("WM/Genre", new MetadataItem("WM/Genre", category.InnerText, DirectShowLib.SBE.MetadataItemType.String));
                        if (!metaCopy.Contains("category"))
                            metaCopy.Add("category", new MetadataItem("category", category.InnerText, DirectShowLib.SBE.MetadataItemType.String));
                        if (category.InnerText.ToLower() == "movie")
                        {
                            // Added only for the category "movie", compared ignoring case;
                            // otherwise no WM/MediaIsMovie key is set.
                            metaCopy.Add("WM/MediaIsMovie", new MetadataItem("WM/MediaIsMovie", true, DirectShowLib.SBE.MetadataItemType.Bool));
                        }
                    }
                    else
                    {
                        if (!metaCopy.Contains("WM/Genre"))
                            metaCopy.Add("WM/Genre", new MetadataItem("WM/Genre", string.Empty, DirectShowLib.SBE.MetadataItemType.String));
                        if (!metaCopy.Contains("category"))
                            metaCopy.Add("category", new MetadataItem("category", string.Empty, DirectShowLib.SBE.MetadataItemType.String));
                    }

                    // The date text is stored unchanged, without parsing, under three keys.
                    XmlNode originalAirDate = ShowNode["originalAirDate"];
                    if (originalAirDate != null)
                    {
                        if (!metaCopy.Contains("WM/OriginalReleaseTime"))
                            metaCopy.Add("WM/OriginalReleaseTime", new MetadataItem("WM/OriginalReleaseTime", originalAirDate.InnerText, DirectShowLib.SBE.MetadataItemType.String));
                        if (!metaCopy.Contains("WM/MediaOriginalBroadcastDateTime"))
                            metaCopy.Add("WM/MediaOriginalBroadcastDateTime", new MetadataItem("WM/MediaOriginalBroadcastDateTime", originalAirDate.InnerText, DirectShowLib.SBE.MetadataItemType.String));
                        if (!metaCopy.Contains("originalAirDate"))
                            metaCopy.Add("originalAirDate", new MetadataItem("originalAirDate", originalAirDate.InnerText, DirectShowLib.SBE.MetadataItemType.String));
                    }
                    else
                    {
                        if (!metaCopy.Contains("WM/OriginalReleaseTime"))
                            metaCopy.Add("WM/OriginalReleaseTime", new MetadataItem("WM/OriginalReleaseTime", string.Empty, DirectShowLib.SBE.MetadataItemType.String));
                        if (!metaCopy.Contains("WM/MediaOriginalBroadcastDateTime"))
                            metaCopy.Add("WM/MediaOriginalBroadcastDateTime", new MetadataItem("WM/MediaOriginalBroadcastDateTime", string.Empty, DirectShowLib.SBE.MetadataItemType.String));
                        if (!metaCopy.Contains("originalAirDate"))
                            metaCopy.Add("originalAirDate", new MetadataItem("originalAirDate", string.Empty, DirectShowLib.SBE.MetadataItemType.String));
                    }

                    // Channel details are looked up only when the airing named a channelId;
                    // without one, no channel keys are added at all.
                    if (channelId != string.Empty)
                    {
                        // The id is put into the XPath unquoted, so it matches only as a number
                        // comparison.
                        XmlNode channelNumberNode = sageXdoc.SelectSingleNode(string.Format("/sageShowInfo/channelList/channel[@channelId={0}]/channelNumber", channelId));
                        if (channelNumberNode != null)
                        {
                            if(!metaCopy.Contains("WM/MediaOriginalChannel"))
                                metaCopy.Add("WM/MediaOriginalChannel", new MetadataItem("WM/MediaOriginalChannel", channelNumberNode.InnerText, DirectShowLib.SBE.MetadataItemType.String));
                            if(!metaCopy.Contains("channelNumber"))
                                metaCopy.Add("channelNumber", new MetadataItem("channelNumber", channelNumberNode.InnerText, DirectShowLib.SBE.MetadataItemType.String));
                        }
                        else
                        {
                            if (!metaCopy.Contains("WM/MediaOriginalChannel"))
                                metaCopy.Add("WM/MediaOriginalChannel", new MetadataItem("WM/MediaOriginalChannel", string.Empty, DirectShowLib.SBE.MetadataItemType.String));
                            if (!metaCopy.Contains("channelNumber"))
                                metaCopy.Add("channelNumber", new MetadataItem("channelNumber", string.Empty, DirectShowLib.SBE.MetadataItemType.String));
                        }

                        // Each channel field runs its own XPath query on the same channel. A
                        // missing element stores empty strings under both names.
                        XmlNode channelNameNode = sageXdoc.SelectSingleNode(string.Format("/sageShowInfo/channelList/channel[@channelId={0}]/channelName", channelId));
                        if (channelNameNode != null)
                        {
                            if (!metaCopy.Contains("WM/MediaStationCallSign"))
                                metaCopy.Add("WM/MediaStationCallSign", new MetadataItem("WM/MediaStationCallSign", channelNameNode.InnerText, DirectShowLib.SBE.MetadataItemType.String));
                            if (!metaCopy.Contains("channelName"))
                                metaCopy.Add("channelName", new MetadataItem("channelName", channelNameNode.InnerText, DirectShowLib.SBE.MetadataItemType.String));
                        }
                        else
                        {
                            if (!metaCopy.Contains("WM/MediaStationCallSign"))
                                metaCopy.Add("WM/MediaStationCallSign", new MetadataItem("WM/MediaStationCallSign", string.Empty, DirectShowLib.SBE.MetadataItemType.String));
                            if (!metaCopy.Contains("channelName"))
                                metaCopy.Add("channelName", new MetadataItem("channelName", string.Empty, DirectShowLib.SBE.MetadataItemType.String));
                        }

                        XmlNode channelDescriptionNode = sageXdoc.SelectSingleNode(string.Format("/sageShowInfo/channelList/channel[@channelId={0}]/channelDescription", channelId));
                        if (channelDescriptionNode != null)
                        {
                            if (!metaCopy.Contains("WM/MediaStationName"))
                                metaCopy.Add("WM/MediaStationName", new MetadataItem("WM/MediaStationName", channelDescriptionNode.InnerText, DirectShowLib.SBE.MetadataItemType.String));
                            if (!metaCopy.Contains("channelDescription"))
                                metaCopy.Add("channelDescription", new MetadataItem("channelDescription", channelDescriptionNode.InnerText, DirectShowLib.SBE.MetadataItemType.String));
                        }
                        else
                        {
                            if (!metaCopy.Contains("WM/MediaStationName"))
                                metaCopy.Add("WM/MediaStationName", new MetadataItem("WM/MediaStationName", string.Empty, DirectShowLib.SBE.MetadataItemType.String));
                            if (!metaCopy.Contains("channelDescription"))
                                metaCopy.Add("channelDescription", new MetadataItem("channelDescription", string.Empty, DirectShowLib.SBE.MetadataItemType.String));
                        }

                        // channelNetwork has no WM/ counterpart and is stored under its own name
                        // only.
                        XmlNode channelNetworkNode = sageXdoc.SelectSingleNode(string.Format("/sageShowInfo/channelList/channel[@channelId={0}]/channelNetwork", channelId));
                        if (channelNetworkNode != null)
                        {
                            if (!metaCopy.Contains("channelNetwork"))
                                metaCopy.Add("channelNetwork", new MetadataItem("channelNetwork", channelNetworkNode.InnerText, DirectShowLib.SBE.MetadataItemType.String));
                        }
                        else
                        {
                            if (!metaCopy.Contains("channelNetwork"))
                                metaCopy.Add("channelNetwork", new MetadataItem("channelNetwork", string.Empty, DirectShowLib.SBE.MetadataItemType.String));
                        }
                    }

                    // favoriteId is placed into the XPath unquoted, just like channelId.
                    if (favoriteId != string.Empty)
                    {
                        XmlNode favQuality = sageXdoc.SelectSingleNode(string.Format("/sageShowInfo/favoriteList/favorite[@favoriteId={0}]/quality", favoriteId));
                        if (favQuality != null)
                        {
                            if (!metaCopy.Contains("quality"))
                                metaCopy.Add("quality", new MetadataItem("quality", favQuality.InnerText, DirectShowLib.SBE.MetadataItemType.String));
                        }
                        else
                        {
                            if (!metaCopy.Contains("quality"))
                                metaCopy.Add("quality", new MetadataItem("quality", string.Empty, DirectShowLib.SBE.MetadataItemType.String));
                        }
                    }
                }
            }
            // Keys that were present before the call and skipped by the Contains checks do not
            // count towards the result.
            return metaCopy.Count > countBefore;
        }

        public static void DeleteProfile(ActionCollection Profile)
        {
            // Profiles are stored as Name.dpc in the profile folder, so two profiles with the same
            // name share one file.
            string filepath = Path.Combine(Settings.ProfilePath, string.Format("{0}.dpc", Profile.Name));
            // A missing file is not an error; the call then does nothing.
            if(File.Exists(filepath))
                File.Delete(filepath);
        }

        /// <summary>
        /// The file path comes straight from Profile.Name with the .dpc extension, the same path
        /// that DeleteProfile builds and GetProfiles finds.
        /// </summary>
        public static void SaveProfile(ActionCollection Profile)
        {
            BaseSettings.Serialize(Path.Combine(Settings.ProfilePath, string.Format("{0}.dpc", Profile.Name)), Profile);
        }

        /// <summary>
        /// A missing profile folder gives an empty collection rather than an error.
        /// </summary>
        public static Profiles GetProfiles()
        {
            string dir = Settings.ProfilePath;
            Profiles profiles = new Profiles();
            if (Directory.Exists(dir))
            {
                // Profiles are added in the order Directory.GetFiles returns them, which is not
                // guaranteed to be sorted.
                foreach (string F in Directory.GetFiles(dir, "*.dpc"))
                {
                    try
                    {
                        // An unreadable .dpc file is skipped silently so one bad profile does not
                        // hide the rest.
                        profiles.Add((ActionCollection)BaseSettings.Deserialize(F));
                    }
                    catch
                    {

                    }
                }
            }
            return profiles;
        }

        /// <summary>
        /// Uses the .dcc name built from Profile.Name, and a missing file is not an error.
        /// </summary>
        public static void DeleteConditionProfile(ConditionDefinition Profile)
        {
            string filepath = Path.Combine(Settings.ProfilePath, string.Format("{0}.dcc", Profile.Name));
            if (File.Exists(filepath))
                File.Delete(filepath);
        }

        public static void SaveConditionProfile(ConditionDefinition colToSave)
        {
            // Condition profiles use XML serialization and the .dcc extension, while processing
            // profiles use .dpc.
            BaseSettings.SerializeXml(Path.Combine(Settings.ProfilePath, string.Format("{0}.dcc", colToSave.Name)), colToSave);
        }

        /// <summary>
        /// A missing profile folder gives an empty collection.
        /// </summary>
        public static ConditionProfiles GetConditions()
        {
            string dir = Settings.ProfilePath;
            ConditionProfiles profiles = new ConditionProfiles();
            if (Directory.Exists(dir))
            {
                foreach (string F in Directory.GetFiles(dir, "*.dcc"))
                {
                    // Unlike GetProfiles, one unreadable .dcc file throws and no condition
                    // profiles are returned.
                    profiles.Add((ConditionDefinition)BaseSettings.DeserializeXml(F, typeof(ConditionDefinition)));
                }
            }
            return profiles;
        }
	}
}
