/*
 * Edits one overlay's ticker settings through the SettingsEditor base. Every setter and line
 * operation goes through Write with a lambda that changes the settings object, and the line
 * operations also pass nameof(Lines). The constructor first gives the overlay a new TickerSettings
 * if it has none, so the editor always works on the object the overlay keeps. Lines are addressed
 * by Guid and looked up again on each call. Derived captions and visibility flags are raised by
 * hand after the settings they depend on change, and the pack toggles read module unlock state
 * from the shell.
 */
using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.Core.ViewModels.Overlays;

/// <summary>
/// The ticker overlay's settings editor: its lines (shown or not, in order), where and how it crawls, its type,
/// colours and separator, the label at its leading edge, and what it folds in from the sports packs.
/// </summary>
public sealed class TickerEditorViewModel(ShellViewModel shell, Overlay overlay)
    : SettingsEditor<TickerSettings>(shell.Studio, overlay.TickerSettings ??= new TickerSettings())
{
    /// <summary>
    /// Kept only for the module unlock checks that decide which pack toggles appear.
    /// </summary>
    private readonly ShellViewModel _shell = shell;

    /// <summary>The font weights offered.</summary>
    public static readonly IReadOnlyList<string> Weights = ["normal", "semibold", "bold"];

    /// <summary>The separators offered between items; "custom" uses <see cref="CustomSeparator"/>.</summary>
    public static readonly IReadOnlyList<string> Separators = ["dot", "bar", "dash", "diamond", "custom"];

    public string Caption => L10n.Get("A crawl of short lines across the top or bottom of the picture.");

    // Lines

    public IReadOnlyList<TickerLine> Lines => Settings.Items;

    public void AddLine() => Write(s => s.Items.Add(new TickerLine()), nameof(Lines));

    /// <summary>
    /// RemoveAll deletes every line carrying that id. An unknown id removes nothing but still goes
    /// through Write.
    /// </summary>
    public void DeleteLine(Guid id) => Write(s => s.Items.RemoveAll(l => l.Id == id), nameof(Lines));

    /// <summary>
    /// The line is looked up in Settings.Items rather than through the lambda's argument. An id
    /// with no matching line makes the write change nothing.
    /// </summary>
    public void SetLineText(Guid id, string text) => Write(s => { if (Find(id) is { } l) l.Text = text; }, nameof(Lines));

    public void SetLineEnabled(Guid id, bool on) => Write(s => { if (Find(id) is { } l) l.IsEnabled = on; }, nameof(Lines));

    public bool CanMoveUp(Guid id) => IndexOf(id) > 0;

    /// <summary>
    /// An unknown id gives -1 and fails the i &gt;= 0 test, and the last line fails the upper
    /// bound. For example, with 3 lines, index 2 cannot move down.
    /// </summary>
    public bool CanMoveDown(Guid id) => IndexOf(id) is var i && i >= 0 && i < Settings.Items.Count - 1;

    /// <summary>Moves a line by <paramref name="delta"/> places; a move past either end does nothing.</summary>
    public void MoveLine(Guid id, int delta)
    {
        // Both indexes are computed before Write, so the lambda uses them as they stood. For
        // example, with lines a,b,c,d, moving index 1 by +2 removes b and inserts it at 3, giving
        // a,c,d,b.
        int from = IndexOf(id), to = from + delta;
        // An unknown id (from is -1) or a target outside 0..Count-1 returns without writing, so
        // nothing is recorded.
        if (from < 0 || to < 0 || to >= Settings.Items.Count) return;
        Write(s =>
        {
            var line = s.Items[from];
            s.Items.RemoveAt(from);
            s.Items.Insert(to, line);
        }, nameof(Lines));
    }

    private TickerLine? Find(Guid id) => Settings.Items.FirstOrDefault(l => l.Id == id);
    private int IndexOf(Guid id) => Settings.Items.FindIndex(l => l.Id == id);

    // Placement and motion

    public string Position { get => Settings.Position; set => Write(s => s.Position = value); }

    public string Layout
    {
        get => Settings.Layout;
        // LayoutCaption is computed from Layout, so its change is raised by hand after the write.
        set { Write(s => s.Layout = value); OnPropertyChanged(nameof(LayoutCaption)); }
    }

    /// <summary>
    /// Any layout other than the two squeeze values, including an empty or unknown one, gets the
    /// drawn-over caption.
    /// </summary>
    public string LayoutCaption => L10n.Get(Layout switch
    {
        "squeezeFit" => "The picture shrinks to make room for the band and keeps its shape.",
        "squeezeStretch" => "The picture is squeezed to make room for the band.",
        _ => "The band is drawn over the picture.",
    });

    /// <summary>Crawl speed in points per second.</summary>
    public double Speed { get => Settings.SpeedPointsPerSecond; set => Write(s => s.SpeedPointsPerSecond = value); }

    public string Direction { get => Settings.Direction; set => Write(s => s.Direction = value); }

    public double TransitionSeconds { get => Settings.TransitionSeconds; set => Write(s => s.TransitionSeconds = value); }

    public bool EdgeFade { get => Settings.EdgeFade; set => Write(s => s.EdgeFade = value); }

    // Type and colour

    public string FontName { get => Settings.FontName; set => Write(s => s.FontName = value); }

    public double FontSize { get => Settings.FontSize; set => Write(s => s.FontSize = value); }

    public string FontWeight { get => Settings.FontWeight; set => Write(s => s.FontWeight = value); }

    public bool IsUppercase { get => Settings.IsUppercase; set => Write(s => s.IsUppercase = value); }

    public string TextColor { get => Settings.TextColor; set => Write(s => s.TextColor = value); }

    public string BackgroundColor { get => Settings.BackgroundColor; set => Write(s => s.BackgroundColor = value); }

    /// <summary>
    /// The value is clamped to 0..1 before it is stored, so 1.4 becomes 1 and -0.2 becomes 0.
    /// </summary>
    public double BackgroundOpacity { get => Settings.BackgroundOpacity; set => Write(s => s.BackgroundOpacity = Math.Clamp(value, 0, 1)); }

    public double BandPadding { get => Settings.BandPadding; set => Write(s => s.BandPadding = value); }

    // Separator

    public string Separator
    {
        get => Settings.Separator;
        // ShowsCustomSeparator is derived from Separator, so it is raised by hand after the write.
        set { Write(s => s.Separator = value); OnPropertyChanged(nameof(ShowsCustomSeparator)); }
    }

    public bool ShowsCustomSeparator => Separator == "custom";

    public string CustomSeparator { get => Settings.CustomSeparator; set => Write(s => s.CustomSeparator = value); }

    public string SeparatorColor { get => Settings.SeparatorColor; set => Write(s => s.SeparatorColor = value); }

    public double ItemGap { get => Settings.ItemGap; set => Write(s => s.ItemGap = value); }

    // Label

    public bool ShowLabel { get => Settings.ShowLabel; set => Write(s => s.ShowLabel = value); }

    public string LabelText { get => Settings.LabelText; set => Write(s => s.LabelText = value); }

    public string LabelTextColor { get => Settings.LabelTextColor; set => Write(s => s.LabelTextColor = value); }

    public string LabelBackgroundColor { get => Settings.LabelBackgroundColor; set => Write(s => s.LabelBackgroundColor = value); }

    public string LabelCaption => L10n.Get("A fixed tag such as LIVE or BREAKING at the start of the band.");

    // What the packs add

    private bool ScoreUnlocked => _shell.ModuleUnlocked("sportsScoreboard");
    private bool SponsorsUnlocked => _shell.ModuleUnlocked("sponsorManager");

    /// <summary>
    /// The toggle appears only when the scoreboard module is unlocked. IncludeScore keeps its
    /// stored value either way.
    /// </summary>
    public bool ShowsScoreToggle => ScoreUnlocked;

    public bool IncludeScore { get => Settings.IncludeScore; set => Write(s => s.IncludeScore = value); }

    public bool ShowsSponsorToggle => SponsorsUnlocked;

    public bool IncludeSponsors { get => Settings.IncludeSponsors; set => Write(s => s.IncludeSponsors = value); }

    /// <summary>Shown when neither pack that feeds the ticker is unlocked.</summary>
    public bool ShowsUnlockHint => !ScoreUnlocked && !SponsorsUnlocked;

    public string UnlockHint => L10n.Get("The Sports packs can add the live score and sponsor lines to the ticker.");

    public bool ShowDuringCommercialBreaks
    {
        get => Settings.ShowDuringCommercialBreaks;
        set => Write(s => s.ShowDuringCommercialBreaks = value);
    }
}
