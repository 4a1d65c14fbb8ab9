/*
 * Builds the rows of a camera review list from the live source list, the running switcher engine,
 * app settings and an optional health monitor. Pool picks the sources, Row turns each into a
 * review state with a reason, and HealthReason supplies that reason. Rows filters the result by
 * control level, while Summary and EmptyText give the header and empty-list text. The engine,
 * level, pool filter and override inputs are delegates read on every call, so results reflect the
 * moment of the call, and the engine may be null.
 */
using PelvaLia.Core.AutoSwitcher;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using PelvaLia.Core.Settings;
using PelvaLia.Core.ViewModels.Cameras;

namespace PelvaLia.Core.ViewModels.AutoSwitcher;

public sealed record CameraReviewRow(Guid Id, string Name, CameraGroup Group,
    string TypeLabel, double Fps, ReviewState State, string Reason,
    bool IsGraphic, bool StaticPromptable, bool StaticOverridden)
{
    /// <summary>
    /// Any state not listed here, including Waiting, shows the WAITING badge.
    /// </summary>
    public string Badge => State switch
    {
        ReviewState.OnAir => L10n.Get("ON AIR"),
        ReviewState.SelectedNoFrames => L10n.Get("SELECTED — NO FRAMES"),
        ReviewState.OnDeck => L10n.Get("ON DECK"),
        ReviewState.Eligible => L10n.Get("ELIGIBLE"),
        ReviewState.NotEligible => L10n.Get("NOT ELIGIBLE"),
        _ => L10n.Get("WAITING"),
    };
    /// <summary>
    /// The frame rate is rounded to a whole number, so 29.97 fps shows as 30.
    /// </summary>
    public string TypeLine => TypeLabel + " · " + L10n.Get("%lld fps", (int)Math.Round(Fps));
    public bool CanExplain => State == ReviewState.NotEligible;
    public string ExplainTooltip => L10n.Get("Explain what's wrong, in plain words");
    public string StaticPillText => StaticOverridden ? "✓ " + L10n.Get("Static") : L10n.Get("Allow static");
    public string StaticPillTooltip => StaticOverridden
        ? L10n.Get("Static-scene override active — click to revoke")
        : L10n.Get("Treat this camera as a static scene — bypass the motion/frozen health gate");
}

/// <summary>
/// Project Review lens — read-only VM over the LIVE engine.
/// </summary>
public sealed class CameraReviewsViewModel
{
    /// <summary>
    /// Returns null while the engine is not running; Row and Summary both handle that case.
    /// </summary>
    private readonly Func<AutoSwitcherEngine?> _engine;
    private readonly ICameraLiveState _live;
    private readonly AppSettings _settings;
    private readonly Func<ControlLevel> _level;
    private readonly Func<IReadOnlySet<Guid>?> _poolFilter;
    private readonly Func<Guid, bool> _staticOverridden;
    private readonly CameraHealthMonitor? _health;

    public CameraReviewsViewModel(
        AppSettings settings,
        ICameraLiveState live,
        Func<AutoSwitcherEngine?> engine,
        Func<ControlLevel>? level = null,
        CameraHealthMonitor? health = null,
        Func<IReadOnlySet<Guid>?>? poolFilter = null,
        Func<Guid, bool>? staticOverridden = null)
    {
        _settings = settings;
        _live = live;
        _engine = engine;
        // Missing delegates fall back to full control, no pool restriction and no static
        // overrides.
        _level = level ?? (() => ControlLevel.Full);
        _health = health;
        _poolFilter = poolFilter ?? (() => null);
        _staticOverridden = staticOverridden ?? (_ => false);
    }

    /// <summary>
    /// Graphic content is checked before the source type. The name is lowercased, so matching
    /// ignores case. A Local source named "Cam Link 4K" gives HDMI before the PTZ check is reached,
    /// and an NDI name containing "hx" gives NDI-HX even on a PTZ camera.
    /// </summary>
    public static string TypeLabel(CameraSourceInfo c)
    {
        if (c.IsGraphicContent) return L10n.Get("GFX");
        var n = c.SourceName.ToLowerInvariant();
        return c.Type switch
        {
            CameraSourceType.Companion => L10n.Get("Companion"),
            CameraSourceType.Ndi =>
                n.Contains("hx") ? "NDI-HX"
                : c.IsPtzCapable ? "NDI PTZ" : "NDI",
            CameraSourceType.Local =>
                (n.Contains("hdmi") || n.Contains("capture") || n.Contains("cam link")) ? "HDMI"
                : (n.Contains("virtual") || n.Contains("obs")) ? L10n.Get("Virtual")
                : c.IsPtzCapable ? "PTZ" : L10n.Get("Webcam"),
            CameraSourceType.ScreenCapture => L10n.Get("Local"),
            _ => L10n.Get("Camera"),
        };
    }

    /// <summary>
    /// Keeps a source if it has a frame, is Local or is a companion, and drops any whose display
    /// name is "Unassigned". Graphic sources sort last, and OrderBy keeps the original order among
    /// the rest.
    /// </summary>
    public IReadOnlyList<CameraSourceInfo> Pool() =>
        _live.Sources
            .Where(s => (s.HasFrame || s.Type == CameraSourceType.Local || s.IsCompanion)
                        && _settings.CameraDisplayName(s.Id) != "Unassigned")
            .OrderBy(s => s.IsGraphicContent ? 1 : 0).ToList();

