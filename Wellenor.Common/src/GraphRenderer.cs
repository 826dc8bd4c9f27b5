/*
 * Loads a DirectShow filter graph from a .grf file or from XGRAPH XML, points its file filters at
 * InputFile and OutputFile, runs it to completion and reports progress through ProgressChanged.
 * Render chooses the description (GraphFile before XGRXML), and RenderEx creates an empty graph,
 * loads it, calls RunGraph and releases the graph afterwards. For XML, GraphLoadFromXML drops
 * unconnected filters, starts from filters that are never a connection destination and walks each
 * path downstream, creating filters and joining the named pins. The Connect overloads either join
 * named pins or match free pins by media type, recording the pairs they make.
 */
using System;
using DShowNET;
using System.Xml;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// Declared outside the Wellenor.Common namespace; carries the percentage that RunGraph reports.
/// </summary>
[System.Serializable]
public class ProgressChangedEventArgs : System.EventArgs
{
	public readonly int ProgressPercentage;

	public ProgressChangedEventArgs(int percentage) 
	{ 
		this.ProgressPercentage = percentage;
	}    
}

namespace Wellenor.Common
{

	public class GraphRenderer
	{
		public delegate void ProgressChangedEventHandler(object sender, ProgressChangedEventArgs e);
		/// <summary>
		/// Backing delegate for ProgressChanged; the accessors are Synchronized, so adding and
		/// removing handlers locks on this instance.
		/// </summary>
		private ProgressChangedEventHandler ProgressChangedHandlers;
		public GraphRenderer()
		{
			
		}
		public event ProgressChangedEventHandler ProgressChanged 
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add 
			{
				this.ProgressChangedHandlers += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove 
			{
				this.ProgressChangedHandlers -= value;
			}
		}
				
		/// <summary>
		/// Empty strings mean unset: Render and the SetGraph methods test Length on these fields.
		/// </summary>
		private string m_InputFile = "";
		private string m_OutputFile = "";
		private string m_InputFileFilterName = "";
		private string m_OutputFileFilterName = "";
		private string m_GraphFile = "";
		private string m_XGRXML = "";
		private bool m_Debug = false;
		/// <summary>
		/// RunGraph's polling loop ends early once this is true, and it still reports 100 and stops
		/// the graph.
		/// </summary>
		private bool m_CancellationPending = false;
		public bool Debug
		{
			get
			{ 
				return m_Debug;
			}
			set
			{
				m_Debug = value;
			}
		}
		

		/// <summary>
		/// A generic method that will notify any subscribers 
		/// of a progress change
		/// </summary>
		protected void OnProgressChanged(int progress)
		{
			// Copied to a local first, so a handler removed on another thread between the null
			// test and the call cannot leave a null delegate to invoke.
			ProgressChangedEventHandler handler = this.ProgressChangedHandlers;
			if (handler != null)
			{
				handler(this, new ProgressChangedEventArgs(progress));
			}
		}
		
		/// <summary>
		/// Writes the graph into a new compound file as the stream ActiveMovieGraph, the same
		/// stream GraphLoadFromGRF reads. The storage is transacted, so nothing reaches the file
		/// until Commit; any failure is rethrown wrapped with the file name.
		/// </summary>
		public void SaveGraphToGRF(DShowNET.IGraphBuilder graph,string sGRFFile)
		{
			try
			{
				/// Taken from http://support.microsoft.com/default.aspx?scid=kb;EN-US;q311902
				lows.Info("Saving graph to " + sGRFFile);
				DShowNET.IPersistStream  perpst = (DShowNET.IPersistStream )graph;
				DShowNET.IStorage storage    ; 
				storage = DShowNET.API.StgCreateDocfile(sGRFFile, DShowNET.STGM.CREATE|DShowNET.STGM.TRANSACTED|DShowNET.STGM.READWRITE|DShowNET.STGM.SHARE_EXCLUSIVE, 0);
				System.Runtime.InteropServices.UCOMIStream    stream; 
				stream= storage.CreateStream("ActiveMovieGraph", DShowNET.STGM.WRITE|DShowNET.STGM.CREATE|DShowNET.STGM.SHARE_EXCLUSIVE,0,0); 
				perpst.Save(stream,true); 
				storage.Commit(0); 
				Marshal.ReleaseComObject(stream);
				Marshal.ReleaseComObject(storage);
			}
			catch(Exception ex)
			{
				throw new Exception("Failed to save graph to " + sGRFFile,ex);
			}
		}

