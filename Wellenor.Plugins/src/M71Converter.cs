/*
 * Converts a DVR-MS file by loading a prebuilt DirectShow graph from M71.GRF in the application
 * folder, setting its output to the target path and rendering the input into it. Before the graph
 * runs, filters matching three listed class IDs are removed. The constructor rejects an input that
 * is missing or lacks a .dvr-ms extension. Any failure in DoWork is rethrown, wrapped with an
 * "Error in Do Work" message.
 */
using System;
using System.IO;
using System.Collections;
using System.Runtime.InteropServices;
using Wellenor.Common;
using DShowNET;

namespace Wellenor.Plugins
{
	public class M71Converter :MpegConverter
	{
		public M71Converter(string inputFile, string outputFile) : base(inputFile, outputFile)
		{
			if (!File.Exists(inputFile))
			{
				throw new FileNotFoundException("File not found", inputFile);
			}
			// ToLower makes the check case-insensitive, so show.DVR-MS passes.
			if (Path.GetExtension(inputFile).ToLower() != ".dvr-ms")
			{
				throw new FileLoadException("File must be a dvr-ms", inputFile);
			}
		}

		protected override object DoWork()
		{
			try
			{
				// Matching filters are gathered first and removed only after enumeration ends,
				// because changing the graph mid-enumeration puts the enumerator out of sync.
				Stack tossedFilters = new Stack();

				object gb = Toub.MediaCenter.Dvrms.DirectShow.ClassId.CoCreateInstance(Toub.MediaCenter.Dvrms.DirectShow.ClassId.FilterGraph);
				DisposalCleanup.Add(gb);
					
				IGraphBuilder graphBuilder = (IGraphBuilder)gb;
							
				GraphRenderer.GraphLoadFromGRF(graphBuilder,Path.Combine(lows.AppPath,"M71.GRF"));

				Shared.SetGraphOutputFile(graphBuilder,this.OutputFilePath);

				graphBuilder.RenderFile(InputFilePath,null);
			
				IEnumFilters filtersEnum= graphBuilder.EnumFilters();
				uint fetched = 0;
				IBaseFilter filter = null;
				// The loop relies on Next leaving filter null once no filters remain.
				filtersEnum.Next(1, out filter, out fetched);

				//collect the unwanted filters
				Guid filterClassId = Guid.Empty;
				string strClassId;
				while(filter != null)
				{
					filter.GetClassID(out filterClassId);
					strClassId = filterClassId.ToString();
					if(strClassId == "6e8d4a20-310c-11d0-b79a-00aa003767a7") //vbis
						tossedFilters.Push(filter);
					else if (strClassId == "1643e180-90f5-11ce-97d5-00aa0055595a") //teeb
						tossedFilters.Push(filter);
					else if(strClassId == "b87beb7b-8d29-423f-ae4d-6582c10175ac") //Interleave
						tossedFilters.Push(filter);
								
					filtersEnum.Next(1, out filter, out fetched);
				}

				//then remove them from the graph
				while (tossedFilters.Count > 0)
				{
					filter = (IBaseFilter)tossedFilters.Pop();
					// Each removed filter is registered with DisposalCleanup, alongside the graph
					// itself.
					DisposalCleanup.Add(filter);
					graphBuilder.RemoveFilter(filter);
				}

				// The graph is cast to the Toub interface type that RunGraph takes.
				RunGraph((Toub.MediaCenter.Dvrms.DirectShow.IGraphBuilder)graphBuilder);
			}
			catch (Exception ex)
			{
				throw new Exception(string.Format("Error in Do Work - {0}",ex.Message), ex);
			}
			
			return null;
		}
	}
}
