/*
 * Converts the recording named in the context to a WMV file using the profile at PrxFilePath, then
 * copies its metadata to the new file. Process checks the output path, the input file and the
 * profile in turn. It then runs the conversion through WmvConverter and passes the outcome to
 * MigrateMetaData.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Xml.Serialization;

using Wellenor.Common;

namespace Wellenor.Plugins
{
    /// <summary>
    /// Converts dvr-ms file to wmv file using Intelegent Connect
    /// </summary>
    [Serializable]
    public class ConvertToWmvIC : MPEG2WMV
    {
        protected override string GetDescription()
        {
            return "Convert Windows Media Center to WMV using Intelligent Connect";
        }
        public override void Process()
        {
            // ValidateOutputPath is the first gate; a false result returns before the context is
            // touched.
            this.Success = this.ValidateOutputPath();
            if (!this.Success)
                return;
            string fileName = (string)Context[ContextFile];
            string outFileName = (string)Context["OutputFile"];

            // The .wmv name is written back to Context["OutputFile"] before the other checks, so
            // later actions see it even when this action fails.
            outFileName = ChangeFileExtension(outFileName, "wmv");
            Context["OutputFile"] = outFileName;

            WmvConverter aw = null;

            if (!File.Exists(fileName))
            {
                this.Success = false;
                lows.Info("Context[\"{0}\"]:{1} does not exist", ContextFile, fileName); return;
            }

            try
            {
                if (!File.Exists(this.PrxFilePath))
                {
                    lows.Info("Prx File - {0} not found", this.PrxFilePath);
                    this.Success = false;
                    return;
                }

                bool success = false;
                using (DisposalCleanup disposal = new DisposalCleanup())
                {
                    lows.Info("Begin conversion of {0} to {1}", fileName, outFileName);
                    aw = new WmvConverter(fileName, outFileName);
                    // The converter is registered with the DisposalCleanup, whose using block
                    // closes before any metadata is migrated.
                    disposal.Add(aw);
                    aw.ProfilePath = PrxFilePath;
                    success = this.ConvertFile(aw);
                }
                if (!success)
                {
                    // A conversion that returns false but leaves lastValue above 99 is still
                    // treated as finished and has its metadata migrated; any lower value counts as
                    // a hang.
                    if (lastValue > 99)
                    {
                        MigrateMetaData migrator = new MigrateMetaData();
                        migrator.Context = Context;
                        // In this branch, Success comes from the migration result alone.
                        this.Success = migrator.Migrate(fileName, outFileName, true);
                    }
                    else
                    {
                        this.Success = false;
                        lows.Info("Conversion hung");
                    }
                }
                else
                {
                    MigrateMetaData migrator = new MigrateMetaData();
                    migrator.Context = Context;
                    this.Success = migrator.Migrate(fileName, outFileName, true);
                    lows.Info("Done migrating metadata.");
                    this.Success = true;
                }
            }
            catch (System.Exception exp)
            {
                lows.Info(exp.Message);
                this.Success = false;
            }
        }
    }
}