        public string InputFile
        {
            get
            {
                return m_InputFile;
            }
            set
            {
                m_InputFile = lows.FilePropertyCheck(value, "InputFile");
            }
        }

        public string OutputFile
        {
            get
            {
                return m_OutputFile;
            }
            set
            {
                m_OutputFile = lows.FilePropertyCheck(value, "OutputFile", false, false);
            }
        }
        public string GraphFile
        {
            get
            {
                return m_GraphFile;
            }
            set
            {
                m_GraphFile = lows.FilePropertyCheck(value, "GraphFile", false, true);
            }
        }



		/// <summary>
		/// Raw XGRAPH XML; Render uses it only when GraphFile is empty.
		/// </summary>
		public string XGRXML
		{
			get
			{
				return m_XGRXML;
			}
			set
			{
				m_XGRXML = value;
			}
		}

		/// <summary>
		/// Names the filter in a loaded .grf graph that receives InputFile. Underscores are read as
		/// spaces, so File_Source finds a filter named File Source. Left empty, the first
		/// enumerated filter that can load a file is used.
		/// </summary>
		public string InputFileFilterName
		{
			get
			{
				return m_InputFileFilterName;
			}
			set
			{
				m_InputFileFilterName = value;
			}
		}
		public string OutputFileFilterName
		{
			get
			{
				return m_OutputFileFilterName;
			}
			set
			{
				m_OutputFileFilterName = value;
			}
		}
		private string MarkupFilterName(string sFilter)
		{
			// Use '_' in place of ' ' for diplay purposes
			return sFilter.Replace("_"," ");
		}


		internal virtual void Render(string sGraph, bool bGRFFile)
		{
			RenderEx(sGraph,bGRFFile);
		}
		/// <summary>
		/// GraphFile takes precedence over XGRXML. A name such as conv.GRF is passed on as a path
		/// for structured-storage loading; any other GraphFile, such as conv.xml, is read as text
		/// and treated as XML.
		/// </summary>
		public virtual void Render()
		{
			string sGraph;
			bool bGRFFile = false;
			if (m_GraphFile.Length > 0)
			{
				// True only when the name ends in ".grf", in any case.
				bGRFFile = m_GraphFile.ToLower().EndsWith(".grf");
				if ( !bGRFFile )
				{
					sGraph = lows.TextFileLoad(m_GraphFile);
				}
				else
				{
					sGraph = m_GraphFile;
				}
			}
			else
			{
                if (m_XGRXML.Length == 0)
                {
                    throw new Exception("Neither the GraphFile or XGRXML properties have been set");
                }
				sGraph = m_XGRXML;
			}
			Render(sGraph, bGRFFile);
		}
		/// <summary>
		/// Each call makes a new empty graph that the caller must release.
		/// </summary>
		public IGraphBuilder CreateGraph()
		{
			return (DShowNET.IGraphBuilder) lows.CoCreateInstance("E436EBB3-524F-11CE-9F53-0020AF0BA770","filter graph");
		}

