using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TagLib;
using TagLib.Asf;

namespace babgVant.DvrmsToolbox.Shared
{
    /// <summary>
    /// Data type of an ASF attribute, numbered as Windows Media's WMT_ATTR_DATATYPE. The names are
    /// those of DirectShowLib.SBE.MetadataItemType, which callers convert to by name.
    /// </summary>
    public enum AsfMetadataItemType
    {
        DWord = 0,
        String = 1,
        Binary = 2,
        Bool = 3,
        QWord = 4,
        Word = 5,
        Guid = 6
    }

    /// <summary>
    /// One attribute of an ASF header. Value is a string, uint (DWord), long (QWord), ushort (Word),
    /// bool, byte[] or Guid; only "Duration" holds its QWord as a ulong.
    /// </summary>
    public class AsfMetadataItem
    {
        private string _name;
        private object _value;
        private AsfMetadataItemType _type;

        public AsfMetadataItem(string name, object value, AsfMetadataItemType type)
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
        }

        public AsfMetadataItemType Type
        {
            get { return _type; }
        }

        public override string ToString()
        {
            return _value == null ? string.Empty : _value.ToString();
        }
    }

    /// <summary>
    /// Reads the attributes of an ASF file (.dvr-ms, .wmv, .wma) from its header without DirectShow:
    /// the Content Description, the Extended Content Description, the Metadata and Metadata Library
    /// objects of the Header Extension, and "Duration" from the File Properties.
    /// </summary>
    public class AsfParse
    {
        private static readonly System.Guid MetadataObjectGuid = new System.Guid("C5F8CBEA-5BAF-4877-8467-AA8C44FA4CCA");

        private string _filePath;
        private Dictionary<string, AsfMetadataItem> _attributes;

        public AsfParse(string filePath)
            : this(filePath, false)
        {
        }

        // readNow: true reads the header in the constructor, so a missing or non-ASF file fails
        // there; false reads it at the first GetAttributes call.
        public AsfParse(string filePath, bool readNow)
        {
            if (filePath == null)
                throw new ArgumentNullException("filePath");
            _filePath = filePath;
            if (readNow)
                _attributes = ReadAttributes();
        }

        /// <summary>
        /// Every attribute by name. When a name occurs more than once the first one read wins, in
        /// the order Content Description, Extended Content Description, Metadata Library, Metadata.
        /// "Duration" is the play duration minus the preroll in 100 ns units, as a ulong.
        /// </summary>
        public Dictionary<string, AsfMetadataItem> GetAttributes()
        {
            if (_attributes == null)
                _attributes = ReadAttributes();
            return new Dictionary<string, AsfMetadataItem>(_attributes);
        }

        private Dictionary<string, AsfMetadataItem> ReadAttributes()
        {
            Dictionary<string, AsfMetadataItem> attributes = new Dictionary<string, AsfMetadataItem>();
            using (TagLib.Asf.File file = new TagLib.Asf.File(_filePath, ReadStyle.None))
            {
                HeaderObject header;
                file.Mode = TagLib.File.AccessMode.Read;
                try
                {
                    header = new HeaderObject(file, 0);
                }
                finally
                {
                    file.Mode = TagLib.File.AccessMode.Closed;
                }

                foreach (ContentDescriptionObject cd in header.Children.OfType<ContentDescriptionObject>())
                {
                    AddString(attributes, "Title", cd.Title);
                    AddString(attributes, "Author", cd.Author);
                    AddString(attributes, "Copyright", cd.Copyright);
                    AddString(attributes, "Description", cd.Description);
                    AddString(attributes, "Rating", cd.Rating);
                }

                // TagLib renders each descriptor and record in its ASF layout; the value is read
                // from there, so every data type is decoded in one place.
                foreach (ExtendedContentDescriptionObject ecd in header.Children.OfType<ExtendedContentDescriptionObject>())
                {
                    foreach (ContentDescriptor d in ecd)
                    {
                        // name length (WORD), name, data type (WORD), value length (WORD), value
                        byte[] r = d.Render().Data;
                        int valueStart = 2 + BitConverter.ToUInt16(r, 0) + 4;
                        Add(attributes, d.Name, d.Type, Slice(r, valueStart, BitConverter.ToUInt16(r, valueStart - 2)));
                    }
                }

                foreach (HeaderExtensionObject extension in header.Children.OfType<HeaderExtensionObject>())
                {
                    foreach (MetadataLibraryObject library in extension.Children.OfType<MetadataLibraryObject>())
                    {
                        foreach (DescriptionRecord r in library)
                            AddRecords(attributes, r.Render().Data, 0, 1);
                    }
                    foreach (UnknownObject metadata in extension.Children.OfType<UnknownObject>().Where(o => o.Guid == MetadataObjectGuid))
                    {
                        byte[] data = metadata.Data.Data;
                        AddRecords(attributes, data, 2, BitConverter.ToUInt16(data, 0));
                    }
                }

                FilePropertiesObject properties = header.Children.OfType<FilePropertiesObject>().FirstOrDefault();
                if (properties != null)
                {
                    // PlayDuration is in 100 ns units, Preroll in milliseconds.
                    long duration = properties.PlayDuration.Ticks - (long)properties.Preroll * 10000;
                    attributes["Duration"] = new AsfMetadataItem("Duration", (ulong)Math.Max(duration, 0), AsfMetadataItemType.QWord);
                }
            }
            return attributes;
        }

        // Description records of the Metadata and Metadata Library objects: language list index
        // (reserved in the Metadata Object), stream number, name length, data type (all WORDs),
        // data length (DWORD), UTF-16 name, data.
        private static void AddRecords(Dictionary<string, AsfMetadataItem> attributes, byte[] data, int pos, int count)
        {
            for (int i = 0; i < count && pos + 12 <= data.Length; i++)
            {
                int nameLength = BitConverter.ToUInt16(data, pos + 4);
                int type = BitConverter.ToUInt16(data, pos + 6);
                int dataLength = BitConverter.ToInt32(data, pos + 8);
                pos += 12;
                string name = Encoding.Unicode.GetString(data, pos, nameLength).TrimEnd('\0');
                pos += nameLength;
                Add(attributes, name, (DataType)type, Slice(data, pos, dataLength));
                pos += dataLength;
            }
        }

        private static byte[] Slice(byte[] data, int start, int length)
        {
            byte[] part = new byte[length];
            Array.Copy(data, start, part, 0, length);
            return part;
        }

        private static void AddString(Dictionary<string, AsfMetadataItem> attributes, string name, string value)
        {
            if (!string.IsNullOrEmpty(value) && !attributes.ContainsKey(name))
                attributes.Add(name, new AsfMetadataItem(name, value, AsfMetadataItemType.String));
        }

        // The raw value is decoded by its ASF data type; a BOOL is a DWORD in the Extended Content
        // Description and a WORD in the metadata objects, so any non-zero byte means true.
        private static void Add(Dictionary<string, AsfMetadataItem> attributes, string name, DataType type, byte[] data)
        {
            if (string.IsNullOrEmpty(name) || attributes.ContainsKey(name))
                return;
            AsfMetadataItem item;
            switch (type)
            {
                case DataType.Unicode:
                    item = new AsfMetadataItem(name, Encoding.Unicode.GetString(data).TrimEnd('\0'), AsfMetadataItemType.String);
                    break;
                case DataType.Bool:
                    item = new AsfMetadataItem(name, data.Any(b => b != 0), AsfMetadataItemType.Bool);
                    break;
                case DataType.DWord:
                    item = new AsfMetadataItem(name, BitConverter.ToUInt32(data, 0), AsfMetadataItemType.DWord);
                    break;
                case DataType.QWord:
                    item = new AsfMetadataItem(name, BitConverter.ToInt64(data, 0), AsfMetadataItemType.QWord);
                    break;
                case DataType.Word:
                    item = new AsfMetadataItem(name, BitConverter.ToUInt16(data, 0), AsfMetadataItemType.Word);
                    break;
                case DataType.Guid:
                    item = new AsfMetadataItem(name, new System.Guid(data), AsfMetadataItemType.Guid);
                    break;
                default:
                    item = new AsfMetadataItem(name, data, AsfMetadataItemType.Binary);
                    break;
            }
            attributes.Add(name, item);
        }
    }
}
