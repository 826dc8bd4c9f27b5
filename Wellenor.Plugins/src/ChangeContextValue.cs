/*
 * Rewrites a string taken from one context entry and stores the result in another. Process reads
 * the source value and applies the find/replace regular expression case-insensitively. It then
 * expands %name% tokens from other context entries and writes to NewContextName when
 * CreateNewContext is set, or to TargetContext otherwise. Source and target default to the same
 * entry, so by default the value is changed in place.
 */
using System;

using Wellenor.Common;

namespace Wellenor.Plugins
{
    /// <summary>
    /// Copies a context value into another context entry after a regular expression replacement
    /// </summary>
    [Serializable]
    public class ChangeContextValue : BaseAction
    {
        # region Member Variables
        private string _sourceContext = "OutputFile";
        private string _targetContext = "OutputFile";
        /// <summary>
        /// Group 1 keeps the run of non-backslash characters before a trailing dvr-ms; with the
        /// replacement below, C:\rec\show.dvr-ms becomes C:\rec\show.wmv.
        /// </summary>
        private string _findRegex = @"([^\\]+)dvr-ms\z";
        private string _replaceRegex = @"$1wmv";
        private string _newContextName = String.Empty;
        /// <summary>
        /// When true, NewContextName replaces TargetContext as the destination in both
        /// GetDescription and Process.
        /// </summary>
        private bool _createNewContext = false;
        
        #endregion

        #region Properties

        [PluginConfigure(ConfigType.Context)]
        public string SourceContext
        {
            get { return _sourceContext; }
            set { _sourceContext = value; }
        }

        [PluginConfigure(ConfigType.Context)]
        public string TargetContext
        {
            get { return _targetContext; }
            set { _targetContext = value; }
        }

        public bool CreateNewContext
        {
            get { return _createNewContext; }
            set { _createNewContext = value; }
        }

        [PluginConfigure(ConfigType.TextBox, "CreateNewContext", true)]
        public string NewContextName
        {
            get { return _newContextName; }
            set { _newContextName = value; }
        }

        public string FindRegex
        {
            get { return _findRegex; }
            set { _findRegex = value; }
        }

        public string ReplaceRegex
        {
            get { return _replaceRegex; }
            set { _replaceRegex = value; }
        }

        #endregion

        protected override string GetDescription()
        {
            if (CreateNewContext)
                return string.Format("Get the value of Context[\"{0}\"] and set the value of Context[\"{1}\"]", this.SourceContext, this.NewContextName);
            else
                return string.Format("Get the value of Context[\"{0}\"] and set the value of Context[\"{1}\"]", this.SourceContext, this.TargetContext);
        }

        public override void Process()
        {
            try
            {
                string value = String.Empty;
                // A missing source entry becomes an empty string, which the expression then
                // rewrites or leaves empty.
                if (Context.ContainsKey(SourceContext))
                    value = Context[SourceContext].ToString();

                string outputString = System.Text.RegularExpressions.Regex.Replace(value, FindRegex, ReplaceRegex, System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                // Tokens are expanded after the regex replace, so text produced by ReplaceRegex
                // can itself contain tokens.
                System.Text.RegularExpressions.MatchCollection mucolExecuteStrings = System.Text.RegularExpressions.Regex.Matches(outputString, @"%([^%]+)%");
                foreach (System.Text.RegularExpressions.Match mucolExecuteString in mucolExecuteStrings)
                {
                    // A token whose context entry is empty or not a string stays in the output as
                    // literal %name%. String.Replace swaps every occurrence, so a repeated token
                    // is filled on its first match.
                    string contextValue = Context[mucolExecuteString.Groups[1].Value] as String;
                    if (!String.IsNullOrEmpty(contextValue))
                        outputString = outputString.Replace(mucolExecuteString.Value, contextValue);
                }
                // This logs the value before rewriting; the lines that follow log the stored
                // result.
                lows.Info(@"Context[""{0}""] = {1}", SourceContext, value);
                if (CreateNewContext)
                {
                    Context[NewContextName] = outputString;
                    lows.Info(@"Context[""{0}""] = {1}", NewContextName, Context[NewContextName]);
                }
                else
                {
                    Context[TargetContext] = outputString;
                    lows.Info(@"Context[""{0}""] = {1}", TargetContext, Context[TargetContext]);
                }
                this.Success = true;
            }
            catch(Exception exp)
            {
                lows.Info(exp.Message);
                this.Success = false;
            }
        }
    }
}
