// Stand-in for Stephen Toub's DVR-MS toolkit (Toub.MediaCenter.Dvrms): declarations only, written
// from 002/M71Converter.cs, the one file that uses it. Nothing is registered: creating a class goes
// through the COM runtime and fails as on a machine without it.
using System;
using System.Runtime.InteropServices;

namespace Toub.MediaCenter.Dvrms.DirectShow
{
    public static class ClassId
    {
        /// <summary>CLSID_FilterGraph, the filter graph manager.</summary>
        public static readonly Guid FilterGraph = new Guid("e436ebb3-524f-11ce-9f53-0020af0ba770");

        /// <summary>Creates the COM object of a class ID.</summary>
        public static object CoCreateInstance(Guid classId)
        {
            return Activator.CreateInstance(Type.GetTypeFromCLSID(classId));
        }
    }

    /// <summary>IGraphBuilder; the caller only casts a graph to it and hands it on.</summary>
    [ComImport, Guid("56a868a9-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IGraphBuilder
    {
    }
}
