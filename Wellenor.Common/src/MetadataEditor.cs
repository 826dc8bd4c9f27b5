using System;
using System.Collections;
using System.Globalization;
using System.IO;
using babgVant.DvrmsToolbox.Shared;
using DirectShowLib.SBE;

namespace Wellenor.Common
{
    /// <summary>
    /// Reads and writes the metadata attributes of a recording as a dictionary of attribute name to
    /// MetadataItem.
    /// </summary>
    public abstract class MetadataEditor : IDisposable
    {
        // Attributes that the file computes itself: they are read, but never written or copied.
        private static readonly string[] ReadOnlyNames =
        {
            "Duration", "Bitrate", "FileSize", "Seekable", "Stridable", "Broadcast",
            "Is_Protected", "Is_Trusted", "HasAudio", "HasVideo", "HasImage", "HasScript"
        };

        /// <summary>Every attribute of the file, name to MetadataItem.</summary>
        public abstract IDictionary GetAttributes();

        /// <summary>Writes the attributes (name to MetadataItem); any failure throws.</summary>
        public void SetAttributes(IDictionary attributes)
        {
            SetAttributes(attributes, true);
        }

        // throwOnError: true throws at the first attribute that cannot be written, and nothing is
        // saved; false skips (and logs) such an attribute and writes the others.
        public abstract void SetAttributes(IDictionary attributes, bool throwOnError);

        // overwriteExisting: false keeps this file's own value of an attribute that both files have;
        // skipUnsupported: true skips an attribute this file cannot take instead of throwing.
        // Attributes that a file computes itself (Duration, Bitrate, ...) are never copied.
        public void CopyMetadataFromSource(MetadataEditor source, bool overwriteExisting, bool skipUnsupported)
        {
            if (source == null)
                throw new ArgumentNullException("source");

            IDictionary existing = overwriteExisting ? null : GetAttributes();
            Hashtable copy = new Hashtable();
            foreach (DictionaryEntry entry in source.GetAttributes())
            {
                string name = entry.Key.ToString();
                if (IsReadOnly(name) || (existing != null && existing.Contains(name)))
                    continue;
                copy[name] = entry.Value;
            }
            SetAttributes(copy, !skipUnsupported);
        }

