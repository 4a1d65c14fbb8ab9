using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelvaLia.Core.Sports;

/// <summary>
/// The strap layouts a scorebug design can use.
/// </summary>
public enum ScorebugLayout
{
    Bar,
    Stacked,
    Block,
    Ribbon,
    Tiles,
    Capsules,
    Minimal,
    Duel,
    Band,
}

/// <summary>
/// The built-in scorebug looks; each one is turned into a full design by <see cref="ScorebugDesign.BuiltIn"/>.
/// </summary>
public enum ScorebugStyle
{
    Bar,
    Stacked,
    Block,
    Ribbon,
    Tiles,
    Capsules,
    Minimal,
    Duello,
}

public enum ScorebugTypeface
{
    Sans,
    Condensed,
    Rounded,
    Serif,
    Monospaced,
}

public enum TeamColorUse
{
    Fill,    // the team color fills the team's name field
    Trim,    // fills + a thin outline of the center color
    Stripe,  // fine stripe at each field's outer edge, neutral fill
    None,    // no team color; the theme base everywhere
}

/// <summary>
/// The parameters a renderer reads for one scorebug look.
/// </summary>
public sealed class ScorebugDesign : ITolerant
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public ScorebugLayout Layout { get; set; } = ScorebugLayout.Bar;

    public ScorebugTypeface Typeface { get; set; } = ScorebugTypeface.Sans;

    /// <summary>Where the team color goes: the name field's fill, a trim or a stripe.</summary>
    public TeamColorUse TeamColorUse { get; set; } = TeamColorUse.Fill;

    /// <summary>Team names' size, as a multiple of the overlay scale.</summary>
    public double NameScale { get; set; } = 1;

    /// <summary>The score digits' size, as a multiple of the overlay scale.</summary>
    public double ScoreScale { get; set; } = 1;

    /// <summary>The design's fill — framed fields, capsules, lamps, chips.</summary>
    public string BaseColorHex { get; set; } = "#000000";
    public double BaseOpacity { get; set; } = 0.85;

    /// <summary>Team names, scores, clock text and card counts.</summary>
    public string TextColorHex { get; set; } = "#FFFFFF";

    public double CornerRadius { get; set; } = 1.5;
    public string BorderColorHex { get; set; } = "#FFFFFF";
    public double BorderWidth { get; set; }
    public bool Shadow { get; set; } = true;

    public bool UppercaseNames { get; set; } = true;
    public bool ShowPeriod { get; set; } = true;
    public bool ShowClock { get; set; } = true;
    public bool ShowCards { get; set; } = true;
    public bool ShowLamps { get; set; } = true;
    public bool ShowDownAndDistance { get; set; } = true;
    public bool ShowShotClock { get; set; } = true;

    /// <summary>
    /// Unknown JSON properties are kept here and written back out, so saved designs round-trip
    /// fields this type doesn't declare.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }

    public ScorebugDesign() { }

    public ScorebugDesign(string name, ScorebugLayout layout = ScorebugLayout.Bar)
    {
        Name = name;
        Layout = layout;
    }

    /// <summary>A field-for-field copy.</summary>
    internal object Clone() => MemberwiseClone();

    /// <summary>Slider ranges for the scale multipliers, the corner radius and the border width.</summary>
    public static readonly (double min, double max) ScaleRange = (0.6, 1.6);
    public static readonly (double min, double max) RadiusRange = (0, 6);
    public static readonly (double min, double max) BorderRange = (0, 1.5);

    /// <summary>One of the built-in looks (see <see cref="ScorebugStyle"/>), phrased as the knobs.</summary>
    public static ScorebugDesign BuiltIn(ScorebugStyle style)
    {
        // The name is the localized style name. The Bar case keeps every default.
        var d = new ScorebugDesign(style.DisplayName(), ScorebugLayout.Bar);
        switch (style)
        {
            case ScorebugStyle.Bar: // neutral glass: team-colored names over a black strap
                d.Layout = ScorebugLayout.Bar;
                break;

            case ScorebugStyle.Stacked: // broadcast broadsheet
                d.Layout = ScorebugLayout.Stacked;
                d.Typeface = ScorebugTypeface.Condensed;
                d.TeamColorUse = TeamColorUse.Stripe;
                d.BaseColorHex = "#F4F4F2"; d.BaseOpacity = 0.96; d.TextColorHex = "#111418";
                d.CornerRadius = 0; d.Shadow = true;
                break;

            case ScorebugStyle.Block: // scoreboard LED — the lamp is a panel on the board
                d.Layout = ScorebugLayout.Block;
                d.Typeface = ScorebugTypeface.Monospaced;
                d.TeamColorUse = TeamColorUse.Stripe;
                d.BaseColorHex = "#050505"; d.BaseOpacity = 0.95; d.TextColorHex = "#FFB000";
                d.BorderColorHex = "#3A3A3A"; d.BorderWidth = 0.8; d.CornerRadius = 0.6;
                break;

            case ScorebugStyle.Ribbon: // theater-lobby marquee, two rows
                d.Layout = ScorebugLayout.Ribbon;
                d.Typeface = ScorebugTypeface.Condensed;
                d.NameScale = 1.15; d.CornerRadius = 0; d.Shadow = false;
                break;

            case ScorebugStyle.Capsules: // stadium-light ticket tag
                d.Layout = ScorebugLayout.Capsules;
                d.Typeface = ScorebugTypeface.Rounded;
                d.TeamColorUse = TeamColorUse.Stripe;
                d.BaseColorHex = "#FFFFFF"; d.BaseOpacity = 0.22;
                d.BorderColorHex = "#FFFFFF"; d.BorderWidth = 0.3;
                d.UppercaseNames = false;
                break;

            case ScorebugStyle.Tiles: // arena LED, electric
                d.Layout = ScorebugLayout.Tiles;
                d.BaseColorHex = "#12002A"; d.BaseOpacity = 0.94;
                d.TextColorHex = "#E6FCFF";
                d.BorderColorHex = "#00E5FF"; d.BorderWidth = 0.5; d.CornerRadius = 0.4;
                break;

            case ScorebugStyle.Minimal: // editorial ticker — just the body copy
                d.Layout = ScorebugLayout.Minimal;
                d.Typeface = ScorebugTypeface.Serif;
                d.TeamColorUse = TeamColorUse.Stripe;
                d.UppercaseNames = false; d.ScoreScale = 1.2;
                break;

            // Duello lands here and maps to the Duel layout. Any style without its own case also
            // gets this look.
            default: // Salon Rouge — figured serif, gold rules, glazed plaques
                d.Layout = ScorebugLayout.Duel;
                d.Typeface = ScorebugTypeface.Serif;
                d.TeamColorUse = TeamColorUse.Stripe;
                d.BaseColorHex = "#4A0E17"; d.BaseOpacity = 0.95;
                d.TextColorHex = "#F3D58A";
                d.BorderColorHex = "#C9A44C"; d.BorderWidth = 0.6;
                d.CornerRadius = 3;
                break;
        }
        return d;
    }
}

