/*
 * Splices several dvr-ms recordings into one file named after Context["OutputFile"] with a dvr-ms
 * extension. The list of parts comes from an XML document whose file elements give a path and an
 * order attribute. That document is either loaded from the path in Context[ContextFile] or taken
 * ready-made from Context["JoinFiles"]. After a successful splice the action can build a combined
 * commercial XML, shifting each part's times by the length of the parts before it, and can delete
 * the source files.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;
using System.Diagnostics;

using Wellenor.Common;

namespace Wellenor.Plugins {
	[Serializable]
	public class JoinFiles : BaseAction {
		private string _contextFile = "InputFile";
		private bool _deleteOrgFiles = false;
		private bool _useContextFile = true;
		private bool _adjustCommercialFile = true;
		
		public bool DeleteOrgFiles {
			get { return _deleteOrgFiles; }
			set { _deleteOrgFiles = value; }
		}
		public bool AdjustCommercialFile {
			get { return _adjustCommercialFile; }
			set { _adjustCommercialFile = value; }
		}
		[PluginConfigure(ConfigType.File)]
		public string ContextFile {
			get { return _contextFile; }
			set { _contextFile = value; }
		}
		public bool UseContextFile {
			get { return _useContextFile;}
			set { _useContextFile = value; }
		}
		protected override string GetDescription() {
			return "Joins defined files";
		}
		public override void Process() {
			XmlDocument xdoc = null;

			try {
				if (UseContextFile) {
					xdoc = new XmlDocument();
					xdoc.Load((string)Context[ContextFile]);
				}
				else
					xdoc = (XmlDocument)Context["JoinFiles"];

				string outputFile = BaseAction.ChangeFileExtension((string)Context["OutputFile"], "dvr-ms");

				// A document without child nodes is reported as nothing to join.
				if (xdoc.HasChildNodes) {
					VideoSpanCollection vidSpans = new VideoSpanCollection();
					ArrayList orders = new ArrayList();
					XmlNodeList fileNodes = xdoc.SelectNodes("//file");
					foreach(XmlNode node in fileNodes) {
						VideoSpan span = new VideoSpan();
						string name = node.Attributes["path"].Value;
						int order = Convert.ToInt32(node.Attributes["order"].Value);
						Hashtable metaTags = lows.GetMetaTags(name, MediaInfoDetail.Duration);
						MetadataItem item = (MetadataItem)metaTags["Duration"];
						// Duration is in 100-nanosecond units and this integer division drops the
						// fraction, so 95,000,000 becomes 9 seconds.
						double runTime = Convert.ToInt64(item.Value) / 10000000;						
						span.File = new FileInfo(name);
						span.StartPosition = 0;
						span.StopPosition  = runTime;
						// The spans are joined by ascending order attribute; of equal values the
						// one listed later goes first.
						int index = 0;
						// Orders 2, 1, 2, in listing order, insert at indexes 0, 0 and 1, giving
						// 1, then the second 2, then the first 2.
						foreach (int o in orders) if (o < order) index++;
						orders.Insert(index, order);
						vidSpans.Insert(index, span);
					}

					DVRMSSplicer spl = new DVRMSSplicer(vidSpans, outputFile);
					
					if (spl.Splice((bool)Context["HideProgress"])) {
						if (AdjustCommercialFile) {
							ArrayList commList = new ArrayList();
							string xmlPath = BaseAction.mySettings.ComXmlPath;
							if (BaseAction.mySettings.StoreXmlWithFiles) {
								xmlPath = System.IO.Path.GetDirectoryName((string)Context[ContextFile]);
							}
							// offSet is the summed run time of the parts already handled, so a
							// commercial at 10s in a part that follows a 60s part lands at 70s.
							double offSet = 0;
							bool allFound = true;
							foreach (VideoSpan vidSpan in vidSpans) {
								string xmlFile = Path.GetFileName(ChangeFileExtension(vidSpan.File.FullName, "xml"));
								if (File.Exists(Path.Combine(xmlPath, xmlFile))) {
									// Load the commercial XML
									XmlDocument xDoc = new XmlDocument();
									xDoc.Load(Path.Combine(xmlPath, xmlFile));

									foreach(XmlNode node in xDoc.SelectNodes("/root/commercial")) {
										double[] comm = new double[2];
										comm[0] = XmlConvert.ToDouble(node.Attributes["start"].Value) + offSet;
										comm[1] = XmlConvert.ToDouble(node.Attributes["end"].Value) + offSet;
										commList.Add(comm);
									}
								}
								else {
									// One part without a commercial XML stops the merge, and no
									// combined file is written.
									allFound = false;
									break;
								}
							
								offSet += vidSpan.StopPosition;
							}

							if (allFound) {
								DumpCommercialsXml.WriteCommercials(
									Path.Combine(xmlPath,
									BaseAction.ChangeFileExtension(outputFile, "xml", false)),
									commList);
								lows.Info("Commercials file created for joined file");
							}
						}

						// Reached only after a successful splice, so the source files are kept
						// when joining fails.
						if (DeleteOrgFiles) {
							foreach (VideoSpan vidSpan in vidSpans) {
								lows.Info("Delete {0}"
									,vidSpan.File.FullName);
								vidSpan.File.Delete();
							}
						}

						lows.Info("Files joined");
						Success = true;
					}
					else {
						lows.Info("Join failed");
						Success = false;
					}
				}
				else {
					lows.Info("No files to join");
					Success = false;
				}
			}
			catch (Exception e) {
				lows.Info(e.Message);
				Success = false;
			}
		}
	}
}
