using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Text.Json;
using PelvaLia.Core.Json;

namespace PelvaLia.Core.Models;

/// <summary>One message in SCORE's ticker.</summary>
public sealed class TickerLine
{
    /// <summary>
    /// When saved JSON has no id, a new one is generated on every load, so the id only stays stable
    /// once it has been written back.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>Plain, literal text — no title fields, no template substitution.</summary>
    public string Text { get; set; } = "";
    /// <summary>
    /// A line saved without this key is shown.
    /// </summary>
    public bool IsEnabled { get; set; } = true;
}

/// <summary>Ticker style options — the running-order banner's full style
/// control. IsUppercase defaults to false here, which is safe but
/// unconfirmed against a byte-exact JSON sample from upstream SCORE (Q16).</summary>
public sealed class TickerSettings
{
    public string Position { get; set; } = "bottom";        // bottom | top
    public string Layout { get; set; } = "overlay";          // overlay (fixed, over the frame) | expandingOut (pushes the frame) | strip (Q15 — independent PelvaLia choice, not parser-derived)
    public double SpeedPointsPerSecond { get; set; } = 120.0;
    public string Direction { get; set; } = "rightToLeft";   // rightToLeft | leftToRight
    public string FontName { get; set; } = "System";
    public double FontSize { get; set; } = 40.0;
    public string FontWeight { get; set; } = "semibold";     // normal | semibold | bold
    public string TextColor { get; set; } = "#FFFFFF";
    /// <summary>Default Royal Blue per design.</summary>
    public string BackgroundColor { get; set; } = "#0B1F3A";
    public double BackgroundOpacity { get; set; } = 0.92;
    public double BandPadding { get; set; } = 14.0;
    public string Separator { get; set; } = "dot";           // dot | bar | dash | diamond | custom (Q10)
    /// <summary>
    /// Only read when Separator is "custom". SeparatorGlyph falls back to the dot when this is
    /// empty.
    /// </summary>
    public string CustomSeparator { get; set; } = "•";       // Q10 — used when Separator == "custom"; default is dot
    /// <summary>Color of the separator glyph, independent of TextColor —
    /// otherwise dot/bar/dash/diamond would have nothing to be "colored"
    /// against and would just be the text color.</summary>
    public string SeparatorColor { get; set; } = "#F5B700";
    public double ItemGap { get; set; } = 48.0;
    public string LabelText { get; set; } = "LIVE";
    /// <summary>
    /// Off by default, so LabelText and the label colors only take effect once this is set.
    /// </summary>
    public bool ShowLabel { get; set; }
    /// <summary>Defaults match SCORE's white-on-red broadcast label.</summary>
    public string LabelTextColor { get; set; } = "#FFFFFF";
    /// <summary>Broadcast Red per design.</summary>
    public string LabelBackgroundColor { get; set; } = "#C8102E";
    public bool IncludeScore { get; set; } = true;
    public bool IncludeSponsors { get; set; } = true;
    public double TransitionSeconds { get; set; } = 0.5;
    public bool ShowDuringCommercialBreaks { get; set; }     // Q12 — false means fully hidden (nothing drawn at all) during breaks; not a half-transparent ticker.
    public bool EdgeFade { get; set; } = true;
    public bool IsUppercase { get; set; }                    // Q21 — documented setting (preset sanitization removes it) but the actual rendered.json key name is not yet byte-confirmed against a real preset.
    /// <summary>
    /// The placeholder line only survives when Items is absent from the JSON. Under
    /// System.Text.Json's default handling, a saved list replaces it, even an empty one.
    /// </summary>
    public List<TickerLine> Items { get; set; } = new()
    {
        new TickerLine { Text = "Welcome — your ticker text goes here" },
    };

    /// <summary>
    /// Keys this model doesn't declare are captured here and written back on save, so the companion
    /// app's extra fields are not lost.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownKeys { get; set; }

    /// <summary>Glyph drawn between items for <see cref="Separator"/>.</summary>
    public string SeparatorGlyph => Separator switch
    {
        "bar" => "|",
        "dash" => "—",
        "diamond" => "◆",
        "custom" => string.IsNullOrEmpty(CustomSeparator) ? "•" : CustomSeparator,
        _ => "•",
    };
}
