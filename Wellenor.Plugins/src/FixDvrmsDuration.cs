/*
 * Compares a dvr-ms file's reported duration with its recording times. When they differ by more
 * than an allowed percentage, it writes a remuxed copy through a stream buffer recorder. Process
 * reads three ASF attributes from the input file and returns early when the variance is within
 * tolerance. Otherwise it renders every source pin into a stream buffer sink and points the buffer
 * at the output directory through a temporary registry key. It then creates a content recorder at
 * the output path, copies the metadata and hands control to RunGraph. The key is removed in a
 * finally block, and any exception is logged with Success set to false.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Wellenor.Common;
using System.Collections.Generic;
using babgVant.DvrmsToolbox.Shared;
using Microsoft.Win32;
using DirectShowLib;
using DirectShowLib.SBE;


namespace Wellenor.Plugins {
    // dvr-ms files can report an incorrect duration - remuxing the file through the stream buffer corrects it
    [Serializable]
    public class FixDvrmsDuration : BaseAction {
        private string _inputFile = "InputFile";
        private string _outputFile = "OutputFile";
        /// <summary>
        /// The allowed variance is a whole percentage. The setter parses text with Convert.ToInt32,
        /// so setting a non-numeric value throws.
        /// </summary>
        private int _allowedVariance = 1;
        /// <summary>
        /// With FailIfOk true, which is the default, a file already within tolerance ends the step
        /// with Success false and no output written.
        /// </summary>
        private bool _failIfOK = true;
        private Boolean _showStatus;

        [PluginConfigure(ConfigType.ContextFile)]
        public string InputFile {
            get { return _inputFile; }
            set { _inputFile = value; }
        }

        [PluginConfigure(ConfigType.ContextFile)]
        public string OutputFile {
            get { return _outputFile; }
            set { _outputFile = value; }
        }

        [PluginConfigure("Allowed Variance", ConfigType.Numeric)]
        public string AllowedVariance {
            get { return _allowedVariance.ToString(); }
            set { _allowedVariance = Convert.ToInt32(value); }
        }

        [PluginConfigure("Fail if OK")]
        public bool FailIfOk {
            get { return _failIfOK; }
            set { _failIfOK = value; }
        }

        [PluginConfigure("Show Status")]
        public bool ShowStatus {
            get { return _showStatus; }
            set { _showStatus = value; }
        }

        public override void Process() {
            string inputFile = (string)Context[InputFile];
            string outputFile = (string)Context[OutputFile];
            IntPtr hkey = NativeMethods.HKEY_CURRENT_USER;
            IntPtr pHKEY = IntPtr.Zero;
            int hr = 0;

            // A new GUID for each call gives every Process run its own subkey under
            // HKCU\Software\SBERender, so concurrent runs do not share stream buffer settings.
            string subKey = string.Format(@"Software\SBERender\{0}", Guid.NewGuid().ToString());

            try {
                if (!File.Exists(inputFile)) {
                    lows.Info("{0} does not exist", inputFile);
                    Success = false;
                    return;
                }

                // If any of the three attributes is absent, the dictionary indexer throws
                // KeyNotFoundException, which the outer catch logs as a failure.
                AsfParse parser = new AsfParse(inputFile, true);
                Dictionary<string, AsfMetadataItem> attributes = parser.GetAttributes();
                AsfMetadataItem itemEnd = attributes["WM/WMRVEndTime"];
                AsfMetadataItem itemStart = attributes["WM/WMRVEncodeTime"];
                AsfMetadataItem item = attributes["Duration"];

                // Totally weird - what looks like nanoseconds in the asf is stored as a double
                Int64 videoDuration = Convert.ToInt64(itemEnd.Value) - Convert.ToInt64(itemStart.Value);
                // Both values are reinterpreted as doubles from their bit patterns and divided.
                // The variance is how far that ratio falls below 1, as a percentage. A ratio of
                // 0.97 gives 100 - 97 = 3, which exceeds the default allowance of 1 and leads to a
                // remux. A ratio of 1.004 gives -0.4, which counts as within tolerance.
                double duration = BitConverter.Int64BitsToDouble(Convert.ToInt64(item.Value));
                double correctDuration = duration / BitConverter.Int64BitsToDouble(videoDuration);
                double variance = 100 - (correctDuration * 100);

                lows.Info("Reported Duration = {0} Correct Duration = {1} Variance = {2:##.##}%", Convert.ToUInt64(item.Value), videoDuration, variance);

                // A variance exactly equal to the allowance counts as within. That branch returns
                // before any graph or registry key is created.
                if (variance > _allowedVariance) {
                    lows.Info("Duration is not within allowed variance");
                } else {
                    lows.Info("Duration is within allowed variance");
                    Success = (_failIfOK) ? false : true;
                    return;
                }

                // This try has only a finally, so the temporary registry key is removed before an
                // exception reaches the outer catch.
                try {
                    using (DisposalCleanup dcg = new DisposalCleanup()) {
                        //  Create dvrms -> wmv graph if we got this far
                        IGraphBuilder graphBuilder = (IGraphBuilder)new FilterGraph();
                        dcg.Add(graphBuilder);

                        // The sink is added to the graph before the source pins are rendered, so
                        // Render can use it as the downstream end of each stream.
                        IStreamBufferSink3 sbeSink = (IStreamBufferSink3)new StreamBufferSink();
                        dcg.Add(sbeSink);

                        hr = graphBuilder.AddFilter((IBaseFilter)sbeSink, "SBE Sink");
                        DsError.ThrowExceptionForHR(hr);

                        IBaseFilter sourceFilter;
                        hr = graphBuilder.AddSourceFilter(inputFile, "Source", out sourceFilter);
                        dcg.Add(sourceFilter);
                        DsError.ThrowExceptionForHR(hr);

                        IPin[] pins = new IPin[1];
                        int fetched = 0;

                        IEnumPins enumPins;

                        sourceFilter.EnumPins(out enumPins);
                        dcg.Add(enumPins);

                        enumPins.Reset();

                        IntPtr fetchedPins = Marshal.AllocCoTaskMem(4);
                        try {
                            hr = enumPins.Next(1, pins, fetchedPins);
                            DsError.ThrowExceptionForHR(hr);

                            fetched = Marshal.ReadInt32(fetchedPins);
                        } finally {
                            Marshal.FreeCoTaskMem(fetchedPins);
                        }

                        while (fetched != 0) {
                            IPin pin = pins[0];
                            dcg.Add(pin);
                            graphBuilder.Render(pin);

                            fetchedPins = Marshal.AllocCoTaskMem(4);
                            try {
                                hr = enumPins.Next(1, pins, fetchedPins);
                                DsError.ThrowExceptionForHR(hr);

                                fetched = Marshal.ReadInt32(fetchedPins);
                            } finally {
                                Marshal.FreeCoTaskMem(fetchedPins);
                            }
                        }

                        IStreamBufferConfigure2 streamBufferConfig2 = (IStreamBufferConfigure2)new StreamBufferConfig();
                        dcg.Add(streamBufferConfig2);

                        IStreamBufferInitialize streamBufferInit = streamBufferConfig2 as IStreamBufferInitialize;

                        //  Create a temp registry key for use by the SBE objects - nuke it later
                        RegistryKey registryKey = Registry.CurrentUser.CreateSubKey(subKey, RegistryKeyPermissionCheck.ReadWriteSubTree);
                        // The subkey is only created here and closed at once. The native handle
                        // the SBE objects need comes from RegOpenKeyEx next.
                        registryKey.Close();

                        //  Fetch the IntPtr to the registry key
                        int result = NativeMethods.RegOpenKeyEx(hkey, subKey, 0, 0x20001, out pHKEY);
                        if (result != 0) {
                            Marshal.ThrowExceptionForHR(result);
                        }

                        // Set the SBE Settings Registry Key - Default Temp
                        hr = streamBufferInit.SetHKEY(pHKEY);
                        DsError.ThrowExceptionForHR(hr);

                        //  Tell configuration which directory to use
                        hr = streamBufferConfig2.SetDirectory(Path.GetDirectoryName(outputFile));
                        DsError.ThrowExceptionForHR(hr);

                        // IStreamBufferConfigure3 is used only when the OS major version is 6 or
                        // higher. On earlier versions the namespace is left unset.
                        if (Environment.OSVersion.Version.Major >= 6) {
                            // Set default namespace
                            hr = ((IStreamBufferConfigure3)streamBufferConfig2).SetNamespace(null);
                            DsError.ThrowExceptionForHR(hr);
                        }

                        //  Set the Recording Registry Key
                        IStreamBufferInitialize streamBufferSinkInit = sbeSink as IStreamBufferInitialize;
                        // The sink receives the same temporary key as the configuration object.
                        hr = streamBufferSinkInit.SetHKEY(pHKEY);

                        //  Lock down configuration profile
                        hr = sbeSink.LockProfile(Path.Combine(Path.GetDirectoryName(outputFile), string.Format(@"{0}.sbe", Path.GetFileNameWithoutExtension(outputFile))));
                        DsError.ThrowExceptionForHR(hr);

                        // The profile is locked to a .sbe path beside the output:
                        // C:\out\show.dvr-ms gives C:\out\show.sbe. Any existing output file is
                        // removed before CreateRecorder creates it.
                        if (File.Exists(outputFile)) {
                            File.Delete(outputFile);
                        }

                        object obj;
                        hr = sbeSink.CreateRecorder(outputFile, RecordingType.Content, out obj);
                        dcg.Add(obj);
                        DsError.ThrowExceptionForHR(hr);

                        // Transfer metadata from dvrms
                        using (DvrmsMetadataEditor editorSrc = new DvrmsMetadataEditor(inputFile)) {
                            DvrmsMetadataEditor editor = new DvrmsMetadataEditor(obj);
                            editor.CopyMetadataFromSource(editorSrc, false, false);
                        }

                        IStreamBufferRecordControl recordControl = obj as IStreamBufferRecordControl;

                        long i = 0;
                        hr = recordControl.Start(ref i);
                        DsError.ThrowExceptionForHR(hr);

                        // Synchronize the clocks
                        hr = graphBuilder.SetDefaultSyncSource();
                        DsError.ThrowExceptionForHR(hr);

                        // Before the graph runs, the recorder has already been started and the
                        // default sync source set. sourceFilter is passed as the filter that
                        // RunGraph queries for progress.
                        RunGraph(graphBuilder, sourceFilter, recordControl, _showStatus);
                    }
                } finally {
                    // The native key handle is closed only if RegOpenKeyEx set it. Deleting the
                    // subtree is attempted in every case, and any error it raises is swallowed, so
                    // it cannot replace an exception already in flight.
                    if (pHKEY != IntPtr.Zero) {
                        NativeMethods.RegCloseKey(pHKEY);
                    }

                    try {
                        Registry.CurrentUser.DeleteSubKeyTree(subKey);
                    } catch {
                    }
                }

                lows.Info("Finished streaming {0} -> {1}", inputFile, outputFile);

                Success = true;
            } catch (Exception ex) {
                Success = false;
                lows.Info("Error in CorrectDvrmsDuration: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Returns true only when seeking is non-null and its capabilities include both
        /// CanGetCurrentPos and CanGetDuration. Each flag is tested by masking, so other capability
        /// bits do not affect the result.
        /// </summary>
        static bool CanGetPositionAndDuration(IMediaSeeking seeking) {
            if (seeking == null) {
                return false;
            }

            AMSeekingSeekingCapabilities caps;
            seeking.GetCapabilities(out caps);

            // If we can't get the position or duration don't touch it.
            if ((caps & AMSeekingSeekingCapabilities.CanGetCurrentPos) != AMSeekingSeekingCapabilities.CanGetCurrentPos) {
                return false;
            }
            if ((caps & AMSeekingSeekingCapabilities.CanGetDuration) != AMSeekingSeekingCapabilities.CanGetDuration) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs the graph and polls it about once a second, until it signals completion or the
        /// reported position passes the duration. It then stops the recorder before the graph.
        /// seekableFilter is used only for progress. If it does not expose
        /// IStreamBufferMediaSeeking2, the loop waits for EventCode.Complete alone.
        /// </summary>
        protected static void RunGraph(IGraphBuilder graphBuilder, IBaseFilter seekableFilter, IStreamBufferRecordControl control, Boolean showStatus) {
            IMediaControl mediaControl = (IMediaControl)graphBuilder;
            IMediaEvent mediaEvent = (IMediaEvent)graphBuilder;

            // Run the graph
            mediaControl.Run();
            bool done = false;
            EventCode evCode;

            int hr;

            IStreamBufferMediaSeeking2 seeking = seekableFilter as IStreamBufferMediaSeeking2;

            try {
                while (!done) {
                    evCode = 0;
                    // WaitForCompletion returns after at most 1000 ms. On a timeout evCode is 0,
                    // which is the progress case below.
                    hr = mediaEvent.WaitForCompletion(1000, out evCode);
                    switch (evCode) {
                        case EventCode.Complete:
                            done = true;
                            break;
                        case 0:
                            if (seeking != null) {
                                Int64 pos = 0;
                                seeking.GetCurrentPosition(out pos);

                                Int64 duration = 0;
                                seeking.GetDuration(out duration);

                                // Position and duration share units, so this is a percentage: a
                                // pos of 30,000,000 out of 60,000,000 gives 50. If the duration is
                                // 0 and pos is positive, the double division yields infinity,
                                // which ends the loop below. Values that are not above 0 are never
                                // logged.
                                double percent = (pos * 100d) / duration;
                                if (percent > 0) {
                                    if (showStatus) {
                                        lows.Info("{0:##.##}%", percent);
                                    }
                                }

                                if ((percent > 100)) {
                                    done = true;
                                }
                            }
                            break;
                        // For any other event code, the wait's HRESULT goes to
                        // ThrowExceptionForHR, which throws only for failure codes; otherwise
                        // polling continues.
                        default:
                            DsError.ThrowExceptionForHR(hr);
                            break;
                    }
                }
            }
            finally {
                // The recorder is stopped before the graph, both on normal completion and on an
                // exception. A failure from either Stop throws from this finally block.
                int hrTmp = control.Stop(0);
                DsError.ThrowExceptionForHR(hrTmp);

                hrTmp = mediaControl.Stop();
                DsError.ThrowExceptionForHR(hrTmp);
            }
        }
    }
}
