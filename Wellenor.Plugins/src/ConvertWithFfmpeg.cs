/*
 * Converts the file named by a Context entry with an external ffmpeg executable, using a profile
 * chosen from an XML file in the same folder. GetFfmpegProfiles loads and caches that XML and
 * lists each profile's description text, which is the value the Profile setting holds. Process
 * calls it before looking up the chosen profile, so the cached document is set before it is
 * queried. The profile supplies the output extension and the video, audio and optional extra
 * switches, which Process joins with the scale and quiet settings into one command line. The
 * renamed output path is written back to Context["OutputFile"] before the run, and Success reports
 * the outcome.
 */
using System;
using System.IO;
using System.Text;
using Wellenor.Common;
using System.Xml;
using System.Collections.Specialized;

namespace Wellenor.Plugins
{
    [Serializable]
    public class ConvertWithFfmpeg : BaseAction
    {
        /// <summary>
        /// Holds the Context key whose value is the input path, not the path itself.
        /// </summary>
        private string _contextFile = "InputFile";
        [PluginConfigure(ConfigType.ContextKey)]
        public string ContextFile
        {
            get { return _contextFile; }
            set { _contextFile = value; }
        }

        private string _Profile = string.Empty;
        [PluginConfigure("Conversion Profile",
            "GetFfmpegProfiles",
            ConfigType.EditableList)]
        public string Profile
        {
            get { return _Profile; }
            set { _Profile = value; }
        }

        private bool _changeScale = false;
        [PluginConfigure("Change Scale")]
        public bool ChangeScale
        {
            get { return _changeScale; }
            set { _changeScale = value; }
        }

        /// <summary>
        /// Kept as text and inserted unchanged into the "-s WxH" switch, which is added only when
        /// ChangeScale is true.
        /// </summary>
        private string _hResolution = "320";
        [PluginConfigure("H-Resolution", ConfigType.Input, "ChangeScale", true)]
        public string HResolution
        {
            get { return _hResolution; }
            set { _hResolution = value; }
        }

        private string _vResolution = "240";
        [PluginConfigure("V-Resolution", ConfigType.Input, "ChangeScale", true)]
        public string VResolution
        {
            get { return _vResolution; }
            set { _vResolution = value; }
        }

        private bool _quiet = true;
        [PluginConfigure("Quiet")]
        public bool Quiet
        {
            get { return _quiet; }
            set { _quiet = value; }
        }
        
        /// <summary>
        /// Rebuilt from a new BaseSettings on each read; both Ffmpeg.exe and Ffmpeg.conf are looked
        /// for in this folder.
        /// </summary>
        protected string FfmpegPath
        {
            get
            {
                BaseSettings settings = new BaseSettings();

                return Path.Combine(settings.InstallDir, "Applications\\ConvertFfmpeg");
            }
        }

        /// <summary>
        /// Cached parse of Ffmpeg.conf, shared by GetFfmpegProfiles and Process; it is excluded
        /// from serialization, so a deserialized instance loads it again on first use.
        /// </summary>
        [NonSerialized]
        private XmlDocument _ffmpegXml;
        /// <summary>
        /// Returns the description of each /ffmpeg/profile node in file order. A missing folder or
        /// file gives an empty list, and a load or query exception is added to the list as its
        /// message text, so it appears among the choices.
        /// </summary>
        public StringCollection GetFfmpegProfiles()
        {
            StringCollection profiles = new StringCollection();

            // Open Ffmpeg.conf
            try
            {
                if (_ffmpegXml == null)
                {
                    // The document is assigned before loading, so this branch runs once per
                    // instance, even when the file was absent or failed to load.
                    _ffmpegXml = new XmlDocument();

                    if (Directory.Exists(FfmpegPath))
                    {
                        string ffmpegXmlFile = Path.Combine(FfmpegPath, "Ffmpeg.conf");
                        if (File.Exists(ffmpegXmlFile))
                            _ffmpegXml.Load(ffmpegXmlFile);
                    }
                }
            }
            catch (Exception ex)
            {
                profiles.Add(ex.Message);
            }

            // read Ffmpeg.conf for all profile descriptions
            try
            {
                if (_ffmpegXml != null && _ffmpegXml.HasChildNodes)
                {
                    XmlNodeList nodeList = _ffmpegXml.SelectNodes(@"/ffmpeg/profile/description");
                    foreach (XmlNode node in nodeList)
                    {
                        profiles.Add(node.InnerText);
                    }
                }
            }
            catch (Exception ex)
            {
                profiles.Add(ex.Message);
            }

            return profiles;
        }

