// Stand-in for the DirectShowLib interop library, namespace DirectShowLib.Utils: the graph
// helpers that the callers use, doing their plain work. Creating a COM object here goes through
// the COM runtime, so it fails as on a machine without the class.
using System;
using System.Runtime.InteropServices;

namespace DirectShowLib.Utils
{
    public static class FilterGraphTools
    {
        /// <summary>Creates the COM object of a class ID.</summary>
        public static object CreateComObjectFromClsid(Guid clsid)
        {
            return Activator.CreateInstance(Type.GetTypeFromCLSID(clsid));
        }

        /// <summary>Creates a filter from its class ID and adds it to the graph under a name.</summary>
        public static IBaseFilter AddFilterFromClsid(IGraphBuilder graphBuilder, Guid clsid, string name)
        {
            if (graphBuilder == null)
            {
                throw new ArgumentNullException("graphBuilder");
            }

            IBaseFilter filter = null;
            try
            {
                filter = (IBaseFilter)CreateComObjectFromClsid(clsid);
                int hr = graphBuilder.AddFilter(filter, name);
                DsError.ThrowExceptionForHR(hr);
                return filter;
            }
            catch
            {
                if (filter != null && Marshal.IsComObject(filter))
                {
                    Marshal.ReleaseComObject(filter);
                }
                throw;
            }
        }
    }
}
