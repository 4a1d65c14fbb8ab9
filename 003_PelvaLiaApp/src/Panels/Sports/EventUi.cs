/*
 * Builds small WinUI controls for the sports panels, and cards that rebuild only when a hash of
 * the state they show changes. The EventUi helpers wrap Kit, SportsUi and RecordingUi into
 * buttons, tags, place badges, table rows and cells, and a switch row that shows or hides a
 * graphic through EventController. SignatureCard stores the signature taken during its last build.
 * Refresh rebuilds only when a freshly computed signature differs from it, while Rebuild always
 * rebuilds. In RolesCard and TickerCard, most actions call the view model and then Rebuild, so the
 * card shows the result at once.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Controls.Primitives;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Panels.Recording;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using PelvaLia.Core.Sports;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.Sports;
using Windows.System;
using Windows.UI;

namespace PelvaLia.App.Panels.Sports;

/// <summary>Controls and rows shared by the sports section.</summary>
internal static class EventUi
{
    /// <summary>
    /// A compact button drops the font from 12 to 11 and uses tighter padding. Primary and live
    /// both select the same AccentButtonStyle. When tip is null, the tooltip repeats the button
    /// text.
    /// </summary>
    public static Button Button(string text, Action click, bool primary = false,
        bool enabled = true, string? tip = null, bool compact = false, bool live = false)
    {
        var b = new Button { Content = Kit.Label(text, compact ? 11 : 12), Padding =
            compact ? new(9, 3, 9, 3) : new(12, 5, 12, 5), IsEnabled = enabled };
        if (primary || live)
            b.Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"];
        ToolTipService.SetToolTip(b, tip ?? text);
        // The lambda discards sender and args, so callers can pass a plain Action.
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>The text with its first letter in capitals ("fencer" → "Fencer").</summary>
    public static string ToUpperFirst(this string text)
        => text.Length == 0 ? text : char.ToUpper(text[0], System.Globalization.CultureInfo.CurrentCulture) + text[1..];

    /// <summary>A toggle-looking button: filled when lit.</summary>
    public static Button Lit(string text, bool lit, Action click, bool enabled = true,
        string? tip = null) => Button(text, click, primary: lit, enabled: enabled, tip: tip);

    /// <summary>
    /// The brush argument is a resource key that RecordingUi.Brush resolves, and it colours only
    /// the text. The pill background is always ControlBrush.
    /// </summary>
    public static Border Tag(string text, string brush = "InkSecondaryBrush")
    {
        var label = Kit.Label(text, 10.5, bold: true);
        label.Foreground = RecordingUi.Brush(brush);
        return new()
        {
            Child = label,
            Padding = new(7, 2, 7, 2), CornerRadius = new(10), Background = RecordingUi.Brush("ControlBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    /// <summary>
    /// Places 1, 2 and 3 get fixed hex fills with black text; every other value falls through to
    /// ControlBrush. A height of 20 with corner radius 10 makes single digits a circle, and
    /// MinWidth plus side padding let longer numbers stretch it into a pill.
    /// </summary>
    public static UIElement Place(int place)
    {
        var text = Kit.Label(place.ToString(), 11, bold: true);
        if (place <= 3) text.Foreground = new SolidColorBrush(Color.FromArgb(255, 0, 0, 0));
        return new Border
        {
            Child = SportsUi.Centered(text), MinWidth = 20, Height = 20, CornerRadius = new(10),
            Background = place switch
            {
                1 => Kit.Hex("#FFD60A"), 2 => Kit.Hex("#D1D1D6"), 3 => Kit.Hex("#C77D3B"),
                _ => RecordingUi.Brush("ControlBrush"),
            },
            Padding = new(5, 0, 5, 0),
        };
    }

    /// <summary>
    /// Invariant upper-casing keeps headings the same in every locale, unlike ToUpperFirst, which
    /// uses the current culture.
    /// </summary>
    public static TextBlock Heading(string text) => Kit.Label(text.ToUpperInvariant(), 9.5, true, 0.7);

    /// <summary>
    /// A warning is drawn with WarningBrush; otherwise the text is a dimmed caption.
    /// </summary>
    public static UIElement Note(string text, bool warning = false) =>
        warning ? RecordingUi.Colored(text, "WarningBrush", 10.5, true) : Kit.Caption(text, 11, 0.7);

    public static UIElement Divider() => Kit.Divider();

    public static UIElement Flow(params UIElement[] items) => SportsUi.Flow(items);

    /// <summary>
    /// The badge text sits in a 30×32 green block, with the name and detail stacked beside it
    /// inside a SportsUi tile.
    /// </summary>
    public static UIElement FileLine(string badge, string name, string detail)
    {
        var mark = new Border
        {
            Child = SportsUi.Centered(Kit.Label(badge, 8, bold: true)),
            Width = 30, Height = 32, CornerRadius = new(5),
            Background = RecordingUi.Brush("BrandGreenBrush"),
        };
        ((TextBlock)mark.Child).HorizontalAlignment = HorizontalAlignment.Center;
        return SportsUi.Tile(Kit.HStack(10, mark,
            Kit.VStack(1, Kit.Label(name, 12.5, bold: true), Kit.Caption(detail, 10.5, 0.7))));
    }

    /// <summary>A graphic's switch: title, explanation, the toggle on the right.</summary>
    public static UIElement GraphicSwitch(EventController events, string title, string subtitle,
        SportsEventGraphic graphic, Action changed)
    {
        // The star column gives the title and subtitle all spare width, and the auto column fits
        // the switch. Empty On/Off content and MinWidth 0 keep the switch narrow.
        var row = new Grid { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(Kit.VStack(2, Kit.Label(title, 13, bold: true), Kit.Caption(subtitle, 11, 0.7)));
        // The initial position is read once from events.IsOn; after that, the row never re-reads
        // the controller.
        var toggle = new ToggleSwitch { IsOn = events.IsOn(graphic), OnContent = "", OffContent = "",
            MinWidth = 0 };
        ToolTipService.SetToolTip(toggle, title);
        toggle.Toggled += (_, _) =>
        {
            // The controller is updated before changed() runs, so the caller sees the new state
            // when it refreshes.
            if (toggle.IsOn) events.Show(graphic); else events.Hide(graphic);
            changed();
        };
        Grid.SetColumn(toggle, 1);
        row.Children.Add(toggle);
        return row;
    }

    /// <summary>One line of a table; a width of zero or less takes the remaining space.</summary>
    public static Grid Row(IReadOnlyList<double> widths, params UIElement?[] cells)
    {
        // Each width makes one column, and zero or less means a star column, so widths [40, 0, 60]
        // give 40 px, the remainder, then 60 px. Cells past widths.Count are dropped, and a null
        // cell leaves its column empty.
        var grid = new Grid { ColumnSpacing = 6 };
        foreach (var width in widths)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = width <= 0
                ? new GridLength(1, GridUnitType.Star) : new GridLength(width) });
        for (var i = 0; i < cells.Length && i < widths.Count; i++)
        {
            UIElement? cell = cells[i];
            if (cell is null) continue;
            Grid.SetColumn((FrameworkElement)cell, i);
            grid.Children.Add(cell);
        }
        return grid;
    }

    /// <summary>A table cell, optionally monospaced or right-aligned.</summary>
    public static TextBlock Cell(string text, double size = 12, bool bold = false,
        double opacity = 1, bool right = false, bool mono = false, bool center = false)
    {
        // The mono path ignores bold. If right and center are both set, center wins because it is
        // assigned last.
        var t = mono ? Kit.Mono(text, size, opacity) : Kit.Label(text, size, bold, opacity);
        if (right) t.HorizontalAlignment = HorizontalAlignment.Right;
        if (center) t.HorizontalAlignment = HorizontalAlignment.Center;
        return t;
    }

    public static UIElement Link(string text, Action click)
    {
        // Zero padding lets the link line up with plain text around it.
        var link = new HyperlinkButton { Content = Kit.Label(text, 12), Padding = new(0), };
        link.Click += (_, _) => click();
        return link;
    }

    // ---- Cameras --------------------------------------------------------------------------

    public static IReadOnlyList<(Guid Id, string Name)> Cameras(Studio studio) =>
        studio.Cameras.Where(c => c.Group.IsAssigned() && !c.IsGraphicContent)
            .Select(c => (c.Id, studio.Settings.CameraDisplayName(c.Id))).ToList();

    /// <summary>
    /// Uses the same display-name lookup as Cameras, so names match the camera list.
    /// </summary>
    public static string CameraName(Studio studio, Guid id) => studio.Settings.CameraDisplayName(id);

    /// <summary>The main window's root, for dialogs.</summary>
    public static XamlRoot? Root => App.Main?.Content?.XamlRoot;

    // ---- Shared bits ----------------------------------------------------------------------

    public static Border Stat(int value, string label)
    {
        // The children are taken by index, 0 being the big number and 1 the label, in the order
        // VStack received them.
        var stack = Kit.VStack(2, SportsUi.Big(value.ToString(), 22, "InkBrush"), Kit.Label(label, 10, false, 0.7));
        ((TextBlock)stack.Children[0]).HorizontalAlignment = HorizontalAlignment.Center;
        ((TextBlock)stack.Children[1]).HorizontalAlignment = HorizontalAlignment.Center;
        return new Border
        {
            Child = stack, Padding = new(8), CornerRadius = new(8),
            Background = RecordingUi.Brush("RecessBrush"), HorizontalAlignment = HorizontalAlignment.Stretch,
        };
    }
}

/// <summary>A card that is rebuilt only when the signature of the state it shows has changed.</summary>
internal abstract class SignatureCard : UserControl
{
    /// <summary>
    /// The section calls back into Build whenever it refreshes, recording the signature first.
    /// </summary>
    private readonly RecordingUi.Section _body;
    /// <summary>
    /// -1 marks "not built yet", so a signature that differs from it leads Refresh to build.
    /// </summary>
    private int _builtFor = -1;

    protected SignatureCard()
    {
        _body = new RecordingUi.Section(() =>
        {
            // The signature is captured before Build, so state that changes while building shows
            // up as a difference on the next Refresh.
            _builtFor = Signature();
            return Build();
        });
        Content = _body;
    }

    protected abstract int Signature();
    protected abstract UIElement Build();

    /// <summary>
    /// This ignores the signature; after a click has changed state, it redraws the card.
    /// </summary>
    protected void Rebuild() => _body.Refresh();

    public void Refresh()
    {
        // Signature runs on every Refresh, so it has to stay cheap; an unchanged signature leaves
        // the existing controls untouched.
        if (Signature() != _builtFor) _body.Refresh();
    }

    /// <summary>
    /// When the card is not yet in a visual tree, this falls back to the main window's root.
    /// </summary>
    protected XamlRoot? Root => XamlRoot ?? App.Main?.Content?.XamlRoot;
}

internal abstract class EventCard(Studio studio) : SignatureCard
{
    protected readonly Studio Studio = studio;
    /// <summary>
    /// These read through Studio on every access, so they always reflect its current objects.
    /// </summary>
    protected EventController Events => Studio.SportsEvents;
    protected SportsEventSettings Settings => Studio.SportsEventSettings;
    protected SportKind Sport => Studio.SportsScoreboardSettings.Sport;

    /// <summary>
    /// Starts at 17 and computes a*31+v for each value, in order: [1, 2] gives 17*31+1 = 528, then
    /// 528*31+2 = 16370. Order matters, and overflow wraps in an unchecked context.
    /// </summary>
    protected static int Fold(IEnumerable<int> values) => values.Aggregate(17,
        (a, v) => a * 31 + v);
}

/// <summary>Pending role requests, each with Allow and Deny.</summary>
internal sealed class RolesCard : SignatureCard
{
    public RolesCard(SportsPaneViewModel vm) => this._vm = vm;
    private SportsPaneViewModel _vm;

    /// <summary>
    /// An empty list is 0. Otherwise the count is combined with the XOR of device-ID hashes, so
    /// list order does not matter. Request text is not part of the signature.
    /// </summary>
    protected override int Signature() => _vm.RoleRequests.Count == 0 ? 0
        : HashCode.Combine(_vm.RoleRequests.Count,
            _vm.RoleRequests.Aggregate(0, (a, r) => a ^ r.DeviceId.GetHashCode()));

    protected override UIElement Build()
    {
        var column = Kit.VStack(8);
        foreach (var request in _vm.RoleRequests)
        {
            // Copying the ID into a local gives each row's closures their own request's ID.
            Guid id = request.DeviceId;
            Grid line = new() { ColumnSpacing = 8 };
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new(1, GridUnitType.Star) });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            TextBlock text = Kit.Label(request.Text, 12);
            line.Children.Add(text);
            // Allow and Deny each report to the view model, then rebuild so the answered request's
            // row is redrawn from the updated list.
            StackPanel buttons = Kit.HStack(6, SportsUi.Pill(L10n.Get("Allow"),
                () => { _vm.AllowRole(id); Rebuild(); }, lit: true),
                SportsUi.Pill(L10n.Get("Deny"), () => { _vm.DenyRole(id); Rebuild(); }));
            Grid.SetColumn(buttons, 1);
            line.Children.Add(buttons);
            column.Children.Add(line);
        }
        return column;
    }
}

/// <summary>The Ticker card; <see cref="SportsTickerViewModel"/> owns every rule.</summary>
internal sealed class TickerCard(SportsTickerViewModel vm, Action openSettings)
    : SignatureCard
{
    /// <summary>
    /// Only these values enter the signature. Speed, edge, picture, label text, sponsors and the
    /// break setting are left out, so changing them does not rebuild the card.
    /// </summary>
    protected override int Signature() => HashCode.Combine(
        vm.HasTicker, vm.OverlayId, vm.Lines.Count, vm.IncludeScore, vm.ShowLabel, vm.IsOnProgram);

    protected override UIElement Build()
    {
        // Until a ticker exists, the card shows only the create pill, and it rebuilds into the
        // full card after creation.
        if (!vm.HasTicker)
        {
            return SportsUi.Pill(vm.CreateButton, () =>
            {
                vm.Create();
                Rebuild();
            }, lit: true, tip: L10n.Get("Add a Ticker overlay set up for scores"), enabled: true);
        }

        var card = Kit.VStack(8);
        // The pill is lit while the ticker is off program, which highlights the action that would
        // put it on.
        Button show = SportsUi.Pill(vm.ShowButton, () =>
        {
            vm.ToggleOnProgram();
            Rebuild();
        }, lit: !vm.IsOnProgram, tip: vm.ShowHelp, enabled: true);
        // The ticker selector appears only when there is more than one ticker; choosing one
        // rebuilds for the newly selected ticker.
        if (vm.Tickers.Count > 1)
        {
            card.Children.Add(Kit.HStack(8, show, Kit.Combo(vm.Tickers, vm.Selected, o => o.Name,
                o =>
                {
                    vm.Select(o.Id);
                    Rebuild();
                })));
        }
        else
        {
            card.Children.Add(show);
        }
        // These toggles write straight to the view model without Rebuild; none of them is in the
        // signature.
        card.Children.Add(Kit.Toggle(L10n.Get("Live score"), vm.IncludeScore, on => vm.IncludeScore = on,
            tip: vm.IncludeScoreHelp));
        if (vm.SponsorsAvailable)
            card.Children.Add(Kit.Toggle(L10n.Get("Sponsors"), vm.IncludeSponsors,
                on => vm.IncludeSponsors = on));
        card.Children.Add(Kit.Toggle(L10n.Get("Keep running during breaks"), vm.KeepRunningInBreaks,
            on => vm.KeepRunningInBreaks = on));
        var label = Kit.Field(vm.LabelPlaceholder, vm.LabelText, t => vm.LabelText = t, width: 100);
        card.Children.Add(Kit.HStack(8,
            Kit.Toggle(L10n.Get("Label"), vm.ShowLabel, on =>
            {
                // ShowLabel is part of the signature, so this toggle rebuilds explicitly.
                vm.ShowLabel = on;
                Rebuild();
            }),
            label));
        card.Children.Add(Kit.Row(L10n.Get("Edge"), Kit.Combo(SportsTickerViewModel.Edges, vm.Edge,
            SportsTickerViewModel.EdgeName, e => vm.Edge = e)));
        card.Children.Add(Kit.Row(L10n.Get("Picture"), Kit.Combo(SportsTickerViewModel.Pictures,
            vm.Picture, SportsTickerViewModel.PictureName, p => vm.Picture = p)));
        card.Children.Add(Kit.SliderRow(L10n.Get("Speed"), SportsTickerViewModel.SpeedRange.Min,
            SportsTickerViewModel.SpeedRange.Max, 10, vm.Speed, v => vm.Speed = v,
            v => ((int)v).ToString()));
        foreach (var line in vm.Lines.ToList())
        {
            // Capturing the ID means each remove button deletes its own line.
            Guid id = line.Id;
            card.Children.Add(Kit.HStack(6,
                Kit.IconButton("\uE894", L10n.Get("Remove"), () =>
                {
                    vm.RemoveLine(id);
                    Rebuild();
                }, size: 12),
                Kit.Label(line.Text, 11)));
        }
        // Enter and the Add pill share Add(). A rebuild follows only when AddLine returns true, so
        // rejected text stays in the box.
        TextBox add = new() { PlaceholderText = vm.AddLinePlaceholder };
        add.MinWidth = 160;
        add.KeyDown += (_, e) =>
        {
            if (e.Key == VirtualKey.Enter) Add();
        };
        void Add()
        {
            if (vm.AddLine(add.Text)) Rebuild();
        }
        card.Children.Add(Kit.HStack(6, add, SportsUi.Pill(L10n.Get("Add"), () => Add())));
        // The card has no settings view of its own; it hands over to the action supplied by the
        // caller.
        card.Children.Add(Kit.TextButton(L10n.Get("More Ticker Settings…"), openSettings));
        return card;
    }
}