		/// <summary>
		/// Renders the graph
		/// </summary>
		internal void RenderEx(string sGraph, bool bGRFFile)
		{
			// .grf graphs keep their own stored file names, so InputFile and OutputFile are
			// applied after loading; XML graphs get them inside XGRAddFilter as each filter is
			// created. Any failure is rethrown as a render failure with the cause inside.
			DShowNET.IGraphBuilder  graphBuilder	= null;
			try
			{
				graphBuilder	= CreateGraph();
				if (bGRFFile)
				{	/// Load from GRF file
					GraphLoadFromGRF(graphBuilder, sGraph);
					SetGraphInputFile(graphBuilder);
					SetGraphOutputFile(graphBuilder);
				}
				else
				{	/// Load from XML
					GraphLoadFromXML(graphBuilder,sGraph); 
				}
				RunGraph(graphBuilder,null); 
			} // end of try
			catch(Exception ex)
			{
				throw new Exception("Failed to render the xml graph",ex);
			}
			finally
			{
				// Released now, not at garbage collection, so the graph does not keep its filters
				// and their files open.
				if (graphBuilder != null)
					Marshal.ReleaseComObject(graphBuilder);
			}
		} // end of Render

		/// <summary>
		/// Turns a missing filter into an exception naming it, so callers never receive null.
		/// </summary>
		private IBaseFilter FindFilterByName(IGraphBuilder graph, string sFilter)
		{
			IBaseFilter filter;
			graph.FindFilterByName(sFilter,out filter);
			if (filter == null)
			{
				throw new Exception("Failed to find a filter named '" + sFilter + "' in the graph");
			}
			return filter;
		}

