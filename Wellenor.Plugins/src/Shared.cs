/*
 * Finds the first filter in a DirectShow graph that exposes IFileSinkFilter and gives it the
 * output file name, throwing if there is none.
 */
using System;
using System.Runtime.InteropServices;
using DShowNET;

namespace Wellenor.Plugins
{
    /// <summary>
    /// Helpers for graphs loaded from a .grf file.
    /// </summary>
    public static class Shared
    {
        /// <summary>
        /// Points the graph's file writer (its first filter that can save to a file) at outputFile.
        /// </summary>
        public static void SetGraphOutputFile(IGraphBuilder graph, string outputFile)
        {
            if (graph == null)
            {
                throw new ArgumentNullException("graph");
            }
            // The enumerator and every filter it returns are released in finally blocks, including
            // on the early return once the sink is found.
            IEnumFilters filters = graph.EnumFilters();
            try
            {
                filters.Reset();
                IBaseFilter filter;
                uint fetched;
                // A null filter from Next marks the end of the list, and the loop stops there.
                filters.Next(1, out filter, out fetched);
                while (filter != null)
                {
                    try
                    {
                        IFileSinkFilter sink = filter as IFileSinkFilter;
                        if (sink != null)
                        {
                            // A null media type leaves the format choice to the filter.
                            sink.SetFileName(outputFile, null);
                            return;
                        }
                    }
                    finally
                    {
                        Marshal.ReleaseComObject(filter);
                    }
                    filters.Next(1, out filter, out fetched);
                }
            }
            finally
            {
                Marshal.ReleaseComObject(filters);
            }
            throw new InvalidOperationException("The graph has no filter that writes a file.");
        }
    }
}