        protected static bool IsReadOnly(string name)
        {
            return Array.IndexOf(ReadOnlyNames, name) >= 0;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    /// <summary>
    /// Metadata of a recording of Windows' Stream Buffer Engine. A .dvr-ms file is an ASF file and
    /// is edited like one; .wtv files and live recorder objects need the Stream Buffer Engine.
    /// </summary>
    public class DvrmsMetadataEditor : MetadataEditor
    {
        private AsfMetadataEditor _asf;

        public DvrmsMetadataEditor(string filepath)
        {
            if (filepath == null)
                throw new ArgumentNullException("filepath");
            if (string.Equals(Path.GetExtension(filepath), ".wtv", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("The metadata of a .wtv file is reached through Windows' Stream Buffer Engine, which is not on this machine: " + filepath);
            _asf = new AsfMetadataEditor(filepath, false);
        }

        // editorObject: the recorder from IStreamBufferSink3.CreateRecorder, whose attributes are
        // reached only through Windows' IStreamBufferRecordingAttribute.
        public DvrmsMetadataEditor(object editorObject)
        {
            if (editorObject == null)
                throw new ArgumentNullException("editorObject");
            throw new NotSupportedException("The attributes of a Stream Buffer recorder are reached through Windows' IStreamBufferRecordingAttribute, which is not on this machine.");
        }

        public override IDictionary GetAttributes()
        {
            return _asf.GetAttributes();
        }

        public override void SetAttributes(IDictionary attributes, bool throwOnError)
        {
            _asf.SetAttributes(attributes, throwOnError);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _asf != null)
                _asf.Dispose();
        }
    }

    /// <summary>
    /// Metadata of an ASF file (.wmv, .wma, .dvr-ms), read with AsfParse and written with
    /// TagLibSharp; every SetAttributes call saves the file.
    /// </summary>
    public class AsfMetadataEditor : MetadataEditor
    {
        private string _filePath;
        private bool _readOnly;

        // readOnly: true only reads the file; SetAttributes then throws.
        public AsfMetadataEditor(string filepath, bool readOnly)
        {
            if (filepath == null)
                throw new ArgumentNullException("filepath");
            if (!File.Exists(filepath))
                throw new FileNotFoundException("File not found", filepath);
            // Opening it here makes a file that is not ASF fail at once.
            using (new TagLib.Asf.File(filepath, TagLib.ReadStyle.None))
            {
            }
            _filePath = filepath;
            _readOnly = readOnly;
        }

        public override IDictionary GetAttributes()
        {
            Hashtable attributes = new Hashtable();
            foreach (AsfMetadataItem item in new AsfParse(_filePath).GetAttributes().Values)
            {
                // Both enums are numbered as Windows Media's attribute data types.
                attributes[item.Name] = new MetadataItem(item.Name, item.Value, (MetadataItemType)item.Type);
            }
            return attributes;
        }

        public override void SetAttributes(IDictionary attributes, bool throwOnError)
        {
            if (attributes == null)
                throw new ArgumentNullException("attributes");
            if (_readOnly)
                throw new InvalidOperationException("The metadata editor is read-only: " + _filePath);

            using (TagLib.Asf.File file = new TagLib.Asf.File(_filePath, TagLib.ReadStyle.None))
            {
                TagLib.Asf.Tag tag = (TagLib.Asf.Tag)file.Tag;
                foreach (DictionaryEntry entry in attributes)
                {
                    string name = entry.Key.ToString();
                    try
                    {
                        SetAttribute(tag, name, entry.Value as MetadataItem);
                    }
                    catch (Exception ex)
                    {
                        if (throwOnError)
                            throw;
                        lows.Info("Attribute {0} not written: {1}", name, ex.Message);
                    }
                }
                file.Save();
            }
        }

        // The Content Description fields keep their place; GUIDs go to the Metadata Library (the
        // Extended Content Description has no GUID type); everything else to the Extended Content
        // Description, replacing every earlier value of that name.
        private static void SetAttribute(TagLib.Asf.Tag tag, string name, MetadataItem item)
        {
            if (item == null || item.Value == null)
                throw new ArgumentException("No value for " + name);
            if (IsReadOnly(name))
                throw new ArgumentException(name + " is computed by the file and cannot be written");

            object value = item.Value;
            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            TagLib.Asf.ContentDescriptionObject cd = tag.ContentDescriptionObject;
            switch (name)
            {
                case "Title":
                    cd.Title = text;
                    return;
                case "Author":
                    cd.Author = text;
                    return;
                case "Copyright":
                    cd.Copyright = text;
                    return;
                case "Description":
                    cd.Description = text;
                    return;
                case "Rating":
                    cd.Rating = text;
                    return;
            }

            TagLib.Asf.ContentDescriptor descriptor;
            switch (item.Type)
            {
                case MetadataItemType.String:
                    descriptor = new TagLib.Asf.ContentDescriptor(name, text);
                    break;
                case MetadataItemType.DWord:
                    descriptor = new TagLib.Asf.ContentDescriptor(name, Convert.ToUInt32(value));
                    break;
                case MetadataItemType.QWord:
                    descriptor = new TagLib.Asf.ContentDescriptor(name, Convert.ToUInt64(value));
                    break;
                case MetadataItemType.Word:
                    descriptor = new TagLib.Asf.ContentDescriptor(name, Convert.ToUInt16(value));
                    break;
                case MetadataItemType.Bool:
                    descriptor = new TagLib.Asf.ContentDescriptor(name, Convert.ToBoolean(value));
                    break;
                case MetadataItemType.Binary:
                    descriptor = new TagLib.Asf.ContentDescriptor(name, new TagLib.ByteVector((byte[])value));
                    break;
                case MetadataItemType.Guid:
                    Guid guid = value is Guid ? (Guid)value : new Guid(text);
                    tag.ExtendedContentDescriptionObject.RemoveDescriptors(name);
                    tag.MetadataLibraryObject.SetRecords(0, 0, name, new TagLib.Asf.DescriptionRecord(0, 0, name, guid));
                    return;
                default:
                    throw new ArgumentException("Unknown attribute type " + item.Type + " for " + name);
            }
            tag.MetadataLibraryObject.RemoveRecords(0, 0, name);
            tag.ExtendedContentDescriptionObject.SetDescriptors(name, descriptor);
        }
    }
}
