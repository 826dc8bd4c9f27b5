/*
 * Hand-builds a DirectShow graph that reads an MPEG-2 file, splits it with a demultiplexer,
 * decodes video and audio, and feeds both into a Windows Media ASF writer that writes to
 * OutputFilePath. The demultiplexer and decoders are created from class ID fields. An optional
 * .prx profile configures the writer before its inputs are connected. Each filter and profile
 * object is registered with DisposalCleanup, and RunGraph is then called.
 */
using System;
using Toub.MediaCenter.Dvrms.Conversion;
using Toub.MediaCenter.Dvrms.DirectShow;
using Toub.MediaCenter.Dvrms.Utilities;

namespace Wellenor.Plugins 
{
	public class MPEG2WMVConverter: Converter
	{
		private Guid _dumpGuid;
		private Guid _demuxGuid;
		private Guid _videoDecoder;
		private Guid _audioDecoder;
		private string _prx = null;


		protected override object DoWork()
		{
			object gb = ClassId.CoCreateInstance(ClassId.FilterGraph);
			DisposalCleanup.Add(gb);
			IGraphBuilder graphBuilder = (IGraphBuilder)gb;

			// The next Connect call depends on the source filter's output pin being named
			// "Output".
			IBaseFilter file = graphBuilder.AddSourceFilter(this.InputFilePath,null);
			DisposalCleanup.Add(file);

			IBaseFilter demuxer = (IBaseFilter)ClassId.CoCreateInstance(_demuxGuid);
			DisposalCleanup.Add(demuxer);
			graphBuilder.AddFilter(demuxer,"demuxer");
			Connect(graphBuilder,file,"Output",demuxer,"MPEG-2 Stream"); // file => demuxer

			IBaseFilter video = (IBaseFilter)ClassId.CoCreateInstance(_videoDecoder);
			DisposalCleanup.Add(video);
			graphBuilder.AddFilter(video,"video");
			Connect(graphBuilder,demuxer,"Video",video,"Video Input"); // demuxer => video
			
			IBaseFilter audio = (IBaseFilter)ClassId.CoCreateInstance(_audioDecoder);
			DisposalCleanup.Add(audio);
			graphBuilder.AddFilter(audio,"audio");
			// Audio is connected by Shared.Connect rather than by pin names. A failed connection
			// is only logged, and the method keeps building the graph.
			if (!Shared.Connect((Wellenor.Common.IGraphBuilder)graphBuilder,(Wellenor.Common.IBaseFilter)demuxer,(Wellenor.Common.IBaseFilter)audio))
			{
				Wellenor.Common.lows.Info("connect problem");
			}	

			IBaseFilter asfWriter = (IBaseFilter)ClassId.CoCreateInstance(ClassId.WMAsfWriter);
			DisposalCleanup.Add(asfWriter);	
			graphBuilder.AddFilter(asfWriter,null);
			IFileSinkFilter sink = (IFileSinkFilter)asfWriter;
			sink.SetFileName(this.OutputFilePath,null);
			// A null, empty or whitespace-only _prx skips profile loading, so the writer is not
			// configured here.
			if ((_prx != null) && (_prx.Trim().Length >0))
			{
				string prxData;
				// The whole file is read as text because LoadProfileByData takes the profile XML
				// as a string.
				using (System.IO.StreamReader reader = new System.IO.StreamReader(System.IO.File.OpenRead(_prx)))
				{
					prxData = reader.ReadToEnd();
					reader.Close();
				}
				//Get profile manager
				IWMProfileManager profileManager = ProfileManager.CreateInstance();
				DisposalCleanup.Add(profileManager);
				//Load profile
				IntPtr pProfile = profileManager.LoadProfileByData(prxData);
				DisposalCleanup.Add(pProfile);
				//Get config
				IConfigAsfWriter2 config = (IConfigAsfWriter2)asfWriter;
				//Configure the filter with the profile
				config.ConfigureFilterUsingProfile(pProfile);
			}
			// These connections come after the profile is applied because the ASF writer's input
			// pins, such as "Video Input 01" and "Audio Input 01", follow its configured profile.
			Connect(graphBuilder,video,"Video Output",asfWriter,"Video Input 01"); // video => asfWriter
			Connect(graphBuilder,audio,"Out",asfWriter,"Audio Input 01"); // audio => asfWriter

			RunGraph(graphBuilder);

			return null;
		}


	}
}