    /// <summary>
    /// The first matching check wins, so the order decides which problem is reported. An empty
    /// string means no problem was found, and Row treats that as eligible.
    /// </summary>
    public string HealthReason(CameraSourceInfo c, AutoSwitcherEngine? e)
    {
        if (c.IsGraphicContent) return L10n.Get("GFX content only — not switchable");
        var filter = _poolFilter();
        if (filter is not null && !filter.Contains(c.Id)) return L10n.Get("Not in this scene's source pool");
        if (e is not null && e.LastFilterDiagnostics is { } diag
            && diag.RejectionsBySource.TryGetValue(c.Id, out var reason))
            return reason.DisplayText;
        if (!c.HasFrame && !c.AlwaysAvailable) return L10n.Get("No frames received");
        var live = c.HealthReason;
        if (!string.IsNullOrEmpty(live)) return live!;
        var g = _settings.GroupFor(c.Id);
        if (!g.IsAssigned()) return L10n.Get("Not assigned to a group");
        if (e is not null && AutoSwitcherSettingsOps.PercentageFor(e.EffectiveSettings, g) == 0)
            return L10n.Get("Group %@ at 0% in current mix", g.Letter());
        // This is skipped when there is no monitor or no summary for the camera. A rate of 1 fps
        // or below is reported as a lost feed before the Red or Amber levels are checked.
        if (_health?.Summaries.TryGetValue(c.Id, out var h) == true)
        {
            if (h.CurrentFps <= 1) return L10n.Get("Feed lost — FPS at zero");
            if (h.Level == HealthLevel.Red) return L10n.Get("Frame rate below minimum");
            if (h.Level == HealthLevel.Amber) return L10n.Get("Frame drops in recent window");
        }
        return "";
    }

    public CameraReviewRow Row(CameraSourceInfo c)
    {
        var e = _engine();
        var g = _settings.GroupFor(c.Id);
        var name = _settings.CameraDisplayName(c.Id);
        var reason = HealthReason(c, e);
        ReviewState state;
        // Without an engine every camera is Waiting, whatever its health reason.
        if (e is null) { state = ReviewState.Waiting; reason = L10n.Get("Engine not running"); }
        else if (e.CurrentSourceId == c.Id)
        {
            state = c.HasFrame ? ReviewState.OnAir : ReviewState.SelectedNoFrames;
            if (state == ReviewState.SelectedNoFrames) reason = L10n.Get("Selected, but no frames are reaching the program");
            else reason = "";
        }
        else if (e.NextSourceId == c.Id) { state = ReviewState.OnDeck; reason = ""; }
        else state = reason.Length > 0 ? ReviewState.NotEligible : ReviewState.Eligible;
        bool isStatic;
        // This runs after the state is chosen, so an unoverridden static-visuals rejection forces
        // NotEligible even for the current source.
        if (e is not null && e.LastFilterDiagnostics is { } diag2
            && diag2.RejectionsBySource.TryGetValue(c.Id, out var fr))
            isStatic = fr.Kind == FilterReasonKind.StaticVisuals;
        else
            isStatic = false;
        var overridden = _staticOverridden(c.Id);
        if (isStatic && !overridden)
        {
            state = ReviewState.NotEligible;
            reason = L10n.Get("Skipping — no motion detected");
        }
        // The static prompt is offered only while the camera is rejected as static and no override
        // exists.
        var staticPromptable = isStatic && !overridden;
        return new CameraReviewRow(c.Id, name, g, TypeLabel(c), c.Fps, state, reason, c.IsGraphicContent, staticPromptable, overridden);
    }

    public IReadOnlyList<CameraReviewRow> Rows()
    {
        var all = Pool().Select(Row).ToList();
        // At the zero value of ControlLevel only NotEligible rows are returned. Any other level
        // gets every row.
        return _level() != default(ControlLevel)
            ? all
            : all.Where(r => r.State == ReviewState.NotEligible).ToList();
    }

    /// <summary>
    /// When the pool has sources but Rows filtered them all out, the empty list reads as all
    /// healthy.
    /// </summary>
    public string EmptyText => Pool().Count == 0
        ? L10n.Get("No sources in pool")
        : L10n.Get("Every camera is healthy");

    public string Summary
    {
        get
        {
            var rows = Pool();
            var s = rows.Count == 1 ? L10n.Get("1 camera") : L10n.Get("%lld cameras", rows.Count);
            // Counts come from Pool, not Rows. The on-air name is added only when the current
            // source is in the pool.
            if (_engine()?.CurrentSourceId is { } cur && rows.Any(p => p.Id == cur))
                s += " · " + L10n.Get("%@ on air", _settings.CameraDisplayName(cur));
            return s;
        }
    }

    /// <summary>Explain tooltip: "'&lt;name&gt;': &lt;reason&gt;".</summary>
    public static string Explanation(string name, string reason) => L10n.Get("'%@': %@", name, reason);
}
