/*
 * Turns a DVR-MS recording into an MPEG file by building a default XGRAPH XML description and
 * handing it to the base renderer. BuildDefaultXGR assembles a probe graph holding the input
 * file's source filter, a multiplexer and a file writer chosen by the two class-id properties, and
 * one decrypt filter per source pin. As it connects them, it writes each filter and the first pin
 * pair of each connection as XML. The probe graph is then released, and Render passes the XML
 * through the base class to GraphLoadFromXML, which rebuilds and runs the real graph. The default
 * graph is built only when neither GraphFile nor XGRXML has been set.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace Wellenor.Common
{
	/// <summary>
	/// Converts dvr-ms to either a ts or mpeg file
	/// </summary>
	public class DVRMStoMPEG : GraphRenderer
	{
		private string m_FileOutputFilterGuid = API.GUID_CYERLINK_DUMP_FILTER; // Wellenor.Common.DumpFilter.DLL
		private string m_MultiplexorFilterGuid = "BC650178-0DE4-47DF-AF50-BBD9C7AEF5A9";// mainconcept mpeg multiplexor
		public DVRMStoMPEG()
		{
			
		}
		public string FileOutputFilterGuid
		{
			get
			{
				return m_FileOutputFilterGuid;
			}
			set
			{
				m_FileOutputFilterGuid = value;
			}
		}
		public string MultiplexorFilterGuid
		{
			get
			{
				return m_MultiplexorFilterGuid;
			}
			set
			{
				m_MultiplexorFilterGuid = value;
			}
		}
		/// <summary>
		/// Class ids are passed without braces, as Guid.ToString() gives them, and braces are added
		/// here. id and clsid are inserted unescaped, so they must hold no quotes or angle
		/// brackets.
		/// </summary>
		private string FilterXML(string id,string clsid,string parameters)
		{
			string xml = "<FILTER ID=\"" + id + "\" clsid=\"{" + clsid + "}\">\n";
			xml+= parameters + "\n";
			xml+="</FILTER>\n";
			return xml;
		}
		private string ConnectionXML(string srcfilter, string srcpin, string dstfilter, string dstpin)
		{
			return "<connect direct=\"yes\" src=\"" + srcfilter + "\" srcpin=\"" + srcpin + "\" dest=\"" + dstfilter + "\" destpin=\"" + dstpin + "\"/>\n";
		}
		private string ParameterXML(string name, string val)
		{
			return "<PARAM name=\"" + name + "\" value=\"" + System.Security.SecurityElement.Escape(val) + "\"/>\n";
		}

		private string BuildDefaultXGR()
		{
			DShowNET.IBaseFilter dvrms, muxer, dump, decrypt;
			DShowNET.IEnumPins enumpins;
			DShowNET.IPin pin;
			System.Text.StringBuilder sb,sbconnections;
			DShowNET.IGraphBuilder graph;
			uint pinsfetched;
			Guid dvrguid;
			string sDecryptInstance;
            Int32 iconnectioncount = 0;
			
            sbconnections = new System.Text.StringBuilder();
			sb = new System.Text.StringBuilder();
			lows.Info("Building default XML graph for DVR-MS to MPEG\n");

			sb.Append("<GRAPH version=\"1.0\">");

			graph = CreateGraph();

			dvrms = graph.AddSourceFilter(InputFile,null);
			dvrms.GetClassID(out dvrguid);
			sb.Append(FilterXML("dvrms",dvrguid.ToString(),ParameterXML("src",InputFile)));

			muxer = (DShowNET.IBaseFilter)lows.CoCreateInstance(m_MultiplexorFilterGuid,"mpeg muxer");
			graph.AddFilter(muxer,"muxer");
			sb.Append(FilterXML("muxer",m_MultiplexorFilterGuid,""));

			dump = (DShowNET.IBaseFilter)lows.CoCreateInstance(m_FileOutputFilterGuid,"mpeg file writer");
			graph.AddFilter(dump,"dump");
			sb.Append(FilterXML("dump",m_FileOutputFilterGuid,""));

			SetFilterOutputFile(dump);
			
			sbconnections.Append( ConnectWithXML(graph, "muxer",muxer,"dump",dump, true) );

			enumpins = dvrms.EnumPins();
			enumpins.Next(1, out pin, out pinsfetched);
			while (pin != null)
			{
				// Each source pin gets its own decrypt instance, named decypt1, decypt2 and so on,
				// so two source pins put decypt1 and decypt2 in the XML. The source-to-decrypt
				// link must succeed, while a decrypt filter that cannot reach the muxer adds no
				// connect element.
				decrypt = (DShowNET.IBaseFilter) lows.CoCreateInstance(API.GUID_DECYPT_FILTER,"decrypt filter");
				iconnectioncount++;
				sDecryptInstance = "decypt" + iconnectioncount;
				graph.AddFilter(decrypt,sDecryptInstance);
				sb.Append(FilterXML(sDecryptInstance,API.GUID_DECYPT_FILTER,""));
				sbconnections.Append( ConnectWithXML(graph, "dvrms",dvrms, sDecryptInstance, decrypt, true) );
				sbconnections.Append( ConnectWithXML(graph, sDecryptInstance, decrypt, "muxer",muxer, false) );
				Marshal.ReleaseComObject(decrypt);
				enumpins.Next(1, out pin, out pinsfetched);
			}
			// Filters are collected in sb and connections in sbconnections, so every FILTER
			// element comes before the connect elements.
			sb.Append(sbconnections.ToString());
			sb.Append("</GRAPH>");
			// The probe graph and its filters are released now, so they keep no file open while
			// the real graph runs.
			foreach (object com in new object[] { dvrms, muxer, dump, graph })
				Marshal.ReleaseComObject(com);
			return sb.ToString();
		}
		/// <summary>
		/// Connect may link several pin pairs, but only the first is written as XML. When none
		/// links, an empty string is returned if bRaiseError is false; otherwise it throws.
		/// </summary>
		private string ConnectWithXML(DShowNET.IGraphBuilder graph, string sSourceID, DShowNET.IBaseFilter source, string sDestID, DShowNET.IBaseFilter destination,bool bRaiseError)
		{
			ArrayList arPinConnections;
			Connect(graph, source, destination, out arPinConnections);
			if (arPinConnections.Count == 0)
			{
				if (!bRaiseError)
				{
					return "";
				}
				throw new Exception("Failed to connect the " + sSourceID + " filter to the " + sDestID + " filter");
			}
			PinConnection pc = (PinConnection)arPinConnections[0];
			return ConnectionXML( sSourceID,pc.SourcePinName,sDestID,pc.DestinationPinName);
		}
		public override void Render()
		{
			if (GraphFile.Length == 0 && XGRXML.Length == 0)
			{
				string xml = BuildDefaultXGR();
				Render(xml,false);
			}
			else 
			{
				base.Render();
			}
		}

	}
}
