using System;
using System.Collections.Generic;

namespace Wellenor.Common
{
    /// <summary>
    /// The switches of a command line such as /if="C:\tv\show.dvr-ms" /debug. A switch may be
    /// named with or without its "=" ("/wd" and "/wd=" both find /wd=C:\x), in any case.
    /// </summary>
    public class CommandLine
    {
        private Dictionary<string, string> _switches = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private int _length;

        public CommandLine(string[] args)
        {
            _length = args.Length;
            foreach (string arg in args)
            {
                // the name ends at the first "=", so the value may hold "=" itself
                int eq = arg.IndexOf('=');
                string name = eq < 0 ? arg : arg.Substring(0, eq);
                string value = eq < 0 ? string.Empty : arg.Substring(eq + 1).Trim('"');
                _switches[name.Trim()] = value;
            }
        }

        public int Length
        {
            get { return _length; }
        }

        private static string Key(string name)
        {
            return name.TrimEnd('=');
        }

        public bool Exists(string name)
        {
            return _switches.ContainsKey(Key(name));
        }

        /// <summary>
        /// The switch's value, or an empty string when it is absent or has none.
        /// </summary>
        public string Value(string name)
        {
            string value;
            return _switches.TryGetValue(Key(name), out value) ? value : string.Empty;
        }

        /// <summary>
        /// Whether the switch was given; value is its value, or an empty string.
        /// </summary>
        public bool Value(out string value, string name)
        {
            value = Value(name);
            return Exists(name);
        }
    }
}