		/// <summary>
		/// Looks both filters up by name, then joins the named pins. Any failure, including a
		/// missing filter, is rethrown naming both filters and both pins.
		/// </summary>
		protected bool Connect(IGraphBuilder graph, String source_filter, String outPinName, String destination_filter, String inPinName, bool bMediaTypeCheck)
		{
			IBaseFilter sourcfilter = null;
			IBaseFilter destfilter = null;
			try
			{
				graph.FindFilterByName(source_filter, out sourcfilter);
				if (sourcfilter == null)
				{
					throw new Exception("Failed to find a filter named '" + source_filter + "' in the graph");
				}
				graph.FindFilterByName(destination_filter, out destfilter);
				if (destfilter == null)
				{
					throw new Exception("Failed to find a filter named '" + destination_filter + "' in the graph");
				}
				return Connect(graph,sourcfilter,outPinName,destfilter,inPinName,bMediaTypeCheck);	
			}
			catch(Exception ex)
			{
				throw new Exception("Failed to connect " + source_filter + "'s out pin '" + outPinName + "' to " + destination_filter + "'s in pin '" + inPinName + "'",ex);
			}
		}
		/// <summary>
		/// One FilterInfo is reused for both queries; the source name is copied out before the
		/// second query overwrites it.
		/// </summary>
		private void InfoConnectAttempt(IBaseFilter source_filter, IBaseFilter dest_filter)
		{
			string sSource,sDest;	// for debug messages
			FilterInfo info = new FilterInfo();	// for debug messages

			source_filter.QueryFilterInfo(ref info);
			sSource = info.achName; // for debug messages
			dest_filter.QueryFilterInfo(ref info);
			sDest = info.achName;	// for debug messages

			lows.Info("Attempting to connect filter '" + sSource + "' to " + lows.Quote(sDest));
		}
		/// <summary>
		/// For each unconnected output pin of the source, scans the destination's unconnected input
		/// pins from the start and joins the first one that accepts any media type the output
		/// offers, then moves on to the next output pin. Each join is recorded as a PinConnection.
		/// A source with video and audio outputs and a destination with two free inputs yields two
		/// entries. The result is true if at least one join was made; otherwise arPinConnections is
		/// empty.
		/// </summary>
		protected bool Connect(IGraphBuilder graph, IBaseFilter source_filter, IBaseFilter dest_filter, out ArrayList/*<PinConnection>*/ arPinConnections)
		{
			IEnumPins enumPins,enumPinsDest;
			IPin pinOut = null;
			IPin pinIn = null;
			IPin pinTemp = null;
			UInt32 ipinc;
			bool bRendered = false;
			bool bNextPin = false;
			try
			{
				InfoConnectAttempt(source_filter, dest_filter);
				arPinConnections = new ArrayList();
				enumPins = source_filter.EnumPins();
				enumPinsDest = dest_filter.EnumPins();
				enumPins.Next(1, out pinOut, out ipinc);
				while(pinOut != null)
				{
					if (pinOut.QueryDirection() != PinDirection.Output)
					{
						enumPins.Next(1, out pinOut, out ipinc);
						continue;
					}
					bNextPin = false;
					pinTemp = null;
					pinOut.ConnectedTo(out pinTemp);
					if (pinTemp != null)
					{
						enumPins.Next(1, out pinOut, out ipinc);
						continue;
					}
					// Restarted for every output pin, because the previous scan left the
					// enumerator partway through or at its end.
					enumPinsDest.Reset();
					enumPinsDest.Next(1, out pinIn, out ipinc);
					while(pinIn != null)
					{
						if (pinIn.QueryDirection() == PinDirection.Output)
						{
							enumPinsDest.Next(1, out pinIn, out ipinc);
							continue;
						}
						pinTemp = null;
						pinIn.ConnectedTo(out pinTemp);
						if (pinTemp != null)
						{
							enumPinsDest.Next(1, out pinIn, out ipinc);
							continue;
						}
						IEnumMediaTypes enumMedia = pinOut.EnumMediaTypes();
						AmMediaType am = null;
						enumMedia.Next(1,out am,out ipinc);
						while(am != null)
						{
							// QueryAccept returns 0 (S_OK) when the input pin accepts this media
							// type.
							if (pinIn.QueryAccept(am) == 0)
							{
								arPinConnections.Add(new PinConnection(pinOut.QueryId(),pinIn.QueryId()));
								
								lows.Info("Connecting pin '" + pinOut.QueryId() + "' to '" + pinIn.QueryId() + "'");
								graph.Connect(pinOut, pinIn);
								am = null;
								pinIn = null;
								// Ends both the media and the input scans, so this output pin is
								// joined at most once.
								bNextPin = true;
								bRendered  = true;
								break;
							}
							enumMedia.Next(1, out am, out ipinc);
						}
						if (bNextPin)
						{
							break;
						}
						enumPinsDest.Next(1, out pinIn, out ipinc);
					}
					enumPins.Next(1, out pinOut, out ipinc);
				}
				return bRendered;
			}
			catch(Exception ex)
			{
				throw new Exception("Failed to connect filters",ex);
			}
		} // end of Connect [IGraphBuilder,IBaseFilter,IBaseFilter,out ArrayList]
		/// <summary>
		/// The destination is looked up first, so when both names are missing the inner error names
		/// the destination.
		/// </summary>
		protected bool Connect(IGraphBuilder graph, String source_filter, String destination_filter, out ArrayList/*<PinConnection>*/ arPinConnections)
		{
			IBaseFilter source = null;
			IBaseFilter destination = null;
			try
			{
				destination = FindFilterByName(graph, destination_filter);
				source = FindFilterByName(graph, source_filter);
				return Connect(graph, source, destination, out arPinConnections);
			}
			catch(Exception ex)
			{
				throw new Exception("Failed to connect filters: " + source_filter + " to " + destination_filter,ex);
			}
		}


