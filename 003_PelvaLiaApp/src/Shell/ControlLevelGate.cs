using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Shell;

/// <summary>The running shell's control-level service, for code that gates by level without a shell at hand.</summary>
internal static class ControlLevelGate
{
    /// <summary>Set by the main window once its shell exists; null before.</summary>
    public static ControlLevelService? Service { get; set; }
}
