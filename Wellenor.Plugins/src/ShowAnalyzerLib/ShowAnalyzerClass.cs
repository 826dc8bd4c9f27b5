/*
 * Wraps a COM analyzer object so .NET code can call it. Creating this class makes the runtime
 * create the COM object registered under the class GUID. Every method is an extern stub with no
 * .NET body: the runtime forwards each call to that object and marshals strings as BSTRs. The
 * class holds no fields, so all state lives on the COM side. Most methods address one item through
 * a file_id string.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ShowAnalyzerLib
{
    /// <summary>
    /// The Guid is the CLSID used to create the COM object, and FCanCreate marks it as creatable.
    /// ClassInterfaceType.None means no class interface is generated, so calls go through
    /// IShowAnalyzer. Because of ComImport, members must stay extern with no bodies.
    /// </summary>
    [ComImport]
    [Guid("671A7D0D-39FA-48C5-8932-22E65A3364D3")]
    [ClassInterface(ClassInterfaceType.None)]
    [TypeLibType(TypeLibTypeFlags.FCanCreate)]
    public class ShowAnalyzerClass : ShowAnalyzer, IShowAnalyzer
    {
        /// <summary>
        /// Each DispId must match the COM type's dispatch identifier, or late-bound IDispatch
        /// callers will reach the wrong member.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(18)]
        public virtual extern void Abort([In] [MarshalAs(UnmanagedType.BStr)] string file_id);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(5)]
        public virtual extern void AddDirectory([In] [MarshalAs(UnmanagedType.BStr)] string absolute_path_to_directory, [In] bool include_subdirectories, [In] [MarshalAs(UnmanagedType.BStr)] string profile);

        /// <summary>
        /// The returned BSTR is converted to a managed string, and the native copy is freed by the
        /// marshaler.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(4)]
        [return: MarshalAs(UnmanagedType.BStr)]
        public virtual extern string AddFile([In] [MarshalAs(UnmanagedType.BStr)] string absolute_path_to_file, [In] [MarshalAs(UnmanagedType.BStr)] string profile);

        /// <summary>
        /// Because file_id is [In][Out] by ref, the caller's value is sent to the COM side.
        /// Whatever string that side writes back then replaces the caller's variable.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(3)]
        public virtual extern void AnalyzeFile([In] [MarshalAs(UnmanagedType.BStr)] string absolute_path_to_file, [In] [MarshalAs(UnmanagedType.BStr)] string profile, [In] [Out] [MarshalAs(UnmanagedType.BStr)] ref string file_id);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(10)]
        public virtual extern int ChangePriority([In] [MarshalAs(UnmanagedType.BStr)] string file_id, [In] int priority_change);

        /// <summary>
        /// The result comes back as a single marshaled string; its layout is defined by the COM
        /// component.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(9)]
        [return: MarshalAs(UnmanagedType.BStr)]
        public virtual extern string GetActiveFiles([In] bool force_fill);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(13)]
        [return: MarshalAs(UnmanagedType.BStr)]
        public virtual extern string GetAspectRatioResults([In] [MarshalAs(UnmanagedType.BStr)] string file_id, [In] bool force_fill);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(12)]
        [return: MarshalAs(UnmanagedType.BStr)]
        public virtual extern string GetCommercialResults([In] [MarshalAs(UnmanagedType.BStr)] string file_id, [In] bool force_fill);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(6)]
        [return: MarshalAs(UnmanagedType.BStr)]
        public virtual extern string GetQueuedFiles([In] bool force_fill);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(2)]
        [return: MarshalAs(UnmanagedType.BStr)]
        public virtual extern string GetRegistrationInfo();

        /// <summary>
        /// Both out values are filled only from what the COM call returns. They are valid only
        /// after the call completes without throwing.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(11)]
        public virtual extern void GetStatus([In] [MarshalAs(UnmanagedType.BStr)] string file_id, out double percentage, [MarshalAs(UnmanagedType.BStr)] out string status);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(14)]
        [return: MarshalAs(UnmanagedType.BStr)]
        public virtual extern string GetSubtitleResults([In] [MarshalAs(UnmanagedType.BStr)] string file_id, [In] bool force_fill);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1)]
        [return: MarshalAs(UnmanagedType.BStr)]
        public virtual extern string GetVersion();

        /// <summary>
        /// start_time and end_time are passed as doubles with no range check on this side.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(19)]
        public virtual extern void MakeCorrection([In] [MarshalAs(UnmanagedType.BStr)] string file_id, [In] double start_time, [In] double end_time, [In] bool is_commercial);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(7)]
        public virtual extern int MoveItemInQueue([In] [MarshalAs(UnmanagedType.BStr)] string file_id, [In] bool do_relative_move, [In] int position_change);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(15)]
        public virtual extern void Pause([In] [MarshalAs(UnmanagedType.BStr)] string file_id);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(8)]
        public virtual extern void RemoveItemFromQueue([In] [MarshalAs(UnmanagedType.BStr)] string file_id);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(16)]
        public virtual extern void Resume([In] [MarshalAs(UnmanagedType.BStr)] string file_id);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(20)]
        public virtual extern void VerifyExistance([In] [MarshalAs(UnmanagedType.BStr)] string file_name);

        /// <summary>
        /// The call is synchronous, so the calling thread is held until the COM method returns.
        /// timeout_in_seconds is passed through unchanged.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(17)]
        public virtual extern bool Wait([In] [MarshalAs(UnmanagedType.BStr)] string file_id, [In] double timeout_in_seconds);
    }
}
