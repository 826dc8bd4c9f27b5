using System;
using System.IO;
using System.Xml;
using System.Diagnostics;
using System.Reflection;
using System.Xml.Serialization;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Soap;
using Microsoft.Win32;

namespace Wellenor.Common
{
    /// <summary>
    /// Values and helpers shared by every part: where the program is installed, where
    /// commercial lists are kept, file checks and (de)serialization of profiles and settings.
    /// </summary>
    [Serializable]
    public class BaseSettings
    {
        private string _comXmlPath;
        private bool _storeXmlWithFiles = false;

        public BaseSettings()
        {
            _comXmlPath = Path.Combine(InstallDir, "ComXml");
        }

        /// <summary>
        /// The folder of the installed assemblies.
        /// </summary>
        public string InstallDir
        {
            get { return Path.GetDirectoryName(typeof(BaseSettings).Assembly.Location); }
        }

        /// <summary>
        /// Where commercial lists (.xml/.edl) are kept unless StoreXmlWithFiles.
        /// </summary>
        public string ComXmlPath
        {
            get { return _comXmlPath; }
            set { _comXmlPath = value; }
        }

        /// <summary>
        /// Keeps commercial lists beside the recordings instead of under ComXmlPath.
        /// </summary>
        public bool StoreXmlWithFiles
        {
            get { return _storeXmlWithFiles; }
            set { _storeXmlWithFiles = value; }
        }

        #region File checks

        public static bool ValidateDvrmsFile(string filePath)
        {
            return ValidateDvrmsFile(filePath, true);
        }

        /// <summary>
        /// True when the file exists and is a .dvr-ms file; showError logs why it is not.
        /// </summary>
        public static bool ValidateDvrmsFile(string filePath, bool showError)
        {
            return ValidateFile(filePath, showError, ".dvr-ms");
        }

        public static bool ValidateSbeFile(string filePath)
        {
            return ValidateSbeFile(filePath, true);
        }

        /// <summary>
        /// True when the file exists and is a Stream Buffer Engine recording (.dvr-ms or .wtv).
        /// </summary>
        public static bool ValidateSbeFile(string filePath, bool showError)
        {
            return ValidateFile(filePath, showError, ".dvr-ms", ".wtv");
        }

        public static bool ValidateWtvFile(string filePath, bool showError)
        {
            return ValidateFile(filePath, showError, ".wtv");
        }