		/// <summary>
		/// With bMediaTypeCheck, joins only if the input accepts one of the output's media types,
		/// and returns false otherwise. Without it, joins unless the output is already connected
		/// and returns true in both cases, which lets XGRProcessFilterPath revisit a link it has
		/// already made.
		/// </summary>
		protected bool Connect(IGraphBuilder graph, IBaseFilter source, String outPinName, IBaseFilter destination, String inPinName, bool bMediaTypeCheck)
		{
			IEnumMediaTypes enumMedia; 
			IPin pinDest,pinSrc;
			IPin pinTemp;
			AmMediaType media = null;
			try
			{
				UInt32 iFetchedPins;
				pinDest = destination.FindPin(inPinName);
				pinSrc = source.FindPin(outPinName);
				InfoConnectAttempt(source, destination);
				lows.Info("Attempting connet of out pin '" + outPinName + "' to input pin " + lows.Quote(inPinName));
				
				if ( bMediaTypeCheck )
				{
					enumMedia = pinSrc.EnumMediaTypes();
					enumMedia.Next(1, out media, out iFetchedPins);
					while (media != null)
					{
						if ( pinDest.QueryAccept(media) == 0)
						{
							graph.Connect(pinSrc, pinDest);
							lows.Info("Connected out pin '" + outPinName + "' to input pin " + lows.Quote(inPinName));
							return true;
						}
						enumMedia.Next(1, out media, out iFetchedPins);
					}
					lows.Info("Failed to connect pins due to invalid media types");
					return false;
				}
				else
				{
					pinSrc.ConnectedTo(out pinTemp);
					
					if (pinTemp == null)
					{
						graph.Connect(pinSrc, pinDest);
					}
					return true; 
				}				
			}
			catch(Exception ex)
			{
				throw new Exception("Error connecting " + outPinName + " to " + inPinName, ex);
			}
		} // end of Connection [IGraphBuilder,IBaseFilter,String,IBaseFilter,String,bool]

		/// <summary>
		/// Sets the input file for a supplied filter graph. This is presumed to be a dvrms to ts graph.
		/// </summary>
		private void SetGraphInputFile(IGraphBuilder graph)
		{
			// Without InputFileFilterName, the first enumerated filter that can load a file
			// receives InputFile, and finding none throws. With a name, errors from the lookup are
			// swallowed, so a missing filter reaches the descriptive exception below.
			IBaseFilter filter=null;
			// With no input file set, the graph's source filter keeps the file name it already had.
			if (m_InputFile.Length > 0)
			{	/// XGR created graph
				IFileSourceFilter fileFilter;
				if (m_InputFileFilterName.Length == 0)
				{	/// No InputFileFilterName specified, enum through all filters until we find one.
					IEnumFilters enumFilters;
					enumFilters = graph.EnumFilters();
					enumFilters.Reset();
					uint fetched=0;
					enumFilters.Next(1,out filter,out fetched);
					while(filter != null)
					{
						if (SetFilterInputFile(filter,m_InputFile))
						{
							return;
						}
						enumFilters.Next(1,out filter,out fetched);
					}
					throw new Exception("Failed to find a file filter");
				} // end of if - finding generic file filter
				try 
				{
					graph.FindFilterByName(MarkupFilterName(m_InputFileFilterName),out filter);
				}catch {}
				if (filter == null)
				{
					throw new Exception(m_InputFileFilterName + " input file filter does not exist in the supplied graph");
				}
				fileFilter = (filter as IFileSourceFilter);
				if (fileFilter == null)
				{
					throw new Exception(m_InputFileFilterName + " input file filter does not support loading a media file (IFileSourceFilter interface)");
				}
				fileFilter.Load(m_InputFile,null);
			} // end of if - graph created by xgr
		}

