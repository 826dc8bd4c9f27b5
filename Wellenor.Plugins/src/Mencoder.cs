/*
 * Runs the bundled Mencoder on the file in Context[ContextFile], using profiles read from the
 * Mencoder.conf installed beside it. GetMencoderProfiles parses that file into _mProfiles, keyed
 * by description, and also supplies the choice list for FirstProfile and SecondProfile. Process
 * points Context["OutputFile"] at the chosen profile's extension and builds a command line with
 * optional EDL and subtitle arguments. It runs that command through RunExternal. A second pass
 * with SecondProfile follows only when the first pass succeeded and that profile exists.
 * DtbMencoderProfile holds the four values parsed for one profile.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;

using Wellenor.Common;

namespace Wellenor.Plugins {
	[Serializable]
	public class Mencoder: BaseAction {
		/// <summary>
		/// Profile cache keyed by description; it is not serialized, so it is rebuilt after
		/// deserialization.
		/// </summary>
		[NonSerialized]
		private HybridDictionary _mProfiles = null;
		private string _contextFile = "InputFile";
		private string _firstProfile = string.Empty;
		private string _secondProfile = string.Empty;
		private bool _skipCommercials = true;
		private string _edlLocation = string.Empty;
		private string _resolution = "320";
		private bool _quiet = true;

		[PluginConfigure(ConfigType.File)]
		public string ContextFile {
			get { return _contextFile; }
			set { _contextFile = value; }
		}

		[PluginConfigure("1st Pass Profile", "GetMencoderProfiles", ConfigType.List)]
		public string FirstProfile {
			get { return _firstProfile; }
			set { _firstProfile = value; }
		}
		[PluginConfigure("2nd Pass Profile", "GetMencoderProfiles", ConfigType.List)]
		public string SecondProfile {
			get { return _secondProfile; }
			set { _secondProfile = value; }
		}
		[PluginConfigure("Edl Location", ConfigType.Directory)]
		public string EdlLocation {
			get { return _edlLocation; }
			set { _edlLocation = value; }
		}
		[PluginConfigure("H-Resolution", ConfigType.String)]
		public string Resolution {
			get { return _resolution; }
			set { _resolution = value; }
		}
		[PluginConfigure("Skip Commercials")]
		public bool SkipCommercials {
			get { return _skipCommercials; }
			set { _skipCommercials = value; }
		}
		[PluginConfigure("Quiet")]
		public bool Quiet {
			get { return _quiet; }
			set { _quiet = value; }
		}

		public StringCollection GetMencoderProfiles() {
			StringCollection sc = new StringCollection();
			
			try {
				// The file is parsed only on the first call; later calls reuse _mProfiles even if
				// it came out empty.
				if (_mProfiles == null) {
					_mProfiles = new HybridDictionary();
					BaseSettings bs = new BaseSettings();
					string profileDir = Path.Combine(bs.InstallDir, "Applications\\Mencoder\\Mplayer");

					if (Directory.Exists(profileDir)) {
						string mConfFile = Path.Combine(profileDir, "Mencoder.conf");
						if (File.Exists(mConfFile)) {
							using (StreamReader sr = File.OpenText(mConfFile)) {
								string line = sr.ReadLine();
								string name = string.Empty;
								string desc = string.Empty;
								string ext = string.Empty;
								string hres = string.Empty;
								while (line != null) {
									// Only the first pattern that matches a line is used, in the
									// order name, description, extension, resolution.
									Match m_name = Regex.Match(line, @"\[(.*)\]");
									Match m_desc = Regex.Match(line, @"profile-desc=""(.*)""");
									Match m_ext = Regex.Match(line, @"#dtbextension=(.+)", RegexOptions.IgnoreCase);
									Match m_hres = Regex.Match(line, "#dtbhres=\"(.+)\"", RegexOptions.IgnoreCase);

									if (m_name.Success) 
										name = m_name.Groups[1].Value;
									else if (m_desc.Success) 
										desc = m_desc.Groups[1].Value;
									else if (m_ext.Success) 
										ext = m_ext.Groups[1].Value;
									else if (m_hres.Success)
										hres = m_hres.Groups[1].Value;

									// A profile is stored once all four values have been
									// collected, and then the collectors reset; a later profile
									// with a description already seen is dropped.
									if (name != string.Empty && desc != string.Empty && ext != string.Empty && hres != string.Empty) {
										if (!_mProfiles.Contains(desc)) {
											_mProfiles.Add(desc, new DtbMencoderProfile(name, desc, ext, hres));
										}

										name = string.Empty;
										desc = string.Empty;
										ext = string.Empty;
										hres = string.Empty;
									}
									line = sr.ReadLine();
								}
							}
						}
					}
				}
			}
			catch (Exception e) {
				lows.Info(e.ToString());
			}

			// None leads the list; unless a profile is described as None, choosing it fails the
			// first-pass lookup or skips the second pass.
			sc.Add("None");
			foreach (string s in _mProfiles.Keys)
				sc.Add(s);

			return sc;
		}
		protected override string GetDescription() {
			return "Run Mencoder";
		}

		public override void Process() {
			BaseSettings bs = new BaseSettings();
			string mEncoder = Path.Combine(bs.InstallDir, "Applications\\Mencoder\\Mencoder.exe");
			StringBuilder sb = new StringBuilder();
			if (File.Exists(mEncoder)) {
				string inputFile = (string)Context[ContextFile];
				string outputFile = (string)Context["OutputFile"];
				string edlFile = String.Empty;
				if (File.Exists(inputFile)) {
					// Called to make sure _mProfiles is filled before the lookup below.
					GetMencoderProfiles();
					if (_mProfiles.Contains(FirstProfile))
					{
						DtbMencoderProfile profile = (DtbMencoderProfile)_mProfiles[FirstProfile];
						outputFile = ChangeFileExtension(outputFile, profile.FileExt);
						// The EDL path is built from EdlLocation and the input name with an .edl
						// extension.
						edlFile = Path.Combine(EdlLocation, ChangeFileExtension(inputFile, ".edl", false));
						// DtbHres is a format string whose {0} receives Resolution, which is 320
						// by default.
						string hres = String.Format(profile.DtbHres, Resolution);
						string showLevel = "-msglevel mencoder=6";
						
						// Written before Mencoder runs, so later actions see the new extension
						// even if the run fails.
						Context["OutputFile"] = outputFile;

						if (Quiet)
							showLevel = "-quiet";

						// Argument order: message level, quoted input, -profile name, -o output,
						// then the filled resolution text.
						sb.AppendFormat(@"{4} ""{0}"" -profile ""{2}"" -o ""{1}"" {3}", inputFile, outputFile, profile.Name, hres, showLevel);
						
						if ((SkipCommercials) && (File.Exists(edlFile)))
							sb.AppendFormat(" -edl \"{0}\"", edlFile);
												
						if ((Context.ContainsKey("SRTPath") == true) && File.Exists((string)Context["SRTPath"]))
							sb.AppendFormat(" -sub \"{0}\"", Context["SRTPath"]);
												
						RunExternal ext = new RunExternal();
						ext.Context = Context;
						Success = ext.Run(mEncoder, sb.ToString());

						// Second mencoder pass
						if (Success && (SecondProfile != null) && (_mProfiles.Contains(SecondProfile)))
						{
							DtbMencoderProfile profile2 = (DtbMencoderProfile)_mProfiles[SecondProfile];
							hres = String.Format(profile2.DtbHres, Resolution);
							sb = new StringBuilder();

							sb.AppendFormat(@"{4} ""{0}"" -profile ""{2}"" -o ""{1}"" {3}", inputFile, outputFile, profile2.Name, hres, showLevel);

							if ((SkipCommercials) && (File.Exists(edlFile)))
								sb.AppendFormat(" -edl \"{0}\"", edlFile);

							if ((Context.ContainsKey("SRTPath") == true) && File.Exists((string)Context["SRTPath"]))
								sb.AppendFormat(" -sub \"{0}\"", Context["SRTPath"]);

							ext = new RunExternal();
							ext.Context = Context;
							Success = ext.Run(mEncoder, sb.ToString());
						}

					}
					else 
					{
						lows.Info("Could not locate profile: {0}", FirstProfile);
						Success = false;
					}
				}
				else 
				{
					lows.Info("Could not locate file: {0}", inputFile);
					Success = false;
				}
			}
			else {
				lows.Info("Could not locate Mencoder");
				Success = false;
			}
		}
	}

	/// <summary>
	/// Holds one parsed profile: the Mencoder section name, the description used as its key, the
	/// output extension and the resolution format string.
	/// </summary>
	public class DtbMencoderProfile {
		private string _fileExt = string.Empty;
		private string _dtbHres = string.Empty;
		private string _pName = string.Empty;
		private string _pDesc = string.Empty;

		public DtbMencoderProfile(string Name, string Description, string fileExt, string dtbHres) {
			_fileExt = fileExt;
			_dtbHres = dtbHres;
			_pName = Name;
			_pDesc = Description;
		}

		public string Name {
			get { return _pName; }
		}
		public string Description {
			get { return _pDesc; }
		}
		public string FileExt {
			get { return _fileExt; }
		}
		public string DtbHres {
			get { return _dtbHres; }
		}
	}
}
