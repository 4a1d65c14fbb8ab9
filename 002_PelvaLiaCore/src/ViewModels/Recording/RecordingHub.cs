// How the recording ViewModels reach the recording tools and the file reveal
// action.

namespace PelvaLia.Core.ViewModels.Recording
{
    public static class RecordingHub
    {
        /// <summary>
        /// Both stay null until assigned, so callers must check them before use.
        /// </summary>
        public static IRecordingTools? Tools { get; set; }
        public static System.Action<string>? Reveal { get; set; }
    }
}
