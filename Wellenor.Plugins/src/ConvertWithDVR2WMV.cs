/*
 * Converts a DVR-MS recording to WMV through the DVR2WMV converter object and reports the outcome
 * through Success. EnumDecoders fills two name-to-value tables from the converter's decoder lists.
 * The configuration lists show their keys, and Process looks the chosen keys up again to set the
 * preferred decoders. Process checks the output path, the input file and the profile, starts the
 * conversion, then polls it every five seconds until it finishes, is cancelled or stops advancing.
 * A conversion that stalls past 99% still counts as done once its metadata is migrated.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Diagnostics;
using System.Threading;

using Wellenor.Common;

using System.Xml.XPath;

namespace Wellenor.Plugins
{
	[Serializable()]
    public class ConvertWithDvr2Wmv : ConvertToWMV
    {
		/// <summary>
		/// Holds the key chosen in the configuration list. Process maps it through aFilters to the
		/// value handed to the converter, and an empty string leaves the converter's own choice.
		/// </summary>
		private string _audioDecoder = string.Empty;
		private string _videoDecoder = string.Empty;
		/// <summary>
		/// Maps each audio decoder's display key to its converter value and is rebuilt by each
		/// EnumDecoders call; vFilters does the same for video.
		/// </summary>
		private HybridDictionary aFilters = new HybridDictionary();
		private HybridDictionary vFilters = new HybridDictionary();

		[PluginConfigure(@"Audio Decoder", @"GetAudioDecoders", ConfigType.StringList)]
		public string AudioDecoder
		{
			get
			{
				return _audioDecoder;
			}
			set
			{
				_audioDecoder = value;
			}
		}

		[PluginConfigure(@"Video Decoder", @"GetVideoDecoders", ConfigType.StringList)]
		public string VideoDecoder
		{
			get
			{
				return _videoDecoder;
			}
			set
			{
				_videoDecoder = value;
			}
		}

		public StringCollection GetAudioDecoders()
		{
			return EnumDecoders(false);
		}

		public StringCollection GetVideoDecoders()
		{
			return EnumDecoders(true);
		}

		/// <summary>
		/// Returns only the keys, in the dictionary's order, after refreshing both tables, so every
		/// list request queries the converter again.
		/// </summary>
		protected StringCollection EnumDecoders(bool retVideo)
		{
			EnumDecoders();
			StringCollection sc = new StringCollection();
			if (retVideo)
			{
				foreach (string s in vFilters.Keys)
				{
					sc.Add(s);
				}
			}
			else
			{
				foreach (string s in aFilters.Keys)
				{
					sc.Add(s);
				}
			}
			return sc;
		}

		protected void EnumDecoders()
		{
			aFilters = new HybridDictionary();
			vFilters = new HybridDictionary();

			using (dvr2wmv.DVR2WMV dvr2wmv = new dvr2wmv.DVR2WMV())
			{
				object videoList, audioList;
				// Each output array alternates entries: an even index holds the key and the
				// following odd index its value, so an array of six entries yields three decoders.
				dvr2wmv.Convertor.EnumerateDecoders(out videoList, out audioList);

				Array vA = (Array)videoList;
				Array aA = (Array)audioList;
				for (int i = 0; i < vA.Length; i += 2)
				{
					vFilters.Add(vA.GetValue(i), vA.GetValue(i + 1));
				}
				for (int i = 0; i < aA.Length; i += 2)
				{
					aFilters.Add(aA.GetValue(i), aA.GetValue(i + 1));
				}
			}
		}


		protected override string GetDescription()
		{
			return @"Convert DVR-MS with DVR2WMV";
		}

        public override void Process()
        {
            // The checks run in order and each one stops with Success false: output path, input
            // existence, the .dvr-ms extension in any letter case, then the profile file.
            Success = ValidateOutputPath();
            if (!Success) return;
			string file2Convert = (string)Context[ContextFile];
            // The output gets the wmv extension, and the new path is written back to the context
            // so later actions find the file actually produced.
            string outPath = BaseAction.ChangeFileExtension((string)Context["OutputFile"], @"wmv");
            Context["OutputFile"] = outPath;

			if (!File.Exists(file2Convert))
			{
				Success = false;
				lows.Info("Context[\"{0}\"]:{1} does not exist", ContextFile, file2Convert);
				return;
			}

            if (Path.GetExtension(file2Convert).ToLower() != ".dvr-ms")
            {
                Success = false;
                lows.Info("{0} must be a dvr-ms", file2Convert);
                return;
            }

            try
            {
                if (!File.Exists(PrxFilePath))
                {
                    lows.Info("Prx File - {0} not found", PrxFilePath);
                    Success = false;
                    return;
                }

                lows.Info("Begin conversion of {0} to {1}", file2Convert, outPath);
                // hung marks a stall, oldProgress keeps the last progress value that changed, and
                // progressSameCounter counts polls that repeated it.
                bool hung = false;
                float oldProgress = 0;
                int progressSameCounter = 0;

                dvr2wmv.DVR2WMV dvr = new dvr2wmv.DVR2WMV();
                try
				{
					var conv = dvr.Convertor;
					conv.Initialize();
					
					conv.SourceFile = file2Convert;
					conv.DestFile = outPath;
					conv.CompatibilityMode = _CompatibilityMode;
					conv.TwoPass = _TwoPass;
					conv.Profile = PrxFilePath;
					// Null and empty both mean no preference. Otherwise the stored key is looked
					// up in aFilters, which holds what the last EnumDecoders call on this instance
					// found.
					if (AudioDecoder != null && AudioDecoder != string.Empty)
					{
						conv.PreferredAudioDecoder = (string)aFilters[AudioDecoder];
					}
					if (VideoDecoder != null && VideoDecoder != string.Empty)
					{
						conv.PreferredVideoDecoder = (string)vFilters[VideoDecoder];
					}

					// A cancel or second pass of a run before on this instance does not carry over.
					_cancellationPending = false;
					_inSecondPass = false;
					conv.StartConversion();


                    _isRunning = true;
                    while (_isRunning)
                    {
                        Thread.Sleep(5000);

                        if (CancellationPending)
                        {
                            conv.StopConversion();
                            _isRunning = false;
                        }
                        else
                        {
                            float progress = PercentComplete(dvr);
							// Starting from 0, each equal reading raises the counter, and the
							// eleventh equal reading in a row calls Cancel and marks hung; at
							// five-second polls that is about 55 seconds. Any change resets the
							// counter.
							if (progress == oldProgress)
							{
								if (progressSameCounter == 10)
								{
									Cancel();
									hung = true;
								}
								else
								{
									progressSameCounter++;
								}
							}
							else
							{
								oldProgress = progress;
								progressSameCounter = 0;
							}
							lows.Info(string.Format("{0:##.##}%", progress));
                            // 100% (50% in the first pass of a two-pass run) is not enough to stop;
                            // the loop ends only when the converter also reports it is no longer running.
                            if (progress >= 100 || (_TwoPass == 1 && !_inSecondPass && progress >= 50))
                            {
                                // An error while asking whether the converter still runs is logged
                                // and handled like a stall, so the hung branch after the loop
                                // decides the outcome.
                                try
                                {
                                    if (!IsRunning(dvr))
                                    {
                                        lows.Info("process complete");
                                        _isRunning = false;
                                    }
									else
									{
										lows.Info("over 100, not complete");
									}
                                }
                                catch (Exception outex)
                                {
                                    lows.Info(outex.Message);
                                    Cancel();
                                    hung = true;
                                }
                            }
                        }
                    }//end _isRunning while
                }
                finally
                {
                    lows.Info("Dispose DVR2WMV");
                    // Runs on every path out of the loop, including exceptions, so the converter
                    // object is released before the outcome is decided.
                    dvr.Dispose();
                }//end dvr
                if (hung)
                {
                    // A stall that had passed 99% is treated as finished: metadata is copied from
                    // the source to the output, and Migrate's result becomes Success.
                    if (oldProgress > 99)
                    {
                        MigrateMetaData mmd = new MigrateMetaData();
                        mmd.Context = Context;
                        Success = mmd.Migrate(file2Convert, outPath, true);
                    }
                    else
                    {
                        Success = false;
                        lows.Info("Conversion hung");
                    }
                }
                else
                {
                    // A conversion stopped by Cancel is incomplete.
                    Success = !CancellationPending;
                }

			    lows.Info("WMV conversion complete");
			}
			catch (Exception err)
			{
				// Any exception from the checks, the conversion or the migration is logged and
				// reported as a failure rather than rethrown.
				lows.Info(err.Message);
				Success = false;
			}
		      
        }
    }
}