		/// <summary>
		/// Returns false for filters that cannot write a file, so callers can try every filter.
		/// XGRAddFilter calls it for each filter it creates, so every file sink in an XML graph
		/// gets OutputFile.
		/// </summary>
		public bool SetFilterOutputFile(IBaseFilter filter)
		{
			IFileSinkFilter fileFilter;
			fileFilter = (filter as IFileSinkFilter);
			if (fileFilter != null)
			{
				lows.Info("Setting graph output file to " + lows.Quote(m_OutputFile));
				fileFilter.SetFileName(m_OutputFile, null);
				return true;
			} 
			return false;
		}
		public bool SetFilterInputFile(IBaseFilter filter, string sInputFile)
		{
			IFileSourceFilter fileFilter;
			fileFilter = (filter as IFileSourceFilter);
			if (fileFilter != null)
			{
				lows.Info("Setting graph input file to " + lows.Quote(sInputFile));
                fileFilter.Load(sInputFile, null);
				return true;
			} 
			return false;
		}
		/// <summary>
		/// Mirrors SetGraphInputFile on the writer side, except that a failing name lookup is not
		/// swallowed here.
		/// </summary>
		internal void SetGraphOutputFile(IGraphBuilder graph)
		{
			IBaseFilter filter=null;
			if (m_OutputFile.Length > 0)
			{	/// XGR created graph
				IFileSinkFilter fileFilter;
				if (m_OutputFileFilterName.Length == 0)
				{	/// No OutputFileFilterName specified, enum through all filters until we find one.
					IEnumFilters enumFilters;
					enumFilters = graph.EnumFilters();
					enumFilters.Reset();
					uint fetched=0;
					enumFilters.Next(1,out filter,out fetched);
					while(filter != null)
					{
						if (SetFilterOutputFile(filter))
						{
							return;
						}
						enumFilters.Next(1,out filter,out fetched);
					}
					throw new Exception("Failed to find a file filter");
				} // end of if - finding generic file filter
				graph.FindFilterByName(MarkupFilterName(m_OutputFileFilterName),out filter);
				if (filter == null)
				{
					throw new Exception(m_OutputFileFilterName + " output file filter does not exist in the supplied graph");
				}
				fileFilter = (filter as IFileSinkFilter);
				if (fileFilter == null)
				{
					throw new Exception(m_OutputFileFilterName + " output file filter does not support saving to a file (IFileSinkFilter interface)");
				}
				fileFilter.SetFileName(m_OutputFile,null);
			} // end of if - graph created by xgr
		}
		/// <summary>
		/// Progress comes from seekableFilter when it reports both position and duration, otherwise
		/// from the graph itself, otherwise none is reported; RenderEx passes null. Each pass waits
		/// up to one second. Completion ends the loop, a timeout leaves the code at None and
		/// triggers a progress check, and any other event is thrown as a DirectShowException
		/// carrying the wait's result.
		/// </summary>
		private void RunGraph(IGraphBuilder graphBuilder, IBaseFilter seekableFilter)
		{
			EventCode eventCode;
			int   iResult;
			bool  bDone=false;
			IMediaControl graphControl;
			IMediaEvent graphEvent;
			int percentage = 0;
			lows.Info("Running graph");
			IMediaSeeking seeking = (seekableFilter as IMediaSeeking);
			if (!CanGetPositionAndDuration(seeking))
			{
				seeking = (graphBuilder as IMediaSeeking);
				if (!CanGetPositionAndDuration(seeking))
				{
					seeking = null;
				}
			}
			graphControl = (IMediaControl) graphBuilder;
			graphEvent = (IMediaEvent) graphBuilder;
			graphControl.Run();
			
			try
			{
				OnProgressChanged(0);
				while (!m_CancellationPending && !bDone)
				{
					eventCode = EventCode.None;
					iResult = graphEvent.WaitForCompletion( 1000, out eventCode );
					switch (eventCode)
					{
						case EventCode.Complete:
							bDone = true;
							break;

						case EventCode.None:
							if (seeking != null)
							{
								ulong pos = seeking.GetCurrentPosition();
								ulong end = seeking.GetDuration();
								// Position 30 of duration 120 gives 25. A value is reported only
								// when it is positive and differs from the last one.
								int prog = (int)(pos * 100d / end);
								if (prog > 0 && percentage != prog)
								{
									percentage = prog;
									OnProgressChanged(prog);
								}
							}
							break;

						default:
							throw new DShowNET.DirectShowException(iResult,null);
					}
				}
				OnProgressChanged(100);
			}
			finally
			{
				// Runs on every exit, including a thrown event, so the graph is always stopped.
				graphControl.Stop();
			}
		}

