/*
 * Holds the user's settings with their defaults and restores saved values from an XML file. Load
 * deserializes the file with a thread-static flag set. When the file exists, the public
 * constructor calls Load and copies every instance field of the result onto itself, so new
 * Settings() and Settings.Load() both yield the saved values. The flag stops constructors that run
 * on the same thread during that deserialization from reading the file again. Static helpers build
 * the profile, application and recorded-TV paths.
 */
using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;

namespace Wellenor.Common
{
    /// <summary>
    /// What Delay Processing waits for when a file has no metadata yet.
    /// </summary>
    public enum ProcessingDelayType
    {
        None = 0,
        Nothing = 1,
        Both = 2
    }

    /// <summary>
    /// Which program finds commercials.
    /// </summary>
    public enum AnalyzerPreference
    {
        BestSA,
        SA,
        SAV1,
        Comskip
    }

    /// <summary>
    /// The user's settings, kept as XML in settings.grd in the install folder. A new instance
    /// holds the saved values when that file exists, and the defaults otherwise.
    /// </summary>
    [Serializable]
    public class Settings : BaseSettings
    {
        /// <summary>
        /// Only Load sets this, and only for the span of DeserializeXml. While it is true, a
        /// constructor on this thread keeps the defaults and does not call Load; if the
        /// deserializer built Settings through that constructor, Load would otherwise call back
        /// into itself without end. ThreadStatic leaves constructions on other threads unaffected.
        /// </summary>
        [ThreadStatic]
        private static bool _loading;

        private string _tempDirectory;
        private string _templatesDirectory;
        /// <summary>
        /// These initializers are the values an instance keeps when settings.grd does not exist or
        /// while _loading is set.
        /// </summary>
        private ProcessPriorityClass _defaultPriority = ProcessPriorityClass.Normal;
        private int _defaultAffinity = 0;
        private bool _addMediaTypeToMetadata = false;
        private ProcessingDelayType _delayProcessing = ProcessingDelayType.None;
        private string _detectionProfile = string.Empty;
        private int _metaDataPollSec = 30;
        private int _maxWait = 0;
        private bool _preventStandby = false;
        private AnalyzerPreference _commercialAnalyzer = AnalyzerPreference.Comskip;
        private int _scanWait = 0;
        private bool _useSage = false;
        private bool _useSageWebserver = false;
        private string _sageRecPath = string.Empty;
        private bool _sageUrlEncodeFilePath = true;
        private string _sageFileQueryUrl = "/sage/MediaFileInfo?xml=yes&FileName={0}";
        private bool _performExtSubForMetaData = false;
        private bool _sageSaveXml = false;
        private string _sageServer = "http://127.0.0.1:8080";
        private string _sageUsername = string.Empty;
        private string _sagePassword = string.Empty;
        private string _wakeOnLanAddress = "255.255.255.255";
        private int _wakeOnLanPort = 9;

