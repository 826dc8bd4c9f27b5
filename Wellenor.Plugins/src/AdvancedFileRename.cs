/*
 * Renames the file whose path is stored in the context under ContextFile, building the new name
 * from NamePattern by replacing each %key% token with the value stored under that key in the
 * context's "MetaData" dictionary. If no token is replaced, the action fails without touching the
 * file. Otherwise, characters not allowed in file names are stripped, the original extension is
 * kept, and WhenFileExists decides how a clash with an existing file is handled. After the move,
 * the context entry points to the new path and Success is set. Any exception is logged and sets
 * Success to false.
 */
using System;
using System.Security.Permissions;
using System.Security;
using Wellenor.Common;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;

namespace Wellenor.Plugins
{
	/// <summary>
	/// Renames the file in the context using a metadata name pattern.
	/// </summary>
    [Serializable]
    public class AdvancedFileRename : BaseAction
    {
        /// <summary>
        /// This is the context key whose value is the path of the file to rename; after a
        /// successful move, that same key holds the new path.
        /// </summary>
        private string _contextFile = string.Empty;
        [PluginConfigure(ConfigType.ContextFile)]
        public string ContextFile { get { return _contextFile; } set { _contextFile = value; } }


        /// <summary>
        /// With Title "A", WM/SubTitle "B" and a broadcast value "xTy", this pattern yields "A - B
        /// - x".
        /// </summary>
        private string _namePattern = "%Title% - %WM/SubTitle% - %WM/MediaOriginalBroadcastDateTime%";
        public string NamePattern { get { return _namePattern; } set { _namePattern = value; } }


        /// <summary>
        /// This decides what happens when the built path already names a file.
        /// </summary>
        private IfFileExists _ifExists = IfFileExists.AppendGuid;
        public IfFileExists WhenFileExists { get { return _ifExists; } set { _ifExists = value; } }

        #region overrides
        protected override string GetDescription()
        {
            return string.Format("Advanced Rename file in Context[\"{0}\"]",ContextFile);
        }

        public override void Process()
        {
            try
            {
                // The context value must be a string path; any other type makes the cast throw,
                // and the catch below reports failure.
                string ourFile = (string)this.Context[ContextFile];
                IDictionary mdc = Context["MetaData"] as IDictionary;
                // This value is only used as the suffix in the AppendShowDate case.
                MetadataItem broadcastDate = mdc["WM/MediaOriginalBroadcastDateTime"] as MetadataItem;
                string sDate = string.Empty;
                if (broadcastDate != null)
                    sDate = (string)broadcastDate.Value;
                    

                string newFileName = NamePattern;


                if (mdc != null && NamePattern != string.Empty)
                {
                    //This matches at least something surrounded by %%
                    MatchCollection mc = Regex.Matches(NamePattern, @"%([^%]+)%");
                    // Group 1 is the key without its percent signs; a token whose lookup gives
                    // null stays in the name as written.
                    foreach (Match m in mc)
                    {
                        MetadataItem tmp = (MetadataItem)mdc[m.Groups[1].Value];
                        if (tmp != null)
                        {
                            System.String sTmp = tmp.Value.ToString();
                            // Any token containing "Date" keeps only the text before the first
                            // "T", so "xTy" becomes "x".
                            if (m.Value.IndexOf("Date") > -1)
                                newFileName = newFileName.Replace(m.Value, sTmp.Substring(0, sTmp.IndexOf("T")));
                            else
                                newFileName = newFileName.Replace(m.Value, sTmp);
                        }
                    }

                }
                // The name is unchanged when metadata is missing, when the pattern is empty, or
                // when no token was matched to a value.
                if (newFileName == NamePattern)
                {
                    lows.Info("No valid metadata matches found");
                    base.Success = false;
                    return;
                }
                // Invalid characters are stripped from newFileName, which the names for a taken
                // file below are built from too. "-  -", which is left by an empty value between
                // two " - " separators, is collapsed to "-".
                newFileName = newFileName.Trim().Replace("-  -","-").Replace(":","").Replace(@"\","").Replace("/","")
                    .Replace("*", "").Replace("?", "").Replace("\"", "").Replace("<", "").Replace(">", "").Replace("|", "");
                // The original extension is appended, so a pattern never needs to include it.
                string tmpName = string.Format("{0}{1}", 
                    newFileName, 
                    Path.GetExtension(ourFile));

                string newPath = Path.Combine(Path.GetDirectoryName(ourFile), tmpName);
                lows.Info("New Path: {0}", newPath);
                // When there is no clash, the move goes straight to the built path.
                if (File.Exists(newPath))
                {
                    switch (WhenFileExists)
                    {
                        case IfFileExists.AppendGuid:
                            // The suffix is added to the stripped name; the new path is not
                            // checked again.
                            newFileName = newFileName + " - " + Guid.NewGuid().ToString();
                            tmpName = string.Format("{0}{1}", 
                                newFileName.Trim(), 
                                Path.GetExtension(ourFile));
                            newPath = Path.Combine(
                                Path.GetDirectoryName(ourFile),
                                tmpName);
                            
                            break;
                        // If the broadcast value was absent, sDate is empty and the trimmed name
                        // ends in " -".
                        case IfFileExists.AppendShowDate:
                            //chop the time off
                            sDate = sDate.Split('T')[0];
                            newFileName = newFileName + " - " + sDate;
                            tmpName = string.Format("{0}{1}", 
                                newFileName.Trim(), 
                                Path.GetExtension(ourFile));
                            newPath = Path.Combine(Path.GetDirectoryName(ourFile),
                                tmpName);
                            break;
                        case IfFileExists.Overwrite:
                            // The existing file is deleted before the move, because File.Move
                            // throws when the target exists; a file that already has the name is
                            // itself the target and stays.
                            if (String.Compare(newPath, ourFile, true) != 0)
                                File.Delete(newPath);
                            break;
                    }
                }
                // Later actions reading ContextFile see the moved file's path.
                File.Move(ourFile,newPath);
                Context[ContextFile] = newPath;
                base.Success = true;
            }
            catch (Exception ex)
            {
                // Only the message is logged, and the file keeps its old name.
                lows.Info(ex.Message);
                base.Success = false;
            }
        }

        
        #endregion
    }
}
