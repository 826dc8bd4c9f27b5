// Stand-in for the ShowAnalyzer engine's interop interfaces (its type library), which
// ShowAnalyzerClass implements: declarations only, written from ShowAnalyzerClass, with the same
// DispIds. The type library is not here, so its interface ID is not known: the Guid below is a
// placeholder that no engine answers. A call on ShowAnalyzerClass then throws
// InvalidCastException, as on a machine without the engine (an interface without any Guid would
// abort Mono instead). Driving the real engine needs the type library's IID here.
using System;
using System.Runtime.InteropServices;

namespace ShowAnalyzerLib
{
    [ComImport, Guid("d1555047-cd51-404d-8df9-71a58b99d56a"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IShowAnalyzer
    {
        [DispId(1)]
        string GetVersion();

        [DispId(2)]
        string GetRegistrationInfo();

        [DispId(3)]
        void AnalyzeFile(string absolute_path_to_file, string profile, ref string file_id);

        [DispId(4)]
        string AddFile(string absolute_path_to_file, string profile);

        [DispId(5)]
        void AddDirectory(string absolute_path_to_directory, bool include_subdirectories, string profile);

        [DispId(6)]
        string GetQueuedFiles(bool force_fill);

        [DispId(7)]
        int MoveItemInQueue(string file_id, bool do_relative_move, int position_change);

        [DispId(8)]
        void RemoveItemFromQueue(string file_id);

        [DispId(9)]
        string GetActiveFiles(bool force_fill);

        [DispId(10)]
        int ChangePriority(string file_id, int priority_change);

        [DispId(11)]
        void GetStatus(string file_id, out double percentage, out string status);

        [DispId(12)]
        string GetCommercialResults(string file_id, bool force_fill);

        [DispId(13)]
        string GetAspectRatioResults(string file_id, bool force_fill);

        [DispId(14)]
        string GetSubtitleResults(string file_id, bool force_fill);

        [DispId(15)]
        void Pause(string file_id);

        [DispId(16)]
        void Resume(string file_id);

        [DispId(17)]
        bool Wait(string file_id, double timeout_in_seconds);

        [DispId(18)]
        void Abort(string file_id);

        [DispId(19)]
        void MakeCorrection(string file_id, double start_time, double end_time, bool is_commercial);

        [DispId(20)]
        void VerifyExistance(string file_name);
    }

    /// <summary>The coclass interface: what `new ShowAnalyzerClass()` is used through.</summary>
    [ComImport, Guid("d1555047-cd51-404d-8df9-71a58b99d56a"), CoClass(typeof(ShowAnalyzerClass))]
    public interface ShowAnalyzer : IShowAnalyzer
    {
    }
}
