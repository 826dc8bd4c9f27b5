/*
 * Splits or remuxes the streams of a DVR-MS recording into MPEG files by building and running a
 * DirectShow filter graph. The constructor rejects inputs that are missing or not .dvr-ms. DoWork
 * adds the recording as a source filter and walks its output pins one by one, and each pin's first
 * media type decides the stream type, with a DTFilter inserted in front when the stream is
 * encrypted. Depending on JoinMpegStreams, the recognized streams either feed one shared muxer and
 * file sink or each get a sink file of their own. The COM objects go into a DisposalCleanup so
 * they are released when DoWork leaves.
 */
using System;
using System.IO;

using System.Runtime.InteropServices;

using Wellenor.Common;

using DirectShowLib;
using DirectShowLib.Utils;

namespace Wellenor.Plugins
{
    public class MpegConverter : pConverter
    {
		/// <summary>
		/// Class ID of the filter used as the file sink; it is cast to IFileSinkFilter wherever it
		/// is added.
		/// </summary>
		private Guid _dumpGuid = new Guid(@"3E8868CB-5FE8-402C-AA90-CB1AC6AE3240");
		/// <summary>
		/// When set, video streams are typed mpg and routed through the muxer instead of being
		/// written as mpv.
		/// </summary>
		private bool _muxMp2 = false;
		/// <summary>
		/// When set, all recognized streams go into one muxer writing to OutputFilePath; otherwise
		/// each stream gets its own file.
		/// </summary>
		private bool _joinMpgStreams = false;
		public bool MuxMp2
		{
			get
			{
				return _muxMp2;
			}
			set
			{
				_muxMp2 = value;
			}
		}
		public bool JoinMpegStreams
		{
			get
			{
				return _joinMpgStreams;
			}
			set
			{
				_joinMpgStreams = value;
			}
		}

