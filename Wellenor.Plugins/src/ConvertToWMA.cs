/*
 * Converts an input media file to a Windows Media file by building a DirectShow graph in DoWork.
 * The graph has a source filter for the input and a WM ASF writer, which is configured from the
 * text of a profile file and pointed at the output path. Each source pin that offers an audio
 * media type is rendered into the graph, and the base class's RunGraph then runs it with
 * CompleteBehaviour.Stop. The constructor checks that the input and profile files exist before
 * storing the profile path. Every COM object obtained is added to one DisposalCleanup scope that
 * spans the whole conversion.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using DirectShowLib;
using Wellenor.Common;

using WindowsMediaLib;

namespace Wellenor.Plugins {
    public class ConvertToWMA : pConverter {
        private string _prx;

        private Guid _audioDecoder = new Guid("4A2286E0-7BEF-11CE-9BD9-0000E202599C");

        public ConvertToWMA(string inputFile, string outputFile, string PrxFilePath)
            : base(inputFile, outputFile) {
            // These checks run after the base constructor has received the paths. A missing file
            // ends construction with a FileNotFoundException that names that path.
            if (!System.IO.File.Exists(inputFile)) {
                throw new FileNotFoundException("File not found", inputFile);
            }

            if (!System.IO.File.Exists(PrxFilePath)) {
                throw new FileNotFoundException("File not found", PrxFilePath);
            }

            _prx = PrxFilePath;
        }

        protected override object DoWork() {
            try {
                // dc is disposed when this using block exits, on success or on an exception. Each
                // COM object below is added to it as soon as it is obtained.
                using (DisposalCleanup dc = new DisposalCleanup()) {
                    IGraphBuilder graphBuilder = (IGraphBuilder)new FilterGraph();
                    dc.Add(graphBuilder);

                    // DsROTEntry registers the graph in the Running Object Table, so graph-listing
                    // tools can inspect it while it runs.
                    DsROTEntry pEntry = new DsROTEntry(graphBuilder);
                    dc.Add(pEntry);

                    IBaseFilter pSrcFilter = null;

                    // DsError.ThrowExceptionForHR turns a failing HRESULT into an exception, which
                    // the outer catch wraps. Success codes pass through.
                    int hr = graphBuilder.AddSourceFilter(base.InputFilePath, "Source", out pSrcFilter);
                    DsError.ThrowExceptionForHR(hr);

                    dc.Add(pSrcFilter);

                    IBaseFilter wmWriter = (IBaseFilter)new WMAsfWriter();
                    dc.Add(wmWriter);

                    hr = graphBuilder.AddFilter(wmWriter, "WMASFWRITER");
                    DsError.ThrowExceptionForHR(hr);

                    // The writer's inputs are defined by its profile, so the writer is configured
                    // before any source pin is rendered toward it.
                    IConfigAsfWriter iConfig = wmWriter as IConfigAsfWriter;

                    IWMProfile profile = null;
                    // The profile file is read whole as text and passed to LoadProfileByData. The
                    // profile manager and the loaded profile stay in dc until the graph has run.
                    using (StreamReader file = new StreamReader(System.IO.File.OpenRead(_prx))) {
                        string profileData = file.ReadToEnd();

                        IWMProfileManager manager;
                        hr = WMUtils.WMCreateProfileManager(out manager);
                        DsError.ThrowExceptionForHR(hr);
                        dc.Add(manager);

                        manager.LoadProfileByData(profileData, out profile);
                        dc.Add(profile);

                        hr = iConfig.ConfigureFilterUsingProfile(profile);
                        DsError.ThrowExceptionForHR(hr);
                    }

                    hr = (wmWriter as IFileSinkFilter).SetFileName(base.OutputFilePath, null);
                    DsError.ThrowExceptionForHR(hr);

                    IPin[] pins = new IPin[1];
                    int fetched = 0;

                    IEnumPins enumPins;

                    pSrcFilter.EnumPins(out enumPins);
                    dc.Add(enumPins);

                    enumPins.Reset();

                    // Next writes the number of pins it returned into this four-byte CoTaskMem
                    // block. The finally block frees it whether or not Next fails.
                    IntPtr fetchedPins = Marshal.AllocCoTaskMem(sizeof(int));
                    try {
                        hr = enumPins.Next(1, pins, fetchedPins);
                        DsError.ThrowExceptionForHR(hr);

                        fetched = Marshal.ReadInt32(fetchedPins);
                    }
                    finally {
                        Marshal.FreeCoTaskMem(fetchedPins);
                    }

                    // Pins are fetched one at a time. The loop ends when Next reports zero
                    // fetched, and the end of the enumeration returns a success code, so it does
                    // not throw.
                    while (fetched != 0) {
                        IPin pin = pins[0];
                        dc.Add(pin);

                        int i = 0;
                        bool rendered = false;
                        IEnumMediaTypes enumMedia;
                        pin.EnumMediaTypes(out enumMedia);
                        dc.Add(enumMedia);

                        AMMediaType[] audioTypeInfo = new AMMediaType[1];

                        IntPtr fetchedTypes = Marshal.AllocCoTaskMem(sizeof(int));
                        try {
                            hr = enumMedia.Next(1, audioTypeInfo, fetchedTypes);
                            DsError.ThrowExceptionForHR(hr);

                            i = Marshal.ReadInt32(fetchedTypes);
                        }
                        finally {
                            Marshal.FreeCoTaskMem(fetchedTypes);
                        }

                        // Every media type of each pin is examined, and a pin offering audio is
                        // rendered once, however many audio types it lists.
                        while (i != 0) {
                            AMMediaType mt = audioTypeInfo[0];
                            if (!rendered && mt.majorType == MediaType.Audio) {
                                hr = graphBuilder.Render(pin);
                                DsError.ThrowExceptionForHR(hr);
                                rendered = true;
                            }

                            // Every media type returned by Next is freed after inspection, whether
                            // or not it is audio.
                            DsUtils.FreeAMMediaType(mt);


                            fetchedTypes = Marshal.AllocCoTaskMem(sizeof(int));
                            try {
                                hr = enumMedia.Next(1, audioTypeInfo, fetchedTypes);
                                DsError.ThrowExceptionForHR(hr);

                                i = Marshal.ReadInt32(fetchedTypes);
                            }
                            finally {
                                Marshal.FreeCoTaskMem(fetchedTypes);
                            }
                        }

                        // The same count-buffer pattern fetches the next pin. Pins that list no
                        // audio type are left unconnected.
                        fetchedPins = Marshal.AllocCoTaskMem(sizeof(int));
                        try {
                            hr = enumPins.Next(1, pins, fetchedPins);
                            DsError.ThrowExceptionForHR(hr);

                            fetched = Marshal.ReadInt32(fetchedPins);
                        }
                        finally {
                            Marshal.FreeCoTaskMem(fetchedPins);
                        }
                    }

                    // RunGraph is called inside the using block, so every object added to dc is
                    // still held while the graph runs.
                    base.RunGraph(graphBuilder, wmWriter, CompleteBehaviour.Stop);
                }
            }
            catch (Exception e) {
                // Any exception from building or running the graph is rethrown with the message
                // "Error in Do Work", keeping the original as InnerException. A normal run returns
                // null.
                throw new Exception("Error in Do Work", e);
            }

            return null;
        }
    }
}
