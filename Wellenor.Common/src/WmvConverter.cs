using System;
using System.IO;
using DirectShowLib;
using WindowsMediaLib;

namespace Wellenor.Common
{
    /// <summary>
    /// Converts a recording (.dvr-ms) to a .wmv file: the graph plays the recording into the WM ASF
    /// Writer, which encodes it as the Windows Media profile in ProfilePath (.prx) says.
    /// </summary>
    public class WmvConverter : FileConverter
    {
        private string _profilePath;

        public WmvConverter(string inputFile, string outputFile)
            : base(inputFile, outputFile)
        {
        }

        /// <summary>The .prx file that holds the Windows Media profile (XML).</summary>
        public string ProfilePath
        {
            get { return _profilePath; }
            set { _profilePath = value; }
        }

        protected override object DoWork()
        {
            if (_profilePath == null)
            {
                throw new InvalidOperationException("ProfilePath must name a .prx profile.");
            }
            string profileData = File.ReadAllText(_profilePath);

            IGraphBuilder graph = (IGraphBuilder)new FilterGraph();
            DisposalCleanup.Add(graph);

            IBaseFilter source;
            int hr = graph.AddSourceFilter(InputFilePath, "Source", out source);
            DsError.ThrowExceptionForHR(hr);
            DisposalCleanup.Add(source);

            IBaseFilter writer = (IBaseFilter)new WMAsfWriter();
            DisposalCleanup.Add(writer);
            hr = graph.AddFilter(writer, "WM ASF Writer");
            DsError.ThrowExceptionForHR(hr);

            // The profile decides the writer's input pins, so it comes before any connection.
            IWMProfileManager manager;
            hr = WMUtils.WMCreateProfileManager(out manager);
            DsError.ThrowExceptionForHR(hr);
            DisposalCleanup.Add(manager);

            IWMProfile profile;
            manager.LoadProfileByData(profileData, out profile);
            DisposalCleanup.Add(profile);

            hr = ((IConfigAsfWriter)writer).ConfigureFilterUsingProfile(profile);
            DsError.ThrowExceptionForHR(hr);

            hr = ((IFileSinkFilter)writer).SetFileName(OutputFilePath, null);
            DsError.ThrowExceptionForHR(hr);

            // Each output of the recording is rendered; the graph adds the decoders between it and
            // the writer. A stream that the profile has no input for (captions) stays unconnected.
            IEnumPins pins;
            hr = source.EnumPins(out pins);
            DsError.ThrowExceptionForHR(hr);
            DisposalCleanup.Add(pins);

            int rendered = 0;
            IPin[] pin = new IPin[1];
            while (pins.Next(1, pin, IntPtr.Zero) == 0 && pin[0] != null)
            {
                DisposalCleanup.Add(pin[0]);
                if (graph.Render(pin[0]) >= 0)
                {
                    rendered++;
                }
            }
            if (rendered == 0)
            {
                throw new InvalidOperationException(string.Format("No stream of {0} could be connected to the WM ASF Writer.", InputFilePath));
            }

            RunGraph(graph, writer, CompleteBehaviour.Stop);
            return null;
        }
    }
}