		/// <summary>
		/// Both capability flags must be present; either one alone gives false.
		/// </summary>
		private static bool CanGetPositionAndDuration(IMediaSeeking seeking)
		{
			if (seeking == null)
			{
				return false;
			}
			SeekingCapabilities caps = seeking.GetCapabilities();
			
			// Can we get the total duration?
			if ((caps & SeekingCapabilities.CanGetDuration) != SeekingCapabilities.CanGetDuration)
			
			{
				return false;
			}

			// Can we get the current position?
			if ((caps & SeekingCapabilities.CanGetCurrentPos) != SeekingCapabilities.CanGetCurrentPos)
			{
				return false;
			}
			return true;
		}




		/// <summary>
		/// Expects path to be an existing compound file with an ActiveMovieGraph stream, as
		/// SaveGraphToGRF writes. The graph loads its filters and connections from that stream, and
		/// any failure is wrapped.
		/// </summary>
		public static void GraphLoadFromGRF(IGraphBuilder graph, string path)
		{
			try
			{
				lows.Info("Loading " + path + " into IGraphBuilder" );
				
				IStorage storage = DShowNET.API.StgOpenStorage(path, 0, STGM.TRANSACTED | STGM.READWRITE, 0,0);
				
				IPersistStream perpst;
				UCOMIStream stream = storage.OpenStream("ActiveMovieGraph", IntPtr.Zero, STGM.READWRITE | STGM.SHARE_EXCLUSIVE, 0);
				perpst = (IPersistStream)graph;
				perpst.Load(stream);
				Marshal.ReleaseComObject(stream);
				Marshal.ReleaseComObject(storage);
				lows.Info("Loaded .grf file");
			}
			catch(Exception ex)
			{
				throw new Exception("Failed to load .grf file into IGraphbuilder",ex);
			}
		}
		
		// Loads a graph from an XGRAPH v1.0 xml string
		private bool RelevantFilterConnectionXML(string sFilterID, XmlElement connect)
		{
			// True when the connect element names the filter as either its source or its
			// destination.
			return (connect.GetAttribute("src") == sFilterID || connect.GetAttribute("dest") == sFilterID);
		}
		/// <summary>
		/// Works in two passes over the XML. First, every filter that no connect element mentions
		/// is removed. Then each remaining filter that is never a destination is added and its
		/// downstream path is built. In the graph DVRMStoMPEG writes, only dvrms is never a
		/// destination, so the whole graph is built from it.
		/// </summary>
		public void GraphLoadFromXML(IGraphBuilder graph, string sXML)
		{
			try
			{
				lows.Info("Attepting to load IGraphBuilder from XML");
				XmlDocument  doc = new XmlDocument();
				doc.LoadXml(sXML);


				XmlNodeList filters = doc.SelectNodes("GRAPH/FILTER");
				XmlNodeList connections = doc.SelectNodes("GRAPH/connect");

				/// Remove the disconnected filters from the XML (a-la graph64)
				XmlElement xef;
				int i,ii;
				bool found;
				for (i = filters.Count - 1; i > -1;i-- )
				{
					found = false;
					xef = (filters[i] as XmlElement);
					string sFilterID = xef.GetAttribute("ID");
					for (ii = 0; ii < connections.Count; ii++)
					{
						if (!found && RelevantFilterConnectionXML(sFilterID,(connections[ii] as XmlElement)))
						{
							found = true;
							break;
						}
					}
					if (!found)
					{
						doc.DocumentElement.RemoveChild(xef);
					}
				}
				// Reselected so the second pass sees only the filters that survived removal.
				filters = doc.SelectNodes("GRAPH/FILTER");
				bool isSource;
				/// The XGRP's we use archive everything but source filters may be imported to a clean graph builder 
				/// without rec filters in place so that we need to use source filters as our starting point from which
				/// we build the graph. 
				for (i = filters.Count - 1; i > -1;i-- )
				{
					xef = (filters[i] as XmlElement);
					isSource = true;
					for (ii = 0; ii < connections.Count; ii++)
					{
						XmlElement xe = (connections[ii] as XmlElement);
						if (xe.GetAttribute("dest") == xef.GetAttribute("ID") )
						{
							isSource = false;
							break;
						}
					}
					if (isSource)
					{
						XGRAddFilter(xef,graph);
						XGRProcessFilterPath(xef, filters, connections, graph);
					} // end of if - is source
				} // end of for - filters
				lows.Info("Loaded IGraphBuilder from XML");
			}
			catch(Exception ex)
			{
				throw new Exception("Failed to load IGraphBuilder from XML",ex);
			}
		} // end of GraphLoadFromXML

