/*
 * Writes an XML show-information file for the input recording, built from the metadata table in
 * Context["MetaData"]. The output path comes from a Context entry or, if that is empty, from the
 * input path with ".xml" appended, and it is stored back so later steps can find it. Title,
 * subtitle, duration, genre, description, credits and encode time become show elements and one
 * airing with a single mediafile segment that points at the input file. Without metadata the show
 * element is left empty and Success is false; any exception also sets Success to false.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;
using System.Text;
using Wellenor.Common;
using DirectShowLib.SBE;

namespace Wellenor.Plugins
{
    [Serializable]
    public class WriteMetadataXml : BaseAction
    {
        /// <summary>
        /// Both properties name Context keys, not paths; the OutputFile key also receives the
        /// chosen XML path.
        /// </summary>
        private string _inputFile = "InputFile";
        [PluginConfigure(ConfigType.ContextKey)]
        public string InputFile
        {
            get { return _inputFile; }
            set { _inputFile = value; }
        }

        private string _outputFile = "MetaDataXml";
        [PluginConfigure(ConfigType.ContextKey)]
        public string OutputFile
        {
            get { return _outputFile; }
            set { _outputFile = value; }
        }

        protected override string GetDescription()
        {
            return ("Write SageTV metadata XML file");
        }

        public override void  Process()
        {
            string filename = string.Empty;
            XmlTextWriter writer = null;

            try
            {
                // An entry that is present but not a string reads as null and is treated like an
                // empty one.
                if (Context.ContainsKey(OutputFile))
                    filename = Context[OutputFile] as string;

                if (string.IsNullOrEmpty(filename))
                {
                    // Example: input "C:\rec\show.ts" gives "C:\rec\show.ts.xml".
                    filename = (string)Context[InputFile] + ".xml";
                    Context[OutputFile] = filename;
                }

                // FileMode.Create replaces any existing file with the same name.
                using (FileStream fileStream = File.Open(filename, FileMode.Create))
                {
                    writer = new XmlTextWriter(fileStream, Encoding.UTF8);
                    try
                    {
                        writer.WriteStartDocument();
                        writer.WriteDocType("sageShowInfo", "-//NIELM//DTD SAGESHOWINFO XML 1.3//EN", "http://sageplugins.sourceforge.net/nielm_modules/sagexmlinfo/sageshowinfo_1_2.dtd", null);
                        writer.WriteStartElement("sageShowInfo");
                        writer.WriteAttributeString("version", "1.3");

                        // Add empty "channelList" element
                        writer.WriteStartElement("channelList");
                        writer.WriteEndElement();

                        // Add empty favoriteList" element
                        writer.WriteStartElement("favoriteList");
                        writer.WriteEndElement();

                        // Add "showList" element
                        writer.WriteStartElement("showList");

                        // Stays 0 when there is no Duration entry, and 0 is then written in each
                        // duration attribute of the airing.
                        int duration = 0;

                        // Add "show" element
                        writer.WriteStartElement("show");

                        // The cast needs the entry to be a Hashtable or null; any other type
                        // throws, is caught below and fails the step.
                        Hashtable metadata = (Hashtable)Context["MetaData"];
                        if (metadata != null)
                        {
                            // Each element from title to description is written even when its
                            // entry is absent, so it is left empty.
                            writer.WriteStartElement("title");
                            if (metadata.Contains("Title"))
                            {
                                MetadataItem item = (MetadataItem)metadata["Title"];
                                writer.WriteValue(item.Value);
                            }
                            writer.WriteEndElement();

                            writer.WriteStartElement("episode");
                            if (metadata.Contains("WM/SubTitle"))
                            {
                                MetadataItem item = (MetadataItem)metadata["WM/SubTitle"];
                                writer.WriteValue(item.Value);
                            }
                            writer.WriteEndElement();

                            writer.WriteStartElement("duration");
                            if (metadata.Contains("Duration"))
                            {
                                MetadataItem item = (MetadataItem)metadata["Duration"];
                                // Integer division drops the remainder, e.g. 18,005,000,000 gives
                                // 1800.
                                duration = (int)(Convert.ToInt64(item.Value) / 10000000);
                                writer.WriteValue(duration);
                            }
                            writer.WriteEndElement();

                            writer.WriteStartElement("category");
                            if (metadata.Contains("WM/Genre"))
                            {
                                MetadataItem item = (MetadataItem)metadata["WM/Genre"];
                                // Genre is split on commas and semicolons with empty parts
                                // removed; the first part is the category and the second the
                                // subcategory. Parts are not trimmed, so "Drama, Comedy" gives "
                                // Comedy" as the subcategory.
                                string[] values = ((string)item.Value).Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                                if (values.Length > 0)
                                    writer.WriteValue(values[0]);
                            }
                            writer.WriteEndElement();

                            writer.WriteStartElement("subCategory");
                            if (metadata.Contains("WM/Genre"))
                            {
                                MetadataItem item = (MetadataItem)metadata["WM/Genre"];
                                // A single genre leaves subCategory empty.
                                string[] values = ((string)item.Value).Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                                if (values.Length > 1)
                                    writer.WriteValue(values[1]);
                            }
                            writer.WriteEndElement();

                            writer.WriteStartElement("description");
                            if (metadata.Contains("WM/SubTitleDescription"))
                            {
                                MetadataItem item = (MetadataItem)metadata["WM/SubTitleDescription"];
                                writer.WriteValue(item.Value);
                            }
                            writer.WriteEndElement();

                            // Unlike the fields above, peopleList is left out entirely when there
                            // are no credits; each semicolon-separated name becomes an Actor
                            // person, e.g. "A;B" gives two.
                            if (metadata.Contains("WM/MediaCredits"))
                            {
                                MetadataItem item = (MetadataItem)metadata["WM/MediaCredits"];
                                string[] values = ((string)item.Value).Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                                if (values.Length > 0)
                                {
                                    writer.WriteStartElement("peopleList");
                                    foreach (string v in values)
                                    {
                                        writer.WriteStartElement("person");
                                        writer.WriteAttributeString("role", "Actor");
                                        writer.WriteValue(v);
                                        writer.WriteEndElement();
                                    }
                                    writer.WriteEndElement();
                                }
                            }

                            writer.WriteStartElement("airing");
                            {
                                string broadcastTime = string.Empty;
                                {
                                    // The encode time must be a boxed long that is read as
                                    // DateTime ticks; the format adds a literal Z, e.g.
                                    // "2010-05-01T20:00:00.00Z".
                                    if (metadata.Contains("WM/WMRVEncodeTime"))
                                    {
                                        MetadataItem item = (MetadataItem)metadata["WM/WMRVEncodeTime"];
                                        DateTime dt = new DateTime((long)item.Value);
                                        broadcastTime = dt.ToString("yyyy-MM-ddTHH:mm:ss.ffZ");
                                    }

                                    // Attributes are written before any child element is started,
                                    // as XmlTextWriter requires; airing, mediafile and segment get
                                    // the same duration and start time, and startTime is left out
                                    // when there is no encode time.
                                    writer.WriteAttributeString("duration", duration.ToString());
                                    if (!string.IsNullOrEmpty(broadcastTime))
                                        writer.WriteAttributeString("startTime", broadcastTime);

                                    writer.WriteStartElement("mediafile");
                                    writer.WriteAttributeString("duration", duration.ToString());
                                    if (!string.IsNullOrEmpty(broadcastTime))
                                        writer.WriteAttributeString("startTime", broadcastTime);
                                    writer.WriteAttributeString("type", "TV");
                                    writer.WriteStartElement("segmentList");
                                    {
                                        writer.WriteStartElement("segment");
                                        // The segment points at the input file from Context, not
                                        // at this XML file.
                                        writer.WriteAttributeString("filePath", (string)Context[InputFile]);
                                        if (!string.IsNullOrEmpty(broadcastTime))
                                            writer.WriteAttributeString("startTime", broadcastTime);
                                        writer.WriteAttributeString("duration", duration.ToString());
                                        writer.WriteEndElement();
                                    }
                                    writer.WriteEndElement(); // segmentList
                                    writer.WriteEndElement(); // mediafile
                                    // Closes airing.
                                    writer.WriteEndElement();
                                }
                            }
                        }
                        else
                        {
                            // The document is still completed and written, with an empty show
                            // element.
                            lows.Info("Metadata is null");
                            this.Success = false;
                        }

                        writer.WriteEndElement();   // show
                        writer.WriteEndElement();   // showList
                        writer.WriteEndElement();   // SageShowInfo

                        writer.Flush();
                    }
                    finally
                    {
                        // Runs even when writing throws, so the partial document is flushed and
                        // the writer closed before the exception reaches the outer catch.
                        if (writer != null)
                        {
                            writer.Flush();
                            writer.Close();
                        }
                    }
                }
                // Without metadata the step has failed above, though the file is written.
                if (Context["MetaData"] != null)
                    this.Success = true;
            }
            catch (Exception ex)
            {
                // Only the message is logged, and a file opened before the failure may be left
                // partly written.
                lows.Info("Error: {0}", ex.Message);
                this.Success = false;
            }
        }
    }
}