        protected override string GetDescription()
        {
            return ("Convert file with Ffmpeg");
        }

        /// <summary>
        /// Needs a valid output path first; then the executable, the input file and the named
        /// profile must each exist, and each failing check logs why and sets Success to false.
        /// </summary>
        public override void  Process()
        {
            Success = ValidateOutputPath();
            if (Success == false)
                return;

            string appPath = Path.Combine(FfmpegPath, "Ffmpeg.exe");
            StringBuilder cmdLn = new StringBuilder();
  
            if (File.Exists(appPath))
            {
                // file to convert
                string inFile = (string)Context[ContextFile];
                string outFile = (string)Context["OutputFile"];

                if (File.Exists(inFile))
                {
                    // Get our profiles
                    GetFfmpegProfiles();

                    // Get the node assoiated with our profile
                    XmlNode nodeProfile = _ffmpegXml.SelectSingleNode(string.Format(Profile.IndexOf('\'') < 0 ? @"/ffmpeg/profile/description[.='{0}']/.." : @"/ffmpeg/profile/description[.=""{0}""]/..", Profile));

                    // nodeProfile is the profile element whose description equals Profile exactly;
                    // if Profile contains an apostrophe the XPath literal switches to double
                    // quotes, e.g. Kid's gives description[.="Kid's"]. The profile needs
                    // extension, video and audio children, while addswitch is optional.
                    if (nodeProfile != null && nodeProfile.HasChildNodes)
                    {
                        // Get our command line from our profile
                        string extension = nodeProfile.SelectSingleNode(@"extension").InnerText;
                        string video = nodeProfile.SelectSingleNode(@"video").InnerText;
                        string audio = nodeProfile.SelectSingleNode(@"audio").InnerText;

                        string addSwitch = string.Empty;
                        XmlNode addSwitchNode = nodeProfile.SelectSingleNode(@"addswitch");

                        if (addSwitchNode != null)
                            addSwitch = addSwitchNode.InnerText;

                        // create outfile name
                        outFile = BaseAction.ChangeFileExtension(outFile, extension);

                        // Updated before ffmpeg runs, so later steps see the new name even when
                        // the conversion fails.
                        Context["OutputFile"] = outFile;

                        // build the command line
                        cmdLn.AppendFormat(@"-benchmark -y -i ""{0}""", inFile);

                        // Example: input a.ts, scaling to 640 by 480, video "-vcodec x", audio
                        // "-acodec y" and Quiet on give: -benchmark -y -i "a.ts" -s 640x480
                        // -vcodec x -acodec y -v 0 "out", where out is the renamed output path and
                        // -y lets ffmpeg overwrite an existing file.
                        if (ChangeScale)
                            cmdLn.AppendFormat(" -s {0}x{1}", HResolution, VResolution);

                        cmdLn.AppendFormat(" {0} {1}", video, audio);

                        if (addSwitch != string.Empty)
                            cmdLn.AppendFormat(" {0}", addSwitch);

                        if (Quiet == true)
                            cmdLn.Append(" -v 0");

                        cmdLn.AppendFormat(@" ""{0}""", outFile);

                        Wellenor.Common.lows.Info("Calling: {0} {1}", appPath, cmdLn.ToString());

                        // The runner shares this action's Context and is set to read the process's
                        // error output; the result of Run becomes Success.
                        RunExternal runExternal = new RunExternal();
                        runExternal.Context = this.Context;
                        runExternal.ReadError = true;      // readerrors
                        Success = runExternal.Run(appPath, cmdLn.ToString());
                    }
                    else
                    {
                        Wellenor.Common.lows.Info("Could not locate profile: {0}", Profile);
                        Success = false;
                    }
                }
                else
                {
                    Wellenor.Common.lows.Info("Could not locate file: {0}", inFile);
                    Success = false;
                }
            }
            else
            {
                Wellenor.Common.lows.Info("Could not locate Ffmpeg");
                Success = false;
            }
        }
    }
}
