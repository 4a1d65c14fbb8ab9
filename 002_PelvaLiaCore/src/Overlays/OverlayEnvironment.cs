/*
 * Groups the tunable overlay durations with the callbacks through which overlay code reads the
 * clock, culture, module gates and host data. Every delegate except ExtraActiveSlots starts with a
 * default, so an environment works before a host replaces any of them. Measurer and
 * ExtraActiveSlots stay null until assigned.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using PelvaLia.Core.Models;
using PelvaLia.Core.Compositing;

namespace PelvaLia.Core.Overlays;

/// <summary>
/// An immutable record whose defaults are set in initializers with no range checks, so a variant
/// can be made with a with expression that replaces single values.
/// </summary>
public sealed record OverlayTimings
{
    public GlyphRevealTiming Reveal { get; init; } = GlyphRevealTiming.Default;
    public double ClockCoarseStepSeconds { get; init; } = 1.0;
    public double CreditsFadeSeconds { get; init; } = 2.0;
    public double AutoDisplayHoldSeconds { get; init; } = 10.0;
    public double TextureDensity { get; init; } = 1.0;
    public double VideoSeekSeconds { get; init; } = 5.0;
    public double PosterSeconds { get; init; } = 0.1;
}

public sealed class OverlayEnvironment
{
    public ITextMeasurer Measurer { get; set; }

    public Func<IEnumerable<string>> ExtraActiveSlots { get; set; }
    /// <summary>The ministry text slots the pack actions fill.</summary>
    public GivingSlot Giving { get; } = new();
    public AnnouncementsSlot Announcements { get; } = new();
    public PrayerRequestSlot PrayerRequest { get; } = new();

    /// <summary>
    /// Divides the Stopwatch tick count by ticks per second to get seconds, so 3,000,000 ticks at a
    /// frequency of 10,000,000 gives 0.3. This monotonic clock is separate from the wall-clock
    /// UtcNow below.
    /// </summary>
    public Func<double> Now { get; set; } =
        () => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;

    public Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;

    public Func<CultureInfo> Culture { get; set; } = () => CultureInfo.CurrentCulture;

    public Func<string, string> LogoPath { get; set; } = _ => null;

    public Func<string> ScoreLine { get; set; } = () => null;

    public Func<IReadOnlyList<string>> SponsorLines { get; set; } = () => Array.Empty<string>();

    public Func<double> CommercialCover { get; set; } = () => 0.0;

    public Func<double> GameFlowCardOpacity { get; set; } = () => 0.0;

    public Func<DateTime?> ScheduledBroadcastStartUtc { get; set; } = () => null;

    public Func<Overlay, SlateOverlayState> Slate { get; set; } = _ => null;

    public Func<Overlay, IReadOnlyList<string>> CaptionLines { get; set; } = _ => Array.Empty<string>();

    /// <summary>
    /// Returns true for every name by default, so no module is gated until a host replaces this.
    /// </summary>
    public Func<string, bool> IsModuleUnlocked { get; set; } = _ => true;

    public Func<Overlay, SceneOverlay, RectD, IReadOnlyList<RenderLayer>> AutoSwitcherLayers { get; set; } =
        (_, _, _) => Array.Empty<RenderLayer>();

    /// <summary>
    /// Falls back to 30 frames per second when no host value is supplied.
    /// </summary>
    public Func<double> StreamFps { get; set; } = () => 30.0;
}
