/*
 * Renames the file in Context["InputFile"] by a plain text replacement in its name and points the
 * context entry at the new path.
 */
using System;
using System.IO;

using Wellenor.Common;

namespace Wellenor.Plugins
{
    /// <summary>
    /// Renames the input file by replacing text in its name
    /// </summary>
    [Serializable]
    public class RenameInputFile : BaseAction
    {
        private string _MatchExp = "&";
        private string _ReplaceExp = "And";

        public string MatchExpression
        {
            get { return _MatchExp; }
            set { _MatchExp = value; }
        }

        public string ReplaceExpression
        {
            get { return _ReplaceExp; }
            set { _ReplaceExp = value; }
        }

        protected override string GetDescription()
        {
            return string.Format("Replace {0} with {1} in the input file name", MatchExpression, ReplaceExpression);
        }

        public override void Process()
        {
            string inPath = (String)Context["InputFile"];
            // Only the file name changes, not the folder, and the replacement is literal text, so
            // "Tom & Jerry.dvr-ms" becomes "Tom And Jerry.dvr-ms".
            string outPath = Path.Combine(Path.GetDirectoryName(inPath), Path.GetFileName(inPath).Replace(this.MatchExpression, this.ReplaceExpression));
            try
            {
                if (File.Exists(inPath))
                {
                    // A name without the match leaves the file alone, and the action still
                    // succeeds.
                    if (Path.GetFileName(inPath).IndexOf(this.MatchExpression) > -1)
                    {
                        // File.Move throws if the new name already exists, which ends the action
                        // in failure with the context unchanged.
                        File.Move(inPath, outPath);
                        Context["InputFile"] = outPath;
                    }
                    Success = true;
                }
                else
                {
                    lows.Info("{0} does not exist", inPath);
                    Success = false;
                }
            }
            catch(Exception exp)
            {
                lows.Info(exp.Message);
                Success = false;
            }
        }
    }
}