		/// <summary>
		/// Adds a filter from an XmlElement <FILTER id="yadayadda" clsid="{6E6524A1-B5C9-4ec0-A342-D7FDF3E47833}"></FILTER>
		/// Expects a 'src' PARAM node as a child of xmlfilter.
		/// </summary>
		private IBaseFilter XGRAddFilter(XmlElement xmlfilter, IGraphBuilder graph)
		{
			// Filters are keyed by their ID, and one already in the graph is returned as it is. A
			// filter reached by several paths, such as a muxer fed by decypt1 and decypt2, is
			// therefore created once, and its files are set only at creation. An empty src value
			// falls back to InputFile.
			XmlElement param = null;
			string sFileName;
			IBaseFilter filter = null;
			string id = xmlfilter.GetAttribute("ID");
			graph.FindFilterByName(id, out filter);
			if (filter == null)
			{
				filter = (IBaseFilter) lows.CoCreateInstance(xmlfilter.GetAttribute("clsid"),id);
				graph.AddFilter(filter, id);
				param = (xmlfilter.SelectSingleNode("PARAM[@name='src']") as XmlElement);
				if (param != null)
				{
					sFileName = param.GetAttribute("value").Trim();
					if (sFileName.Length == 0)
					{
						sFileName = m_InputFile;
					}
					SetFilterInputFile(filter, sFileName);
				}
				SetFilterOutputFile(filter);
			}
			return filter;
		} // end of AddFilter

		/// <summary>
		/// Works depth first: for each connect leaving this filter, adds the destination, joins the
		/// named pins without a media check and recurses into it. A filter reached twice is walked
		/// twice; on the second walk its links already exist, and the non-checking Connect treats
		/// them as made. Errors are wrapped with the filter ID at every level of the recursion.
		/// </summary>
		private void XGRProcessFilterPath(XmlElement xmlfilter, XmlNodeList filters, XmlNodeList connections, IGraphBuilder graph)
		{
			try
			{
				lows.Info("Processing XML graph path");
				int i,ii;
				XmlElement cons;
				string sDestination;
				string sSearchID = xmlfilter.GetAttribute("ID");
				for (i = 0; i < connections.Count; i++)
				{
					cons = (connections[i] as XmlElement);
					if (cons.GetAttribute("src") == sSearchID)
					{
						sDestination = cons.GetAttribute("dest");
						for (ii = 0; ii < filters.Count; ii++)
						{
							XmlElement xef = (filters[ii] as XmlElement);
							if (xef.GetAttribute("ID") == sDestination)
							{
								XGRAddFilter(xef,graph);
								Connect(graph,sSearchID,cons.GetAttribute("srcpin"),sDestination, cons.GetAttribute("destpin"), false);
								XGRProcessFilterPath(xef, filters, connections, graph);
							} // end of if - ids match
						} // end of for - filters
					} // end of if - connection src matches src
				} // end of for - connections
			}
			catch(Exception ex)
			{
				throw new Exception("Failed to process a filter path for " + xmlfilter.GetAttribute("ID"),ex);
			}
		} // end of GraphProcessFilterPath
	}
}
