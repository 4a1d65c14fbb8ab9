/*
 * Shows and edits a game's sponsors, plus its commercial, break-screen and sponsor-bug settings,
 * and saves a proof-of-play report. A SponsorManagerViewModel built from the shell's studio holds
 * all state, and every control reads from it and writes back to it. Build clears the one page
 * panel and recreates every card from the view model. Actions that change which controls or labels
 * appear call Build again afterwards, while text fields, sliders and most plain toggles only write
 * their value. A module initializer registers a factory with SportsWindows, so the window opens
 * under the key "sponsors".
 */
namespace PelvaLia.App.Panels.Sports;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Panels.Recording;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Sports;
using PelvaLia.Core.ViewModels.Shell;
using PelvaLia.Core.ViewModels.Sports;
using PelvaLia.Media;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

/// <summary>
/// The sponsor manager. Sponsor identity, exposure rules, commercials,
/// the sponsor bug, and the proof-of-play report: promises against
/// deliveries.
/// </summary>
sealed class SponsorManagerView : UserControl
{
    readonly ShellViewModel _shell;
    /// <summary>
    /// One view model per view, built from the shell's studio; the view keeps no sponsor state of
    /// its own beyond it.
    /// </summary>
    readonly SponsorManagerViewModel _vm;
    /// <summary>
    /// The single container that Build empties and refills; the ScrollViewer and Border set up in
    /// the constructor stay in place across rebuilds.
    /// </summary>
    readonly StackPanel _page = Kit.VStack(20);
    /// <summary>
    /// Kept here because Build rebuilds everything else from the view model; only Save Report sets
    /// it and nothing here clears it, so the last save message stays visible until the view is
    /// recreated.
    /// </summary>
    string? _reportMessage;