        public Settings()
        {
            // The folders are computed before the file check, so instances built during Load, and
            // users without settings.grd, start with folders under InstallDir.
            _tempDirectory = Path.Combine(InstallDir, "Temp");
            _templatesDirectory = Path.Combine(InstallDir, "Templates");
            // Both conditions keep the defaults: _loading covers instances built inside Load, and
            // a missing file leaves nothing to copy.
            if (_loading || !File.Exists(SettingsFile))
                return;
            // the saved values replace the defaults, field by field
            Settings saved = Load();
            // Walks from Settings up through each base class until object, asking each level for
            // its own (DeclaredOnly) public and private instance fields, because GetFields on
            // Settings alone does not return private fields declared in BaseSettings. Every field,
            // including the two folders just set, takes the saved instance's value.
            for (Type t = typeof(Settings); t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(this, f.GetValue(saved));
        }

        private static string SettingsFile
        {
            get { return Path.Combine(lows.AppPath, "settings.grd"); }
        }

        /// <summary>
        /// Reads settings.grd, or gives the defaults when there is none.
        /// </summary>
        public static Settings Load()
        {
            // With no file, the new instance's constructor also finds none and returns the
            // defaults without reentering Load.
            if (!File.Exists(SettingsFile))
                return new Settings();
            // The flag is cleared in finally, so an exception from DeserializeXml still leaves
            // later constructors on this thread free to load.
            _loading = true;
            try
            {
                return (Settings)DeserializeXml(SettingsFile, typeof(Settings));
            }
            finally
            {
                _loading = false;
            }
        }

        /// <summary>
        /// The folder of the processing (.dpc) and condition (.dcc) profiles.
        /// </summary>
        public static string ProfilePath
        {
            get
            {
                string path = Path.Combine(lows.AppPath, "Profiles");
                // Every read passes the folder to CreateDirectory before returning it.
                CreateDirectory(path);
                return path;
            }
        }

        public static string AppPath
        {
            get { return lows.AppPath; }
        }

        /// <summary>
        /// The folder where Windows keeps recorded TV.
        /// </summary>
        public static string RecordedTvPath
        {
            get
            {
                // When PUBLIC is unset or empty, the base falls back to the user's documents
                // folder (SpecialFolder.Personal). Either way Recorded TV is appended, so with
                // PUBLIC set the result is the Recorded TV folder directly under it.
                string pub = Environment.GetEnvironmentVariable("PUBLIC");
                return Path.Combine(string.IsNullOrEmpty(pub) ? Environment.GetFolderPath(Environment.SpecialFolder.Personal) : pub, "Recorded TV");
            }
        }

        public string TempDirectory
        {
            get { return _tempDirectory; }
            set { _tempDirectory = value; }
        }

        public string TemplatesDirectory
        {
            get { return _templatesDirectory; }
            set { _templatesDirectory = value; }
        }

        public ProcessPriorityClass DefaultPriority
        {
            get { return _defaultPriority; }
            set { _defaultPriority = value; }
        }

        /// <summary>
        /// Processor mask, 0 for all processors.
        /// </summary>
        public int DefaultAffinity
        {
            get { return _defaultAffinity; }
            set { _defaultAffinity = value; }
        }

        public bool AddMediaTypeToMetadata
        {
            get { return _addMediaTypeToMetadata; }
            set { _addMediaTypeToMetadata = value; }
        }

        public ProcessingDelayType DelayProcessing
        {
            get { return _delayProcessing; }
            set { _delayProcessing = value; }
        }

        public string DetectionProfile
        {
            get { return _detectionProfile; }
            set { _detectionProfile = value; }
        }

        public int MetaDataPollSec
        {
            get { return _metaDataPollSec; }
            set { _metaDataPollSec = value; }
        }

        /// <summary>
        /// Minutes to wait for metadata.
        /// </summary>
        public int MaxWait
        {
            get { return _maxWait; }
            set { _maxWait = value; }
        }

        public bool PreventStandby
        {
            get { return _preventStandby; }
            set { _preventStandby = value; }
        }

        public AnalyzerPreference CommercialAnalyzer
        {
            get { return _commercialAnalyzer; }
            set { _commercialAnalyzer = value; }
        }

        /// <summary>
        /// Minutes a recording must exist before it is scanned for commercials.
        /// </summary>
        public int ScanWait
        {
            get { return _scanWait; }
            set { _scanWait = value; }
        }

        public bool UseSage
        {
            get { return _useSage; }
            set { _useSage = value; }
        }

        public bool UseSageWebserver
        {
            get { return _useSageWebserver; }
            set { _useSageWebserver = value; }
        }

        public string SageRecPath
        {
            get { return _sageRecPath; }
            set { _sageRecPath = value; }
        }

        public bool SageUrlEncodeFilePath
        {
            get { return _sageUrlEncodeFilePath; }
            set { _sageUrlEncodeFilePath = value; }
        }

        /// <summary>
        /// Request for a file's metadata; {0} is the file's path.
        /// </summary>
        public string SageFileQueryUrl
        {
            get { return _sageFileQueryUrl; }
            set { _sageFileQueryUrl = value; }
        }

        public bool PerformExtSubForMetaData
        {
            get { return _performExtSubForMetaData; }
            set { _performExtSubForMetaData = value; }
        }

        public bool SageSaveXml
        {
            get { return _sageSaveXml; }
            set { _sageSaveXml = value; }
        }

        public string SageServer
        {
            get { return _sageServer; }
            set { _sageServer = value; }
        }

        public string SageUsername
        {
            get { return _sageUsername; }
            set { _sageUsername = value; }
        }

        public string SagePassword
        {
            get { return _sagePassword; }
            set { _sagePassword = value; }
        }

        /// <summary>
        /// Where wake-on-LAN packets go.
        /// </summary>
        public string WakeOnLanAddress
        {
            get { return _wakeOnLanAddress; }
            set { _wakeOnLanAddress = value; }
        }

        public int WakeOnLanPort
        {
            get { return _wakeOnLanPort; }
            set { _wakeOnLanPort = value; }
        }
    }
}
