using System;
using System.Collections.Generic;
using System.Linq;
using PelvaLia.Core.AutoSwitcher;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using PelvaLia.Core.Settings;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.Cameras;

namespace PelvaLia.Core.ViewModels.AutoSwitcher;

/// <summary>One AutoSwitcher's worth of desktop surface (AV-019, L-30): the cards the deck
/// lays out, and the per-overlay facts the surface needs — which overlay, whether it has a
/// context, the level, and the deck-unique id namespace.</summary>
public sealed class AutoSwitcherDeckViewModel
{
    private readonly Studio _studio;
    private readonly Func<ControlLevel> _level;
    private readonly Func<bool> _session;

    public AutoSwitcherDeckViewModel(
        Studio studio, Overlay overlay, bool hasContext, string idSuffix, ICameraLiveState live,
        Func<ControlLevel> level, IAutoSwitcherCommands commands,
        PelvaLia.Core.AutoSwitcher.CameraHealthMonitor? health = null,
        ZoneReadSamples? zoneSamples = null, Func<bool>? controlSessionActive = null,
        Func<int?>? bpm = null)
    {
        _studio = studio;
        Overlay = overlay;
        HasContext = hasContext;
        IdSuffix = idSuffix;
        _level = level;
        // Without a session source, the deck behaves as if no control session is ever active.
        _session = controlSessionActive ?? (() => false);

        Editor = AutoSwitcherSettingsEditor.ForActiveScene(studio, overlay);
        Style = new DirectorStyleViewModel(Editor);
        // Resolved on every call, so the cards read the current engine for this overlay id, not
        // one captured at construction.
        var engine = () => studio.AutoSwitcher.Instance(overlay.Id);
        var name = (Guid id) => studio.Settings.CameraDisplayName(id);
        OnAir = new OnAirViewModel(engine, name, () => studio.AutoSwitcherDecisions.Decisions, commands, level);
        Reviews = new CameraReviewsViewModel(studio.Settings, live, engine, level, health,
            null, null);
        Insights = new DecisionInsightsViewModel(engine, () => studio.AutoSwitcherDecisions.Decisions, name,
            () => studio.Clock.Monotonic.TotalSeconds,
            zoneSamples ?? new ZoneReadSamples(studio.AutoSwitcher.Timings), health, bpm);
        // The pool is recomputed from Reviews on each call.
        Pool = () => Reviews.Pool().Select(p => p.Id).ToList();
    }

    public Overlay Overlay { get; }
    public bool HasContext { get; }
    public string IdSuffix { get; }
    public AutoSwitcherSettingsEditor Editor { get; }
    public DirectorStyleViewModel Style { get; }
    public OnAirViewModel OnAir { get; }
    public CameraReviewsViewModel Reviews { get; }
    public DecisionInsightsViewModel Insights { get; }
    public Func<IReadOnlyList<Guid>> Pool { get; }

    /// <summary>
    /// Reads the level at the moment the surface appears, not the level at construction.
    /// </summary>
    public void Appear() => Editor.EnsureBasicDefault(_level());

    /// <summary>The cards THIS overlay's surface shows, right now (DECK-007/008) — the level,
    /// this overlay's context, and its settings are all the structure descriptor needs.
    /// Without a context, each card's title also names the overlay.</summary>
    public IReadOnlyList<AutoSwitcherCardInfo> Cards()
    {
        var settings = Editor.Settings;
        // Both the zone-read gate and the zone subtitle come from FaceAwareSwitchingEnabled, so
        // Zone Read Distribution shows exactly when face-aware switching is on.
        var zoneAware = settings.FaceAwareSwitchingEnabled;
        var cards = AutoSwitcherCards.Visible(_level(), HasContext, _session(),
            zoneAware, settings.FaceAwareSwitchingEnabled, settings.SpeechPauseEnabled,
            Editor.Style.HasValue, IdSuffix);
        // Without a context, every title is suffixed with the overlay name. For example, "On Air"
        // becomes "On Air · " followed by the name.
        return HasContext
            ? cards
            : cards.Select(c => c with { Title = AutoSwitcherCards.SecondDeckTitle(c.Title, Overlay.Name) }).ToList();
    }

    /// <summary>One catch-up sample of the decision context, so the cards show who is on air
    /// and what ran last. Does nothing without a context.</summary>
    public void Poll()
    {
        if (!HasContext) return;
        // The poll runs before Sample, so the insights read the decision list after it has been
        // caught up.
        _studio.AutoSwitcherDecisions.PollIfChanged(_studio.AutoSwitcher.Instance(Overlay.Id), _studio.AutoSwitcherReasonHost);
        Insights.Sample();
    }
}
