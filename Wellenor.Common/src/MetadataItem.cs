using System;
using DirectShowLib.SBE;

namespace Wellenor.Common
{
    /// <summary>
    /// One metadata attribute of a recording: its name, its value (string, bool, int, long,
    /// ulong, Guid, byte[] or DateTime) and its attribute type.
    /// </summary>
    [Serializable]
    public class MetadataItem
    {
        private string _name;
        private object _value;
        private MetadataItemType _type;

        public MetadataItem(string name, object value, MetadataItemType type)
        {
            _name = name;
            _value = value;
            _type = type;
        }

        public string Name
        {
            get { return _name; }
        }

        public object Value
        {
            get { return _value; }
            set { _value = value; }
        }

        public MetadataItemType Type
        {
            get { return _type; }
        }

        public override string ToString()
        {
            return _value == null ? string.Empty : _value.ToString();
        }
    }
}