    public SponsorManagerView(ShellViewModel shell)
    {
        _shell = shell;
        _vm = new SponsorManagerViewModel(shell.Studio);
        // The page is centred in a scroll viewer, padded and capped at 860 wide, so long sponsor
        // lists scroll rather than stretch.
        Content = new ScrollViewer
        {
            Content = new Border { Child = _page, Padding = new Thickness(36, 28, 36, 28), MaxWidth = 860 },
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        // Each time the control is loaded, the view model rebuilds before the page does, so the
        // page reflects the studio's state at that moment rather than when the view was
        // constructed.
        Loaded += (_, _) =>
        {
            _vm.Rebuild();
            Build();
        };
        // An initial build from the freshly constructed view model, so the control has content
        // before Loaded fires.
        Build();
    }

    /// <summary>
    /// Falls back to the main window content's XamlRoot when this control has none yet; the delete
    /// confirmation uses this to host its dialog.
    /// </summary>
    XamlRoot? Root => XamlRoot ?? App.Main?.Content?.XamlRoot;

    /// <summary>
    /// Passes the value to the localized "%.1f sec" pattern; the break-screen, bug and return
    /// sliders share it.
    /// </summary>
    static string Sec1(double v) => L10n.Get("%.1f sec", v);

    /// <summary>
    /// Builds a titled tile from a 22-point heading, an optional 14-point lead caption and then the
    /// rows in order; any null entry in rows is skipped rather than added.
    /// </summary>
    static UIElement Card(string title, string? lead, params UIElement[] rows)
    {
        var body = Kit.VStack(12, Kit.Label(title, 22, true));
        if (lead is not null) body.Children.Add(Kit.Caption(lead, 14));
        foreach (UIElement row in rows)
            if (row != null!) body.Children.Add(row);
        return SportsUi.Tile(body);
    }

    /// <summary>
    /// A slider row; its caption, when it has one, lands under it.
    /// </summary>
    static UIElement Slider(string title, double min, double max, double step, double value,
        Action<double> set, Func<double, string> format, string? caption = null)
    {
        // With no caption the bare slider grid is returned; otherwise the grid and a 12-point
        // caption are stacked 2 apart.
        Grid row = Kit.SliderRow(title, min, max, step, value, set, format);
        return caption is null ? row : Kit.VStack(2, row, Kit.Caption(caption, 12));
    }

    /// <summary>
    /// Order matters: heading, then any problem warning, then a stop when no studio is attached,
    /// then sponsor cards, the Commercials and Break Screen cards, the Sponsor Bug card and the
    /// Proof of Play card.
    /// </summary>
    void Build()
    {
        _page.Children.Clear();
        _page.Children.Add(Kit.VStack(4,
            Kit.Label(L10n.Get("Sponsors"), 36, true),
            Kit.Caption(L10n.Get("Every promise kept, every appearance logged."), 18)
        ));

        // The problem warning appears even when nothing is attached, so it is added before the
        // early return.
        if (_vm.Problem is { } problem)
            _page.Children.Add(RecordingUi.Colored(problem, "WarningBrush", 13, true));

        // Without an attachment only the heading and any warning show.
        if (!_vm.IsAttached) return;

        // Cards are built from a copied list, so rebuilding during an edit never enumerates the
        // live collection.
        foreach (Sponsor sponsor in _vm.Sponsors.ToList())
            _page.Children.Add(SponsorCard(sponsor));

        // Adding a sponsor rebuilds so the new sponsor's card appears.
        _page.Children.Add(Kit.TextButton(L10n.Get("Add a Sponsor"), () =>
        {
            _vm.AddSponsor();
            Build();
        }));

        _page.Children.Add(Kit.Caption(L10n.Get(
            "Promised is how many times a sponsor is guaranteed to appear in a game, across every placement. Once every promise is kept, sponsors share the rest by weight."), 13));

        // -- Commercials -----------------------------------------------------

        if (_vm.HasCommercialBreak)
        {
            // Both the Commercials and Break Screen cards exist only when the view model reports a
            // commercial break; the toggle starts the Commercials card's row list.
            var podRows = new List<UIElement>
            {
                Kit.Toggle(L10n.Get("Play commercials at the start of each break"),
                    _vm.CommercialsEnabled, on =>
                    {
                        // Rebuilds because the mode, count, length and volume rows below exist
                        // only while commercials are on.
                        _vm.CommercialsEnabled = on;
                        Build();
                    }),
            };
            // When commercials are off, the Commercials card shows just the toggle.
            if (_vm.CommercialsEnabled)
            {
                // Either a set number of commercials per break, or a volume
                // of minutes to fill, depending on this choice.
                CommercialPodLimit[] modes = { CommercialPodLimit.Clips, CommercialPodLimit.Seconds };
                // Picking a mode rebuilds, which swaps the count stepper for the time slider or
                // back.
                podRows.Add(Kit.VStack(4,
                    Kit.Label(L10n.Get("Each Break Plays"), 12, true),
                    Kit.Segmented(modes, _vm.Limit,
                        (CommercialPodLimit l) => l == CommercialPodLimit.Clips
                            ? L10n.Get("A Number of Commercials")
                            : L10n.Get("Up to a Length of Time"),
                        (CommercialPodLimit l) => { _vm.Limit = l; Build(); })));

                // In Clips mode the count is changed one at a time and the page rebuilt so the
                // label text refreshes; in Seconds mode a 15-second-step slider over the settings
                // range is shown, formatted by the view model's Minutes.
                if (_vm.Limit == CommercialPodLimit.Clips)
                    podRows.Add(Kit.HStack(8,
                        Kit.Label(_vm.CommercialsPerBreakText, 15, true),
                        Kit.IconButton("\uE738", "−", () => { _vm.CommercialsPerBreak--; Build(); }, 12),
                        Kit.IconButton("\uE710", "+", () => { _vm.CommercialsPerBreak++; Build(); }, 12)));
                else
                    podRows.Add(Slider(L10n.Get("Commercial time per break"),
                        SportsGameFlowSettings.CommercialSecondsRange.Min, SportsGameFlowSettings.CommercialSecondsRange.Max, 15,
                        _vm.CommercialSeconds, v => _vm.CommercialSeconds = v, SponsorManagerViewModel.Minutes,
                        L10n.Get("As many whole commercials as fit; one never runs past the time.")));
                // Volume runs 0 to 1 in 0.05 steps and shows as a rounded percent, e.g. 0.35 shows
                // as 35%.
                podRows.Add(Slider(L10n.Get("Sound when it shrinks to the corner"),
                    0, 1, 0.05, _vm.CornerVolume, v => _vm.CornerVolume = v,
                    v => $"{(int)Math.Round(v * 100)}%"));
                podRows.Add(Kit.Caption(L10n.Get(
                    "Back to Live during a commercial brings the game back full screen and lets the commercial finish small in the live-picture corner. Live After This Commercial lets it finish full screen, then goes straight to the game. Sponsors take turns by their promises first, then by weight."), 12));
            }
            // The pod rows go into the Commercials card in the order they were added.
            _page.Children.Add(Card(L10n.Get("Commercials"), L10n.Get(
                "Each break opens with sponsors' commercials, full screen with sound, then the break screen until you go back to live."),
                podRows.ToArray()));

            // The break title, slide time and scorebug toggle only write their values; the
            // live-picture toggle is the one control here that rebuilds.
            var breakRows = new List<UIElement>
            {
                // The title is the break screen's own wording, not the commercial
                // one.
                Kit.VStack(4,
                    Kit.Label(L10n.Get("Title"), 12, true),
                    Kit.Field(L10n.Get("We'll Be Right Back"), _vm.BreakTitle, t => _vm.BreakTitle = t, 360, false)),
                Kit.Divider(),
                Slider(L10n.Get("Each sponsor"), SportsGameFlowSettings.SlideRange.Min, SportsGameFlowSettings.SlideRange.Max, 1,
                    _vm.SlideSeconds, v => _vm.SlideSeconds = v, Sec1,
                    L10n.Get("How long each sponsor stays on the break screen.")),
                Kit.Divider(),
                Kit.Toggle(L10n.Get("Show the scorebug during commercial breaks"),
                    _vm.ScorebugDuringCommercials, on => _vm.ScorebugDuringCommercials = on),
                Kit.Caption(L10n.Get(
                    "Off: the break screen and commercials cover the whole picture, scorebug included. On: the scorebug stays on top of them."), 12),
                Kit.Divider(),
                Kit.Toggle(L10n.Get("Show the live picture in a corner"),
                    _vm.LivePicture, on =>
                    {
                        // Rebuilds so the corner and size row below appears or disappears.
                        _vm.LivePicture = on;
                        Build();
                    }),
            };
            if (_vm.LivePicture)
            {
                // Corner choices come from every ScorebugCorner value; size uses 0.01 steps and
                // shows as a percent, e.g. 0.25 shows as 25%.
                breakRows.Add(Kit.HStack(16,
                    Kit.VStack(4,
                        Kit.Label(L10n.Get("Corner"), 12, true),
                        Kit.Combo(Enum.GetValues<ScorebugCorner>(),
                            _vm.LivePictureCorner,
                            c => ScorebugCornerInfo.DisplayName(c),
                            c => _vm.LivePictureCorner = c)),
                    Slider(L10n.Get("Size"), SportsGameFlowSettings.PictureRange.Min, SportsGameFlowSettings.PictureRange.Max, 0.01,
                        _vm.LivePictureSize, v => _vm.LivePictureSize = v,
                        v => $"{(int)Math.Round(v * 100)}%")));
            }
            // The Return slider is added whether or not the live picture is on.
            breakRows.Add(Kit.Divider());
            breakRows.Add(Slider(L10n.Get("Return"), SportsGameFlowSettings.ReturnRange.Min, SportsGameFlowSettings.ReturnRange.Max, 0.1,
                _vm.ReturnSeconds, v => _vm.ReturnSeconds = v, Sec1,
                L10n.Get("How long the live picture takes to grow back to full screen when the break ends.")));
            // The Break Screen card follows the Commercials card, both inside the commercial-break
            // branch.
            _page.Children.Add(Card(L10n.Get("Break Screen"), L10n.Get(
                "What viewers see while you are away, and how the game comes back."), breakRows.ToArray()));
        }

        // -- Sponsor bug -----------------------------------------------------

        UIElement[] bugRows =
        {
            Kit.Toggle(L10n.Get("Show a sponsor logo on program during play"), _vm.BugEnabled,
                on => _vm.BugEnabled = on),
            Kit.HStack(16,
                Kit.VStack(4,
                    Kit.Label(L10n.Get("Corner"), 12, true), Kit.Combo(
                        Enum.GetValues<ScorebugCorner>(),
                        _vm.BugCorner, c => ScorebugCornerInfo.DisplayName(c), c => _vm.BugCorner = c)),
                Slider(L10n.Get("Size"), SportsGameFlowSettings.BugSizeRange.Min, SportsGameFlowSettings.BugSizeRange.Max, 0.01,
                    _vm.BugSize, v => _vm.BugSize = v, v => $"{(int)Math.Round(v * 100)}%")),
            Kit.Divider(),
            Slider(L10n.Get("Each sponsor"), SportsGameFlowSettings.BugRange.Min, SportsGameFlowSettings.BugRange.Max, 1,
                _vm.BugSeconds, v => _vm.BugSeconds = v, Sec1,
                L10n.Get("How long each logo stays in the sponsor bug before the next.")),
            Kit.Divider(),
            Slider(L10n.Get("Separation"), SportsGameFlowSettings.SeparationRange.Min, SportsGameFlowSettings.SeparationRange.Max, 5,
                _vm.SeparationSeconds, v => _vm.SeparationSeconds = v, Sec1,
                L10n.Get("The shortest time before the same sponsor appears again in the same place.")),
            Kit.Divider(),
            Kit.Toggle(L10n.Get("\"Presented by\" on timeout, halftime and final cards"), _vm.PresentedBy,
                on => _vm.PresentedBy = on),
        };
        // The Sponsor Bug card is shown whenever a studio is attached, with or without a
        // commercial break, and none of its controls rebuild the page.
        _page.Children.Add(Card(L10n.Get("Sponsor Bug"), L10n.Get("A small logo on program during play, taking turns."), bugRows));

        // -- Proof of play ---------------------------------------------------

        var report = Kit.VStack(10,
            Kit.HStack(8,
                Kit.Label(_vm.ExposureCount.ToString(), 44, true),
                Kit.Label(L10n.Get("  exposures logged this game").TrimStart(), 16, false, 0.7)),
            Kit.HStack(20,
                Kit.TextButton(L10n.Get("Save Report PDF"), () =>
                {
                    // The message is stored before rebuilding so it survives the rebuild; the
                    // saved file is revealed only when a path comes back.
                    string path = _vm.SaveReport(out string message);
                    _reportMessage = message;
                    if (path is not null) RecordingUi.Reveal(path);
                    Build();
                }),
                Kit.TextButton(L10n.Get("Show Reports Folder"), () =>
                {
                    // The folder is created first, so revealing it works even before any report
                    // has been saved.
                    Directory.CreateDirectory(_vm.ReportsFolder);
                    RecordingUi.Reveal(_vm.ReportsFolder);
                })));
        // The stored report message shows under the buttons, styled as a warning.
        if (_reportMessage is not null)
            report.Children.Add(RecordingUi.Colored(_reportMessage, "WarningBrush", 13, true));
        report.Children.Add(Kit.Caption(L10n.Get(
            "The report lists each sponsor's promised and delivered exposures, then every exposure."), 13));
        _page.Children.Add(Card(L10n.Get("Proof of Play"), L10n.Get(
            "Every appearance is logged with its time, place and length."), report));
    }

    // -- A sponsor card ----------------------------------------------------

    UIElement SponsorCard(Sponsor sponsor)
    {
        // Name, tagline, on/off, promise and weight edits address the sponsor through Change by
        // this id, while logo, commercial and placement actions pass the Sponsor object itself.
        Guid id = sponsor.Id;

        // A 112-square button whose content is the current logo or an Add Logo placeholder.
        var logo = new Button { Width = 112, Height = 112, Padding = new Thickness(0), Content = LogoContent(sponsor) };
        ToolTipService.SetToolTip(logo, L10n.Get("Choose the sponsor's logo"));
        // A cancelled picker returns null and leaves the logo and page unchanged; a chosen file is
        // imported and the page rebuilt to show it.
        logo.Click += async (_, _) =>
        {
            string? path = await Kit.PickFile(Kit.ImageTypes.ToArray());
            if (path is not null) { _vm.ImportLogo(sponsor, path); Build(); }
        };
        // Image cleanup sits under the logo it edits, shown only once there
        // is a logo.
        var logoColumn = Kit.VStack(8, logo);
        // The cleanup, restore and remove buttons appear only once the sponsor has a logo path.
        if (_vm.LogoPath(sponsor) != null)
        {
            logoColumn.Children.Add(Kit.TextButton(L10n.Get("Make White Transparent"), () =>
            {
                _vm.CleanLogo(sponsor);
                Build();
            }, false, L10n.Get("Clear the white around the logo; white inside it stays")));
            // Restore Original is offered only when the view model still holds the imported
            // original.
            if (_vm.HasOriginalLogo(sponsor))
                logoColumn.Children.Add(Kit.TextButton(L10n.Get("Restore Original"), () =>
                {
                    _vm.RestoreLogo(sponsor);
                    Build();
                }, false, L10n.Get("Put back the logo as it was imported")));
            logoColumn.Children.Add(Kit.TextButton(L10n.Get("Remove Logo"), () =>
            {
                _vm.RemoveLogo(sponsor);
                Build();
            }, false, L10n.Get("Show this sponsor by name alone")));
        }
        StackPanel logoCell = logoColumn;

        // Name edits write through Change without rebuilding.
        var name = Kit.VStack(4,
            Kit.Label(L10n.Get("Sponsor Name"), 12, true),
            Kit.Field(L10n.Get("Acme Hardware"), sponsor.Name, t => _vm.Change(id, s => s.Name = t), 260, false));

        // The header holds the name, the On toggle and the delete button; delete starts
        // ConfirmDelete and discards its task, so the click returns at once.
        var header = Kit.HStack(14, name,
            Kit.Toggle(L10n.Get("On"), sponsor.IsActive, on =>
            {
                // Rebuilds so the tile's faded opacity follows the new state.
                _vm.Change(id, s => s.IsActive = on);
                Build();
            }, L10n.Get("Whether this sponsor appears at all")),
            Kit.IconButton("\uE74D", L10n.Get("Remove this sponsor"), () => _ = ConfirmDelete(sponsor)));

        // -- Promise and weight ---------------------------------------------

        var promise = Kit.HStack(6,
            Kit.Label(sponsor.GuaranteedPerGame.ToString(), 15, true),
            Kit.IconButton("\uE738", "−", () =>
            {
                // The promise never drops below 0; e.g. pressing minus at 0 leaves 0.
                _vm.Change(id, s => s.GuaranteedPerGame = Math.Max(0, s.GuaranteedPerGame - 1));
                Build();
            }, 12),
            Kit.IconButton("\uE710", "+", () =>
            {
                // The promise is capped at 500 per game.
                _vm.Change(id, s => s.GuaranteedPerGame = Math.Min(500, s.GuaranteedPerGame + 1));
                Build();
            }, 12));

        // The weight prints with one decimal in the invariant culture, e.g. 2.5 shows as "2.5"
        // whatever the user's locale.
        var weight = Kit.HStack(6,
            Kit.Label(sponsor.Weight.ToString("0.0", CultureInfo.InvariantCulture), 15, true),
            Kit.IconButton("\uE738", "−", () =>
            {
                // Weight moves in 0.5 steps between 0.5 and 10; e.g. minus at 0.5 stays at 0.5 and
                // plus at 10 stays at 10.
                _vm.Change(id, s => s.Weight = Math.Max(0.5, s.Weight - 0.5));
                Build();
            }, 12),
            Kit.IconButton("\uE710", "+", () =>
            {
                _vm.Change(id, s => s.Weight = Math.Min(10, s.Weight + 0.5));
                Build();
            }, 12));

        // -- Commercials -----------------------------------------------------

        var commercials = Kit.VStack(8);
        // Rows are built from a copied list so removing a commercial cannot disturb this loop.
        foreach (SponsorCommercial commercial in sponsor.Commercials.ToList())
            commercials.Children.Add(CommercialRow(sponsor, commercial));
        commercials.Children.Add(Kit.TextButton(L10n.Get("Add a Commercial…"), async () =>
        {
            // An empty result means nothing was picked, and the sponsor and page stay as they
            // were.
            IReadOnlyList<string> paths = await SportsWindows.PickFiles(Kit.VideoTypes.ToArray());
            if (paths.Count > 0)
            {
                _vm.AddCommercials(sponsor, paths);
                Build();
            }
        }));

        // -- Placements --------------------------------------------------

        var placements = SportsUi.Flow();
        // One pill per SponsorPlacement value; placements the sponsor already has are marked
        // selected and carry a check glyph.
        foreach (SponsorPlacement placement in Enum.GetValues<SponsorPlacement>())
        {
            bool selected = sponsor.Placements.Contains(placement);
            placements.Children.Add(SportsUi.Pill(SponsorPlacementInfo.DisplayName(placement),
                () =>
                {
                    // Toggling a placement rebuilds so the pill's selected look and glyph update.
                    _vm.TogglePlacement(sponsor, placement);
                    Build();
                }, selected, glyph: selected ? "\uE73E" : null));
        }

        var fields = Kit.VStack(14,
            header,
            Kit.VStack(4,
                Kit.Label(L10n.Get("Tagline on the Break Screen"), 12, true),
                Kit.Field(L10n.Get("Proud supporter of the home team"), sponsor.Tagline,
                    t => _vm.Change(id, s => s.Tagline = t), 360, false)),
            Kit.HStack(28,
                Kit.VStack(4, Kit.Label(L10n.Get("Promised per Game"), 12, true), promise),
                Kit.VStack(4, Kit.Label(L10n.Get("Weight"), 12, true), weight)),
            Kit.VStack(4, Kit.Label(L10n.Get("Commercials"), 12, true), commercials),
            Kit.VStack(4, Kit.Label(L10n.Get("Appears In"), 12, true), placements));

        // An auto-width column for the logo and a star column that takes the rest for the fields.
        var grid = new Grid { ColumnSpacing = 22 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(logoCell);
        Grid.SetColumn(fields, 1);
        grid.Children.Add(fields);

        var tile = SportsUi.Tile(grid);
        // Inactive sponsors stay editable but drawn at 0.6 opacity.
        tile.Opacity = sponsor.IsActive ? 1 : 0.6;
        return tile;
    }

    /// <summary>
    /// Returns the logo image when the view model has a path for it, otherwise a glyph with an Add
    /// Logo label; the path is turned into a Uri, so it has to be one Uri accepts.
    /// </summary>
    UIElement LogoContent(Sponsor sponsor)
    {
        string? path = _vm.LogoPath(sponsor);
        if (path is not null)
            return new Image
            {
                Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(path)),
                Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
                Margin = new Thickness(12),
            };
        return Kit.VStack(6, Kit.Glyph("\uE91B", 26), Kit.Label(L10n.Get("Add Logo"), 12, true));
    }

    UIElement CommercialRow(Sponsor sponsor, SponsorCommercial c)
    {
        Guid id = c.Id;

        // The thumbnail fills an 80 by 45 box and is cropped to it by UniformToFill; with no
        // thumbnail path a video glyph stands in.
        UIElement thumb = _vm.ThumbnailPath(c) is { } path
            ? new Image
            {
                Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(path)),
                Width = 80,
                Height = 45,
                Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill,
            }
            : Kit.Glyph("\uE768", 18);

        // The thumbnail is a button, not decoration: it is how you check a
        // commercial is the one you meant to import.
        var preview = new Button
        {
            Content = new Grid { Width = 80, Height = 45, Children = { thumb } },
            Padding = new Thickness(0),
            Opacity = c.IsActive ? 1 : 0.5,
        };
        // Clicking the preview hands the commercial's path to RecordingUi.Reveal, the same call
        // the preview icon button makes.
        ToolTipService.SetToolTip(preview, L10n.Get("Watch this commercial"));
        preview.Click += (_, _) => RecordingUi.Reveal(_vm.CommercialPath(c));

        // The title field writes through SetCommercial without rebuilding, and the length is shown
        // through the view model's Minutes.
        return Kit.HStack(10,
            preview,
            Kit.Field(L10n.Get("Commercial title"), c.Title,
                t => _vm.SetCommercial(sponsor, id, x => x.Title = t), 200, false),
            Kit.Mono(SponsorManagerViewModel.Minutes(c.DurationSeconds), 12, 0.8),
            Kit.Toggle("", c.IsActive, on =>
            {
                // Rebuilds so the preview button's half opacity follows the new state.
                _vm.SetCommercial(sponsor, id, x => x.IsActive = on);
                Build();
            }, L10n.Get("Whether this commercial runs")),
            Kit.IconButton("\uE7B3", L10n.Get("Preview it"), () => RecordingUi.Reveal(_vm.CommercialPath(c))),
            Kit.IconButton("\uE74D", L10n.Get("Remove this commercial"), () =>
            {
                // Removing a commercial rebuilds so its row disappears.
                _vm.RemoveCommercial(sponsor, c);
                Build();
            }));
    }

    /// <summary>
    /// Asks through a destructive confirm dialog with the view model's message; only a confirmed
    /// answer deletes by id and rebuilds, and cancelling changes nothing.
    /// </summary>
    async Task ConfirmDelete(Sponsor sponsor)
    {
        if (await Kit.Confirm(Root, L10n.Get("Delete this sponsor?"), _vm.DeleteMessage(sponsor),
            L10n.Get("Delete"), L10n.Get("Cancel"), destructive: true))
        {
            _vm.Delete(sponsor.Id);
            Build();
        }
    }

    /// <summary>
    /// Runs when the module loads, so SportsWindows can open the Sponsor Manager at 760 by 760
    /// under the "sponsors" key without this class being referenced first.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Register()
    {
        SportsWindows.SponsorManager = shell => SportsWindows.Show("sponsors",
            L10n.Get("Sponsor Manager"), (760, 760), () => new SponsorManagerView(shell));
    }
}
