/*
 * Declares a managed view of a COM dual interface so .NET code can drive an external converter
 * object. Callers write source, destination and profile strings into the object, call its start
 * and stop methods, and read back 64-bit position counters, integer flags and BSTR-marshalled
 * metadata strings. Each InternalCall member has no managed body; the runtime forwards the call to
 * the COM object. Most properties expose only a setter or only a getter, so a value written
 * through this interface cannot be read back through it.
 */
namespace dvr2wmv
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// ComImport with this Guid binds the interface to the server's registered interface ID.
    /// Because the interface is dual, calls go through the vtable in member declaration order, so
    /// inserting or reordering members would send early-bound calls to the wrong slots.
    /// </summary>
    [ComImport, TypeLibType(TypeLibTypeFlags.FDispatchable | TypeLibTypeFlags.FDual), Guid("EDF2F8CA-0C28-48AC-8973-99F2361D1DF7")]
    public interface ICDvr2WMV
    {
        [MethodImpl(MethodImplOptions.InternalCall), DispId(1)]
        void Initialize();
        /// <summary>
        /// The setter's string is marshalled as a BSTR for the duration of the call. No getter is
        /// declared, so the path cannot be read back through this interface.
        /// </summary>
        [DispId(2)]
        string SourceFile { [MethodImpl(MethodImplOptions.InternalCall), DispId(2)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        [DispId(3)]
        string DestFile { [MethodImpl(MethodImplOptions.InternalCall), DispId(3)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        [DispId(4)]
        string Profile { [MethodImpl(MethodImplOptions.InternalCall), DispId(4)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        /// <summary>
        /// The getter returns a 64-bit value straight from the COM object; this declaration defines
        /// no units for it.
        /// </summary>
        [DispId(5)]
        long Duration { [DispId(5), MethodImpl(MethodImplOptions.InternalCall)] get; }
        [DispId(6)]
        long CurrentPosition { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(6)] get; }
        [MethodImpl(MethodImplOptions.InternalCall), DispId(7)]
        void StartConversion();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(8)]
        void StopConversion();
        [DispId(9)]
        int IsFinished { [DispId(9), MethodImpl(MethodImplOptions.InternalCall)] get; }
        [DispId(10)]
        string Title { [MethodImpl(MethodImplOptions.InternalCall), DispId(10)] [return: MarshalAs(UnmanagedType.BStr)] get; }
        [DispId(11)]
        string SubTitle { [MethodImpl(MethodImplOptions.InternalCall), DispId(11)] [return: MarshalAs(UnmanagedType.BStr)] get; }
        [MethodImpl(MethodImplOptions.InternalCall), DispId(12)]
        void Dispose();
        [DispId(13)]
        int TitleReversed { [param: In] [DispId(13), MethodImpl(MethodImplOptions.InternalCall)] set; }
        [DispId(14)]
        string SubTitleDescription { [return: MarshalAs(UnmanagedType.BStr)] [DispId(14)] [MethodImpl(MethodImplOptions.InternalCall)] get; }
        [DispId(15)]
        string Genre { [return: MarshalAs(UnmanagedType.BStr)] [DispId(15)] [MethodImpl(MethodImplOptions.InternalCall)] get; }
        [DispId(16)]
        string MediaCredits { [return: MarshalAs(UnmanagedType.BStr)] [DispId(16)] [MethodImpl(MethodImplOptions.InternalCall)] get; }
        [DispId(17)]
        string ParentalRating { [return: MarshalAs(UnmanagedType.BStr)] [DispId(17)] [MethodImpl(MethodImplOptions.InternalCall)] get; }
        [DispId(18)]
        string Language { [DispId(18), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; }
        [DispId(19)]
        string MediaStationCallSign { [DispId(19)] [return: MarshalAs(UnmanagedType.BStr)] [MethodImpl(MethodImplOptions.InternalCall)] get; }
        [DispId(20)]
        string MediaStationName { [return: MarshalAs(UnmanagedType.BStr)] [DispId(20)] [MethodImpl(MethodImplOptions.InternalCall)] get; }
        [DispId(21)]
        string MediaNetworkAffiliation { [return: MarshalAs(UnmanagedType.BStr)] [DispId(21)] [MethodImpl(MethodImplOptions.InternalCall)] get; }
        [DispId(22)]
        string MediaOriginalChannel { [DispId(22)] [MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; }
        /// <summary>
        /// The DispIds that follow skip 25–27 and 29–31. Late-bound IDispatch callers use these
        /// numbers, so each one must match the server's type library rather than follow a sequence.
        /// </summary>
        [DispId(23)]
        long MediaOriginalRunTime { [DispId(23)] [MethodImpl(MethodImplOptions.InternalCall)] get; }
        [DispId(24)]
        int MediaIsRepeat { [DispId(24), MethodImpl(MethodImplOptions.InternalCall)] get; }
        /// <summary>
        /// UnmanagedType.Error passes the int as an HRESULT. The server turns that code into a
        /// BSTR, which is returned as a managed string.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(28)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetErrorString([In, MarshalAs(UnmanagedType.Error)] int hr);
        /// <summary>
        /// Of all the properties here, only this one declares both a getter and a setter.
        /// </summary>
        [DispId(32)]
        int TwoPass { [DispId(32), MethodImpl(MethodImplOptions.InternalCall)] get; [param: In] [MethodImpl(MethodImplOptions.InternalCall), DispId(32)] set; }
        [DispId(33)]
        int CompatibilityMode { [DispId(33), MethodImpl(MethodImplOptions.InternalCall)] [param: In] set; }
        [DispId(34)]
        string PreferredVideoDecoder { [param: MarshalAs(UnmanagedType.BStr), In] [DispId(34), MethodImpl(MethodImplOptions.InternalCall)] set; }
        [DispId(35)]
        string PreferredAudioDecoder { [param: In, MarshalAs(UnmanagedType.BStr)] [MethodImpl(MethodImplOptions.InternalCall), DispId(35)] set; }
        /// <summary>
        /// UnmanagedType.Struct on an object out-parameter marshals a VARIANT. Each argument
        /// receives the VARIANT's contents as a boxed managed object, which the caller must cast.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(36)]
        void EnumerateDecoders([MarshalAs(UnmanagedType.Struct)] out object pVideoDecoders, [MarshalAs(UnmanagedType.Struct)] out object pAudioDecoders);
        /// <summary>
        /// The unsigned value is passed by value through a setter with no getter.
        /// </summary>
        [DispId(37)]
        uint TraceLevel { [param: In] [MethodImpl(MethodImplOptions.InternalCall), DispId(37)] set; }
    }
}