		public MpegConverter(string inputFile, string outputFile)
			: base(inputFile, outputFile)
		{
			// Both checks run before any graph is built, and the extension test ignores letter
			// case.
			if (!System.IO.File.Exists(inputFile))
			{
				throw new FileNotFoundException("File not found", inputFile);
			}
			if (System.IO.Path.GetExtension(inputFile).ToLower() != ".dvr-ms")
			{
				throw new FileLoadException("File must be a dvr-ms", inputFile);
			}

		}
		protected override object DoWork()
		{
			try
			{
				using (DisposalCleanup dc = new DisposalCleanup())
				{
					IBaseFilter mpg2dmx = null;
					IBaseFilter dump = null;

					IFilterGraph graph = (IFilterGraph)new FilterGraph();
					dc.Add(graph);
					IGraphBuilder graphBuilder = (IGraphBuilder)graph;
					DsROTEntry rot = null;
					// Registers the graph in the running object table while it is built and run;
					// the finally block removes it.
					rot = new DsROTEntry(graph);

					try
					{
						IBaseFilter dvrSourceFilter;
						int hr = graphBuilder.AddSourceFilter(InputFilePath, null, out dvrSourceFilter);
						DsError.ThrowExceptionForHR(hr);
						dc.Add(dvrSourceFilter);

						IEnumPins dvrPins;
						hr = dvrSourceFilter.EnumPins(out dvrPins);
						DsError.ThrowExceptionForHR(hr);
						dc.Add(dvrPins);

						IPin[] dvrPin = new IPin[1];
						// Pins are taken one at a time, and the loop ends when Next leaves the
						// slot null.
						dvrPins.Next(1, dvrPin, IntPtr.Zero);

						// count is the 1-based pin index. It builds the source pin names "DVR Out
						// - 1", "DVR Out - 2" and so on, as well as unique filter names.
						int count = 0;
						while (dvrPin[0] != null)
						{
							dc.Add(dvrPin[0]);
							count++;
							IBaseFilter dtfFilter = null;

							//Find out what type of stream we are dealing with
							IEnumMediaTypes mediaTypes;
							hr = dvrPin[0].EnumMediaTypes(out mediaTypes);
							DsError.ThrowExceptionForHR(hr);
							dc.Add(mediaTypes);

							AMMediaType[] mediaType = new AMMediaType[1];
							try
							{
								StreamType streamType = StreamType.unassigned;
								//Retrieve first media type on the pin
								hr = mediaTypes.Next(1, mediaType, IntPtr.Zero);
								DsError.ThrowExceptionForHR(hr);

								string formatType = mediaType[0].formatType.ToString().ToLower();

								bool protectedStream = false;

								//This is an encrypted stream.  Load in a DTFilter
								//to handle decrypting the stream
								if (formatType == "c4c4c4d1-0049-4e2b-98fb-9537f6ce516d")
								{

									protectedStream = true;

									dtfFilter = (IBaseFilter)new DTFilter();
									dc.Add(dtfFilter);

									string s_DTName = string.Format("decrypt{0}", count);
									hr = graphBuilder.AddFilter(dtfFilter, s_DTName);
									DsError.ThrowExceptionForHR(hr);

									// The source pin is connected to the decrypting filter, whose
									// output pin then supplies the format type used below.
									Connect(graphBuilder, dvrSourceFilter, string.Format("DVR Out - {0}", count), dtfFilter, "In(Enc/Tag)");

									//Get the decrypted output pin and reset the format type
									IPin dtfOutPin;
									hr = dtfFilter.FindPin("Out", out dtfOutPin);
									DsError.ThrowExceptionForHR(hr);
									dc.Add(dtfOutPin);

									IEnumMediaTypes mediaTypes2;
									hr = dtfOutPin.EnumMediaTypes(out mediaTypes2);
									DsError.ThrowExceptionForHR(hr);
									dc.Add(mediaTypes2);

									AMMediaType[] mediaType2 = new AMMediaType[1];
									try
									{
										mediaTypes2.Next(1, mediaType2, IntPtr.Zero);
									}
									finally
									{
										DsUtils.FreeAMMediaType(mediaType2[0]);
									}

									formatType = mediaType2[0].formatType.ToString().ToLower();
								}
								else
								{
									protectedStream = false;
								}

								// Format types not listed leave the stream unassigned, so that pin
								// is skipped and nothing is connected to it.
								switch (formatType)
								{
									case "05589f81-c356-11ce-bf01-00aa0055595a":
										streamType = StreamType.mpa;
										break;
									case "0f6417d6-c318-11d0-a43f-00a0c9223196":
										streamType = StreamType.captions;
										break;
									case "e06d80e3-db46-11cf-b4d1-00805f6cbbea":
										if (MuxMp2)
										{
											streamType = StreamType.mpg;
										}
										else
										{
											streamType = StreamType.mpv;
										}
										break;
								}

								if (streamType != StreamType.unassigned)
								{
									if (JoinMpegStreams)
									{
										// The sink and the muxer are created once, on the first
										// recognized stream, and shared by every later stream; the
										// muxer's output is connected to the sink right away.
										if (dump == null)
										{
											dump = FilterGraphTools.AddFilterFromClsid(graphBuilder, _dumpGuid, string.Format("dump{0}", count));
											dc.Add(dump);
											IFileSinkFilter dumpSink = (IFileSinkFilter)dump;
											dumpSink.SetFileName(OutputFilePath, null);
										}

										//Add and connect mpeg2dmx to dump filter
										if (mpg2dmx == null)
										{
											mpg2dmx = FilterGraphTools.AddFilterFromClsid(graphBuilder, new Guid(@"6770E328-9B73-40C5-91E6-E2F321AEDE57"), "muxer");
											dc.Add(mpg2dmx);
											Connect(graphBuilder, mpg2dmx, "Output", dump, "Input");
										}

										// Video goes to the muxer's video input and MPEG audio to
										// its audio input. Each comes from the decrypting filter
										// when the stream was protected, otherwise straight from
										// the source pin.
										if (streamType == StreamType.mpg || streamType == StreamType.mpv)
										{
											//local variable protectedStream set to true above if media type is encryped
											if (protectedStream)
											{
												Connect(graphBuilder, dtfFilter, "Out", mpg2dmx, "Video In");
											}
											else
											{
												Connect(graphBuilder, dvrSourceFilter, string.Format("DVR Out - {0}", count), mpg2dmx, "Video In");
											}
										}
										else if (streamType == StreamType.mpa)
										{
											//local variable protectedStream set to true above if media type is encryped
											if (protectedStream)
											{
												Connect(graphBuilder, dtfFilter, "Out", mpg2dmx, "Audio In");
											}
											else
											{
												Connect(graphBuilder, dvrSourceFilter, string.Format("DVR Out - {0}", count), mpg2dmx, "Audio In");
											}
										}
									}
									else
									{
										// Each stream gets its own sink, named after the output
										// path with the stream type as its extension; an mpa
										// stream, for example, writes to a file ending in mpa.
										dump = FilterGraphTools.AddFilterFromClsid(graphBuilder, _dumpGuid, string.Format("dump{0}", count));
										dc.Add(dump);
										IFileSinkFilter dumpSink = (IFileSinkFilter)dump;
										dumpSink.SetFileName(BaseAction.ChangeFileExtension(OutputFilePath, System.Enum.GetName(typeof(StreamType), streamType)), null);

										// An mpg stream passes through the muxer first, and a
										// muxer created earlier in this loop is reused.
										if (streamType == StreamType.mpg)
										{
											if (mpg2dmx == null)
											{
												mpg2dmx = FilterGraphTools.AddFilterFromClsid(graphBuilder, new Guid(@"6770E328-9B73-40C5-91E6-E2F321AEDE57"), "muxer");
												dc.Add(mpg2dmx);
											}

											if (protectedStream)
											{
												Connect(graphBuilder, dtfFilter, "Out", mpg2dmx, "Video In");
											}
											else
											{
												Connect(graphBuilder, dvrSourceFilter, string.Format("DVR Out - {0}", count), mpg2dmx, "Video In");
											}
											Connect(graphBuilder, mpg2dmx, "Output", dump, "Input");
										}
										else
										{
											// Other stream types are written to their sink
											// unchanged, from the decrypting filter or the source
											// pin.
											if (protectedStream)
											{
												Connect(graphBuilder, dtfFilter, "Out", dump, "Input");
											}
											else
											{
												Connect(graphBuilder, dvrSourceFilter, string.Format("DVR Out - {0}", count), dump, "Input");
											}
										}

									}
								}
							}
							finally
							{
								// Frees the media type structure on every path, including
								// exceptions from the connections above.
								DsUtils.FreeAMMediaType(mediaType[0]);
							}
							dvrPins.Next(1, dvrPin, IntPtr.Zero);
						}
						// Runs the graph only after every pin has been handled, with
						// ExitApplication as the completion behaviour.
						RunGraph(graphBuilder, Wellenor.Common.CompleteBehaviour.ExitApplication);
					}
					finally
					{
						if (rot != null)
						{
							rot.Dispose();
						}
					}
				}
			}
			catch(Exception ex)
			{
				// Any failure is rethrown wrapped, with its message prefixed and the original kept
				// as the inner exception.
				throw new Exception(string.Format("Error in Do Work - {0}",ex.Message), ex);
			}
			return null;
		}
    }
}