/// <summary>Everything a renderer needs for one look, derived from a <see cref="ScorebugDesign"/>.</summary>
public sealed record SportsGraphicTheme(ScorebugDesign Design)
{
    public string Name(string text) => Design.UppercaseNames ? text.ToUpperInvariant() : text;

    /// <summary>
    /// The default CornerRadius of 1.5 gives 4% of the height, so 2 at a height of 50. A radius of
    /// 3 gives 4.
    /// </summary>
    public double Radius(double height) => height * 0.04 * Design.CornerRadius / 1.5;

    /// <summary>
    /// A BorderWidth of 1 is 1% of the height. A BorderWidth of 0 draws no border width.
    /// </summary>
    public double BorderWidth(double height) => height * 0.01 * Design.BorderWidth;

    /// <summary>Where the team color lands, per <see cref="TeamColorUse"/> — Fill only here;
    /// Trim/Stripe are drawn by the renderers on top of a neutral fill.</summary>
    public string TeamFillHex(string teamHex) => Design.TeamColorUse == TeamColorUse.Fill ? teamHex : Design.BaseColorHex;

    /// <summary>
    /// Only Stripe yields a stripe color. Trim gets neither a team fill nor a stripe here.
    /// </summary>
    public string? TeamStripeHex(string teamHex) => Design.TeamColorUse == TeamColorUse.Stripe ? teamHex : null;

    /// <summary>
    /// The default design with an empty name.
    /// </summary>
    public static SportsGraphicTheme Standard { get; } = new(new ScorebugDesign(""));
}

/// <summary>Copies of scorebug designs.</summary>
public static class ScorebugDesignCopy
{
    /// <summary>A field-for-field copy.</summary>
    public static ScorebugDesign Of(ScorebugDesign d) => (ScorebugDesign)d.Clone();
}
