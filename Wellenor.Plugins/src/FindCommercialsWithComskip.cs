/*
 * Builds a list of commercial breaks, each a two-element double array of start and end, and stores
 * it in Context["Commercials"]. If an XML file matching the input's name exists in the
 * application's CommercialsXml folder, the breaks are read from it. Otherwise a CommercialAnalyzer
 * runs comskip over the MPEG named by Context["TempMpeg"]. Success is true only when at least one
 * break is found.
 */
using System;
using Wellenor.Common;

namespace Wellenor.Plugins
{
	[Serializable()]
	public class FindCommercialsWithComskip :FindCommercials
	{


		protected override string GetDescription()
		{
			return "Find Commercials in file using comskip";
		}

		public override void Process()
		{

			string tempMpegFile;

			string commercialsXmlPath = System.IO.Path.Combine(lows.AppPath,"CommercialsXml");
			// GetFileName drops the input's directory, so the lookup always happens inside the
			// CommercialsXml folder.
			string commercialsXmlFile = System.IO.Path.GetFileName(ChangeFileExtension((string)Context["InputFile"],"xml" ));

			System.Collections.ArrayList commercials = new System.Collections.ArrayList();

			try
			{
				tempMpegFile = (string)Context["TempMpeg"];

				if (System.IO.File.Exists(System.IO.Path.Combine(commercialsXmlPath,commercialsXmlFile)))
				{
					System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
					// With a null XmlResolver, loading does not fetch external DTDs or entities.
					doc.XmlResolver = null;
					doc.Load(System.IO.Path.Combine(commercialsXmlPath,commercialsXmlFile));
					foreach(System.Xml.XmlNode node in doc.SelectNodes("/root/commercial"))
					{
						double[] detail = new double[2];
						// The start and end attributes must exist and parse as numbers. A missing
						// attribute or a bad value throws, and the whole step fails.
						detail[0] = System.Convert.ToDouble(node.Attributes["start"].Value);
						detail[1] = System.Convert.ToDouble(node.Attributes["end"].Value);
						commercials.Add(detail);
					}
				}
				else
				{
					CommercialCollection commercialCollection = null;
					CommercialAnalyzer ca = new CommercialAnalyzer((string)Context["TempMpeg"], AnalyzerPreference.Comskip);
					using (ca)
					{
						ca.Progress += new AnalyzerProgressEventHandler(ca_Progress);
						ca.Complete += new AnalyzerCompletedEventHandler(ca_Complete);
						ca.Context = this.Context;
						
						int ret = ca.AnalyzeFile();
						// Results are read only when AnalyzeFile returns 0. Any other value leaves
						// the collection null and the list empty.
						if (ret == 0)
							commercialCollection = ca.GetFoundCommercials();
					}
			
					if (commercialCollection != null)
						foreach (Commercial commercial in commercialCollection)
						{
							double[] detail = new double[2];
							detail[0] = commercial.startTime;
							detail[1] = commercial.endTime;
							commercials.Add(detail); 
						}
				}

				// The list is stored even when empty, before Success is decided.
				Context["Commercials"]=commercials;
				if (commercials.Count > 0)
					Success = true;
				else
				{
					lows.Info("No commercials found");
					Success = false;
				}

			}
			catch(Exception ex)
			{
				lows.Info(ex.Message);
				Success = false;
			}
		}
	}
}
