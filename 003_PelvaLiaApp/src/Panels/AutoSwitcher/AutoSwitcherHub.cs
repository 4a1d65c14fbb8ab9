using PelvaLia.Core.AutoSwitcher;
using PelvaLia.Core.Models;
using PelvaLia.Core.ViewModels.AutoSwitcher;

namespace PelvaLia.App.Panels.AutoSwitcher;

/// <summary>
/// Shared Auto Switcher hooks for the whole process, assigned by the host so the pane can reach
/// services without constructing them itself.
/// </summary>
public static class AutoSwitcherHub
{
    /// <summary>The shared camera health monitor; null until assigned.</summary>
    public static CameraHealthMonitor? Health { get; set; }

    /// <summary>Whether a control session is active, or null.</summary>
    public static Func<bool>? ControlSessionActive { get; set; }

    /// <summary>The current tempo in beats per minute, or null when no reading is available.</summary>
    public static Func<int?>? Bpm { get; set; }

    /// <summary>Sends a request to the AI Director and returns its reply text; null until wired.</summary>
    public static Func<string, Task<string>>? DirectorSend { get; set; }

    /// <summary>Opens the host's AI Director settings.</summary>
    public static Action? OpenAiDirector { get; set; }

    /// <summary>Snapshot of the active document's stage zones; null until wired.</summary>
    public static Func<IReadOnlyList<StageZoneCard>>? StageZones { get; set; }

    /// <summary>Recalls one stage zone.</summary>
    public static Action<Guid, Guid>? RecallStageZone { get; set; }

    /// <summary>The active document's stage-coverage count (covered, total).</summary>
    public static Func<(int Covered, int Total)>? ZoneCoverage { get; set; }

    /// <summary>Sets or clears the static override for one scene.</summary>
    public static Action<Guid, bool>? SetStaticSceneOverride { get; set; }
}
