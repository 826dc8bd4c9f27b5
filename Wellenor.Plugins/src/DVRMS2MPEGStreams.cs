/*
 * Converts a DVR-MS recording to MPEG, either joined into one stream or kept as separate streams,
 * using MpegConverter or its M71Converter subclass. Input and output paths are picked from
 * Context, and the output path is saved as TempMpeg. Metadata flags for ATSC content and AC-3
 * audio choose the converter, and progress events are logged as percentages.
 */
using System;
using Wellenor.Common;
using System.Collections;
using System.IO;

namespace Wellenor.Plugins 
{
	[Serializable()]
	public class DVRMS2MPEGStreams :BaseAction
	{
		private bool _finalRender = false;
		private bool _muxVideoForComskip = false;
		private bool _joinMpgStreams = false;

		public bool JoinMpgStreams
		{
			get {return _joinMpgStreams;}
			set {_joinMpgStreams = value;}
		}

		public bool MuxVideoForComskip
		{
			get {return _muxVideoForComskip;}
			set {_muxVideoForComskip = value;}
		}
		public bool FinalRender
		{
			get {return _finalRender;}
			set {_finalRender = value;}
		}

		protected override string GetDescription()
		{
			string resultString;
			if (JoinMpgStreams)
				resultString = "Output DVR-MS file as one {0}MPEG stream";
			else
				resultString = "Output DVR-MS file as seperate {0}MPEG streams";

			// The {0} slot gets "temporary " or nothing, so a non-final joined render reads
			// "Output DVR-MS file as one temporary MPEG stream".
			if (FinalRender)
				return string.Format(resultString,"");
			else
				return string.Format(resultString,"temporary ");
		}
		public override void Process()
		{
			string inputFile;
			if (Context["CutDvrmsFile"]==null)
				inputFile = (string)Context["InputFile"];
			else
				inputFile = (string)Context["CutDvrmsFile"];

			string outputFile;
			if (FinalRender)
				outputFile = ChangeFileExtension((string)Context["OutputFile"],"mpg");
			else
				outputFile = System.IO.Path.Combine(mySettings.TempDirectory,string.Format("{0}.mpg",System.Guid.NewGuid().ToString()));
			
			// TempMpeg is set for final renders too, and before the try block, so it holds the
			// path even if conversion later fails.
			Context["TempMpeg"] = outputFile;

			try 
			{
				lows.Info(string.Format("Conversion Started: {0} to {1}",inputFile,outputFile));
				// If MetaData is absent from Context, the indexer calls below throw, and the catch
				// records failure.
				Hashtable metadata = (Hashtable)Context["MetaData"];
				bool isAtsc = false;
				bool isAc3 = false;
				if (metadata["WM/WMRVATSCContent"]!=null)
					isAtsc = (bool)((MetadataItem)metadata["WM/WMRVATSCContent"]).Value;
				if (metadata["IsAudioAC3"]!=null)
					isAc3 = (bool)((MetadataItem)metadata["IsAudioAC3"]).Value;

				MpegConverter mc;
				// M71Converter is used only when joining streams and the recording is ATSC or has
				// AC-3 audio. For example, isAc3 true with JoinMpgStreams false still uses the
				// plain MpegConverter.
				if ((isAtsc || isAc3) && JoinMpgStreams)
					mc = new M71Converter(inputFile, outputFile);
				else
					mc = new MpegConverter(inputFile, outputFile);
				
				mc.MuxMp2 = this.MuxVideoForComskip;
				mc.JoinMpegStreams = this.JoinMpgStreams;

				mc.ProgressChanged += new ProgressChangedEventHandler(mc_ProgressChanged);
				mc.Convert();

				lows.Info("Conversion Complete");
				Success = true;
			}
			catch(Exception ex)
			{
				lows.Info(ex.Message);
				Success = false;
			}
		}

		private void mc_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			// Zero is formatted separately because the ##.## pattern has no required digits and
			// would turn 0 into an empty string, logging just "%".
			if (e.ProgressPercentage == 0)
				lows.Info(string.Format("{0}%",e.ProgressPercentage));
			else
				lows.Info(string.Format("{0:##.##}%",e.ProgressPercentage));
		}
	}
}
