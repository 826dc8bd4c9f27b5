/*
 * Writes commercial spans to an XML file. Process takes an ArrayList from Context["Commercials"]
 * and chooses an output path, either beside the input file or in the ComXmlPath folder.
 * WriteCommercials then writes a root element with one commercial element per span. If any step
 * throws, the message is logged and Success is set to false.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using Wellenor.Common;

namespace Wellenor.Plugins
{
    [Serializable]
    public class DumpCommercialsXml : BaseAction
    {
        protected override string GetDescription()
        {
            return "Write commercial spans as xml";
        }

        /// <summary>
        /// Each list entry must be a double[] whose first two items are the start and end, because
        /// another element type makes the foreach cast throw. A null list yields an empty root
        /// element. FileMode.Create overwrites any existing file at xmlPath.
        /// </summary>
        public static void WriteCommercials(string xmlPath, ArrayList comm)
        {
            lows.Info("Write Commercials: {0}", xmlPath);

            using (FileStream detectionFile = File.Open(xmlPath, FileMode.Create))
            using (System.Xml.XmlTextWriter writer = new System.Xml.XmlTextWriter(detectionFile, Encoding.UTF8))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("root");

                if (comm != null)
                {
                    foreach (double[] region in comm)
                    {
                        writer.WriteStartElement("commercial");
                        // XmlConvert formats doubles independently of the current culture, so 12.5
                        // is written as "12.5" on every machine.
                        writer.WriteAttributeString("start", System.Xml.XmlConvert.ToString(region[0]));
                        writer.WriteAttributeString("end", System.Xml.XmlConvert.ToString(region[1]));
                        writer.WriteEndElement();
                    }
                }

                writer.WriteEndElement();
                writer.Flush();
            }
        }

        public override void Process()
        {
            try
            {
                ArrayList advert = (ArrayList)Context["Commercials"];

                string outputPath = string.Empty;
                // With StoreXmlWithFiles set, the XML path is derived from the input path
                // directly. Otherwise only the file name is kept and placed in ComXmlPath, which
                // is created if it is missing.
                if (mySettings.StoreXmlWithFiles)
                    outputPath = ChangeFileExtension((string)Context["InputFile"], "xml");
                else
                {
                    string baseName = Path.GetFileName(ChangeFileExtension((string)Context["InputFile"], "xml"));
                    if (!Directory.Exists(mySettings.ComXmlPath))
                        Directory.CreateDirectory(mySettings.ComXmlPath);
                    outputPath = Path.Combine(mySettings.ComXmlPath, baseName);
                }

                WriteCommercials(outputPath, advert);

                Success = true;
            }
            catch (Exception e)
            {
                lows.Info(e.Message);
                Success = false;
            }
        }
    }
}