        private static bool ValidateFile(string filePath, bool showError, params string[] extensions)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                if (showError)
                    lows.Info("File {0} does not exist", filePath);
                return false;
            }
            string ext = Path.GetExtension(filePath).ToLower();
            if (Array.IndexOf(extensions, ext) < 0)
            {
                if (showError)
                    lows.Info("File {0} is not a {1} file", filePath, string.Join(" or ", extensions));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Throws when no file can be written in the folder of filePath.
        /// </summary>
        public static void CheckWriteAccess(string filePath)
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(filePath));
            using (File.Create(Path.Combine(dir, Guid.NewGuid().ToString("N") + ".tmp"), 1, FileOptions.DeleteOnClose))
            {
            }
        }

        public static void CreateDirectory(string path)
        {
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
        }

        #endregion

        #region File names

        public static string ChangeFileExtension(string inFileName, string newExtension)
        {
            return ChangeFileExtension(inFileName, newExtension, true);
        }

        /// <summary>
        /// The extension may be given with or without its period; retPath false returns the
        /// file name alone.
        /// </summary>
        public static string ChangeFileExtension(string inFileName, string newExtension, bool retPath)
        {
            string name = Path.ChangeExtension(inFileName, newExtension.TrimStart('.'));
            return retPath ? name : Path.GetFileName(name);
        }

        public static string AppendToFileName(string inFileName, string textToAppend)
        {
            return AppendToFileName(inFileName, textToAppend, true);
        }

        /// <summary>
        /// "C:\tv\show.dvr-ms" with "_cut" gives "C:\tv\show_cut.dvr-ms"; retPath false gives
        /// "show_cut.dvr-ms".
        /// </summary>
        public static string AppendToFileName(string inFileName, string textToAppend, bool retPath)
        {
            string name = Path.GetFileNameWithoutExtension(inFileName) + textToAppend + Path.GetExtension(inFileName);
            string dir = Path.GetDirectoryName(inFileName);
            return retPath && !string.IsNullOrEmpty(dir) ? Path.Combine(dir, name) : name;
        }

        #endregion

        #region Serialization

        /// <summary>
        /// Writes a profile or project in SOAP XML.
        /// </summary>
        public static void Serialize(string path, object obj)
        {
            using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                new SoapFormatter().Serialize(fs, obj);
            }
        }

        public static object Deserialize(string path)
        {
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return new SoapFormatter().Deserialize(fs);
            }
        }

        public static void SerializeXml(string path, object obj)
        {
            SerializeXml(path, obj, true);
        }

        /// <summary>
        /// Writes obj with the XmlSerializer; indent lays it out one element a line.
        /// </summary>
        public static void SerializeXml(string path, object obj, bool indent)
        {
            XmlWriterSettings xws = new XmlWriterSettings();
            xws.Indent = indent;
            using (XmlWriter writer = XmlWriter.Create(path, xws))
            {
                new XmlSerializer(obj.GetType()).Serialize(writer, obj);
            }
        }

        public static object DeserializeXml(string path, Type type)
        {
            XmlReaderSettings xrs = new XmlReaderSettings();
            xrs.XmlResolver = null;
            using (XmlReader reader = XmlReader.Create(path, xrs))
            {
                return new XmlSerializer(type).Deserialize(reader);
            }
        }

        #endregion

        #region Process and power

        /// <summary>
        /// Sets the processor mask of this process; 0 leaves it alone.
        /// </summary>
        public static void ChangeAffinity(int affinity)
        {
            if (affinity == 0)
                return;
            using (Process proc = Process.GetCurrentProcess())
            {
                proc.ProcessorAffinity = (IntPtr)affinity;
            }
        }

        private static ProcessPriorityClass _savedPriority = ProcessPriorityClass.Normal;

        /// <summary>
        /// Lowers this process to Idle for background work; false when it could not.
        /// </summary>
        public static bool SetBackgroundPriority()
        {
            try
            {
                using (Process proc = Process.GetCurrentProcess())
                {
                    _savedPriority = proc.PriorityClass;
                    proc.PriorityClass = ProcessPriorityClass.Idle;
                }
                return true;
            }
            catch (Exception e)
            {
                lows.Info("Could not set background priority: {0}", e.Message);
                return false;
            }
        }

        public static void ResetBackgroundPriority()
        {
            using (Process proc = Process.GetCurrentProcess())
            {
                proc.PriorityClass = _savedPriority;
            }
        }

        /// <summary>
        /// Stops Windows Error Reporting from showing its dialog when a program crashes.
        /// </summary>
        public static void DisableWer()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\Windows Error Reporting"))
            {
                key.SetValue("DontShowUI", 1, RegistryValueKind.DWord);
            }
        }

        private const uint ES_SYSTEM_REQUIRED = 0x00000001;

        [DllImport("kernel32.dll")]
        private static extern uint SetThreadExecutionState(uint esFlags);

        [DllImport("kernel32.dll")]
        private static extern IntPtr CreateWaitableTimer(IntPtr lpTimerAttributes, bool bManualReset, string lpTimerName);

        [DllImport("kernel32.dll")]
        private static extern bool SetWaitableTimer(IntPtr hTimer, [In] ref long pDueTime, int lPeriod, IntPtr pfnCompletionRoutine, IntPtr lpArgToCompletionRoutine, bool fResume);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr hObject);

        private static IntPtr _wakeTimer = IntPtr.Zero;

        /// <summary>
        /// Tells the system that it is in use, which restarts its idle (standby) timer.
        /// </summary>
        public static void ResetStandbyTimer()
        {
            SetThreadExecutionState(ES_SYSTEM_REQUIRED);
        }

        /// <summary>
        /// Sets a timer that wakes the computer in the given number of seconds; it replaces the
        /// timer set before.
        /// </summary>
        public static void CreateWakeUpEvent(int seconds)
        {
            if (_wakeTimer != IntPtr.Zero)
                CloseHandle(_wakeTimer);
            _wakeTimer = CreateWaitableTimer(IntPtr.Zero, true, null);
            // negative: relative time in 100 ns units
            long dueTime = -(long)seconds * 10000000L;
            if (!SetWaitableTimer(_wakeTimer, ref dueTime, 0, IntPtr.Zero, IntPtr.Zero, true))
                lows.Info("Could not set the wake up timer");
        }

        /// <summary>
        /// Wakes a computer on the network: sends the magic packet (6 bytes 0xFF, then the MAC
        /// 16 times) by UDP to the wake-on-LAN address and port of the settings. The MAC is 12 hex
        /// digits, separated or not by ':' or '-'.
        /// </summary>
        public static void WakeUp(string macAddress)
        {
            string hex = macAddress.Replace(":", "").Replace("-", "").Trim();
            if (!System.Text.RegularExpressions.Regex.IsMatch(hex, "^[0-9A-Fa-f]{12}$"))
                throw new FormatException(string.Format("{0} is not a MAC address", macAddress));
            byte[] packet = new byte[6 + 16 * 6];
            for (int i = 0; i < 6; i++)
                packet[i] = 0xFF;
            for (int i = 6; i < packet.Length; i++)
                packet[i] = Convert.ToByte(hex.Substring((i % 6) * 2, 2), 16);
            Settings settings = new Settings();
            using (System.Net.Sockets.UdpClient client = new System.Net.Sockets.UdpClient())
            {
                client.EnableBroadcast = true;
                client.Send(packet, packet.Length, settings.WakeOnLanAddress, settings.WakeOnLanPort);
            }
        }

        #endregion
    }
}
