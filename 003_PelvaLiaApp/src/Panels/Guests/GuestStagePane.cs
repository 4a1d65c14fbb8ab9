/*
 * Builds, entirely in code, a WinUI settings panel for the guest stage of one scene, driven by a
 * per-scene view model. Every change to the studio's guests or to the shell's control level, and
 * most clicks that alter which controls should show, throw the whole tree away and rebuild it from
 * the view model. The control level decides what appears: More adds the enable toggle and the
 * template, layout, background and border cards, and Full adds timing sliders and border
 * animation. Previews draw each tile from a normalized rectangle on a 16:9 canvas, with stroke
 * colours taken from the border style.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Guests;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Settings;
using PelvaLia.Core.ViewModels.Guests;
using PelvaLia.Core.ViewModels.Shell;
using static PelvaLia.App.Panels.Overlays.Kit;

namespace PelvaLia.App.Panels.Guests;

public sealed class GuestStagePane : UserControl
{
    readonly ShellViewModel _shell;
    readonly GuestStagePanelViewModel _vm;
    /// <summary>
    /// This is the pane's only Content, and each rebuild clears and refills it.
    /// </summary>
    readonly StackPanel _host = new()
    {
        Spacing = 14,
        Padding = new Thickness(0, 6, 0, 6),
    };

    public GuestStagePane(ShellViewModel shell, Guid sceneId)
    {
        _shell = shell;
        // The pane creates its own view model for this scene, and each rebuild reads the current
        // section back from it.
        _vm = new GuestStagePanelViewModel(shell.Studio, sceneId);
        Content = _host;
        // Handlers are attached on Loaded and removed on Unloaded, so a pane off screen does not
        // rebuild. A pane that loads again subscribes again and builds its first tree here.
        Loaded += (_, _) => { shell.Studio.Guests.Changed += Rebuild; shell.Level.Changed += Rebuild; Rebuild(); };
        Unloaded += (_, _) => { shell.Studio.Guests.Changed -= Rebuild; shell.Level.Changed -= Rebuild; };
    }

    /// <summary>
    /// True when controls tagged with this level should show at the shell's current level.
    /// </summary>
    bool Level(ControlLevel l) => _shell.Level.IsVisible(l);

    void Rebuild()
    {
        // Change events may arrive off the UI thread, and then the rebuild is queued onto the
        // pane's dispatcher instead. A null DispatcherQueue fails the pattern, so the rebuild runs
        // on the calling thread.
        if (DispatcherQueue is { HasThreadAccess: false } q) { q.TryEnqueue(Rebuild); return; }
        // Nothing from the previous tree is kept, so every control's state must come back from the
        // view model below.
        _host.Children.Clear();

        var section = _vm.Section;

        // The title and subtitle fill the star column, and the enable toggle sits at its natural
        // width in the right column.
        var header = new Grid { ColumnSpacing = 10 };
        header.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        header.Children.Add(VStack(1, Label(GuestStagePanelViewModel.Title, 14, true, 1),
            Caption(GuestStagePanelViewModel.Subtitle, 10, 0.7)));
        if (Level(ControlLevel.More))
        {
            var on = Toggle("", section.IsEnabled, _vm.SetEnabled, _vm.EnabledTooltip);
            Grid.SetColumn(on, 1);
            header.Children.Add(on);
        }
        _host.Children.Add(header);

        // With no slots, only the header and this notice are shown, and every other card is
        // skipped.
        if (!_vm.HasSlots)
        {
            _host.Children.Add(Card(null, VStack(6,
                Label(GuestStagePanelViewModel.NoSlotsTitle, 12, true, 1),
                Caption(GuestStagePanelViewModel.NoSlotsBody, 10, 0.7))));
            return;
        }

        // Cards are stacked in order: Preview, Template, On the stage, Layout, Background and
        // Borders, and the More level gates Template, Layout, Background and Borders.
        _host.Children.Add(Card(L10n.Get("Preview"), PreviewCard(section)));
        if (Level(ControlLevel.More)) _host.Children.Add(Card(L10n.Get("Template"), TemplateCard(section)));
        _host.Children.Add(Card(L10n.Get("On the stage"), OnStageCard(section)));
        if (Level(ControlLevel.More)) _host.Children.Add(Card(L10n.Get("Layout"), LayoutCard(section)));
        if (Level(ControlLevel.More)) _host.Children.Add(Card(L10n.Get("Background"), BackgroundCard(section)));
        if (Level(ControlLevel.More)) _host.Children.Add(Card(L10n.Get("Borders"), BordersCard(section)));
    }

    /// <summary>
    /// The title label is added only when a title is given, which is why the no-slots notice,
    /// passing null, has none.
    /// </summary>
    static Border Card(string? title, UIElement body)
    {
        var stack = new StackPanel { Spacing = 8 };
        if (title is not null) stack.Children.Add(Label(title, 11, true, 1));
        stack.Children.Add(body);
        return new Border
        {
            Child = stack,
            Padding = new Thickness(10),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            BorderBrush = Hex("#808080", 60),
            Background = Hex("#808080", 20),
        };
    }

    /// <summary>
    /// The border colour for a tile role, read live off the current border style.
    /// </summary>
    static Brush Role(GuestTileRole r, GuestBorderStyle b)
    {
        // Components run from 0 to 1 and are truncated to bytes. For example, 0.5 * 255 = 127.5
        // becomes 127. Alpha is forced to 255, so the colour's own alpha plays no part here.
        var c = b.Colour(r);
        return Hex(ToHex(
            Windows.UI.Color.FromArgb(255,
                (byte)(c.Red * 255), (byte)(c.Green * 255), (byte)(c.Blue * 255)), false));
    }

    static UIElement Boxes(GuestStageLayout layout, GuestStageOptions options, double width, string[] labels)
    {
        // The canvas is always 16:9, so a width of 320 gives a height of 180. Placement rectangles
        // are fractions of this size.
        double height = width * 9.0 / 16.0;
        var canvas = new Canvas
        {
            Width = width,
            Height = height,
            Background = Hex("#000000", 140),
        };
        foreach (var p in layout.Placements)
        {
            // A placement 0.25 wide and 0.25 tall on a 320 by 180 canvas becomes an 80 by 45 box.
            double w = p.Rect.Width * width, h = p.Rect.Height * height;
            // Rectangles get corners of 6% of their shorter side, so an 80 by 45 box gets a radius
            // of 2.7.
            Microsoft.UI.Xaml.Shapes.Shape shape = p.Shape == GuestTileShape.Circle
                ? new Microsoft.UI.Xaml.Shapes.Ellipse()
                : new Microsoft.UI.Xaml.Shapes.Rectangle
                  {
                      RadiusX = Math.Min(w, h) * 0.06,
                      RadiusY = Math.Min(w, h) * 0.06,
                  };
            shape.Width = w;
            shape.Height = h;
            shape.Stroke = Role(p.Role, options.Border);
            // Speaking and co-speaking tiles get a 2 pixel ring, and all other roles get 1.
            shape.StrokeThickness = p.Role is GuestTileRole.Speaking or GuestTileRole.CoSpeaking ? 2 : 1;
            // Overflow tiles are filled more opaquely, with alpha 90 against 50, so they stand out
            // from the real guests.
            shape.Fill = Hex("#808080", p.Role == GuestTileRole.Overflow ? (byte)90 : (byte)50);
            Canvas.SetLeft(shape, p.Rect.X * width);
            Canvas.SetTop(shape, p.Rect.Y * height);
            canvas.Children.Add(shape);
            // The count of hidden guests is drawn only when the overflow box is wider than 20
            // pixels. Its font size is 22% of the box height, with a floor of 7, so a 45 pixel box
            // gets 9.9. The label sits 2 pixels in from the left and 30% of the way down.
            if (p.Role == GuestTileRole.Overflow && w > 20)
            {
                var more = Label(L10n.Get("+%lld MORE", p.Represents), Math.Max(7, h * 0.22), true, 1);
                Canvas.SetLeft(more, p.Rect.X * width + 2);
                Canvas.SetTop(more, p.Rect.Y * height + h * 0.30);
                canvas.Children.Add(more);
            }
        }
        return canvas;
    }

    UIElement PreviewCard(GuestStageSection section)
    {
        // The layout is asked for at 16:9. It is drawn 320 wide, which makes it 180 tall, and the
        // Viewbox scales it to fit 170.
        var layout = _vm.PreviewLayout(16.0 / 9);
        var stack = new StackPanel { Spacing = 6 };
        stack.Children.Add(new Viewbox
        {
            Child = Boxes(layout, section.Options, 320, []),
            Height = 170,
            StretchDirection = StretchDirection.Both,
        });
        // An empty stage still draws its layout, and this caption goes under it.
        if (section.SlotIds.Count == 0)
            stack.Children.Add(Caption(GuestStagePanelViewModel.NobodyOnStageText, 10, 0.7));
        return stack;
    }

    UIElement TemplateCard(GuestStageSection section)
    {
        var wrap = new WrapFlow();
        // One button per template, each showing a small layout built from options that hold only
        // that template.
        foreach (var t in GuestStagePanelViewModel.Templates)
        {
            var template = t;
            var options = new GuestStageOptions { Template = template };
            bool chosen = section.Options.Template == template;
            var button = new Button
            {
                Padding = new Thickness(8),
                Width = 160,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Content = VStack(4,
                    new Viewbox
                    {
                        Child = Boxes(GuestStagePanelViewModel.SampleLayout(options, 4), options, 144, []),
                        Height = 81,
                    },
                    Label(GuestStageNames.Name(template), 11, true, 1),
                    Caption(GuestStageNames.Summary(template), 9, 0.65)),
            };
            // The template in use gets the accent style, which is how the current choice is
            // marked.
            if (chosen) button.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
            // Rebuilding after the change moves the accent to the newly chosen button.
            button.Click += (_, _) => { _vm.SetTemplate(template); Rebuild(); };
            wrap.Children.Add(button);
        }
        return wrap;
    }

    UIElement OnStageCard(GuestStageSection section)
    {
        var stack = new StackPanel { Spacing = 4 };
        // Each slot becomes one row: an on-stage tick, a number badge, a name that takes the spare
        // width, and an optional anchor box.
        foreach (var slot in _vm.Slots)
        {
            var s = slot;
            bool on = _vm.IsOnStage(s.Id);
            var row = new Grid { ColumnSpacing = 8 };
            row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

            // The glyph and tooltip both follow the on-stage state. The click rebuilds so that
            // they, and the anchor column, match the new state.
            var tick = IconButton(on ? GuideIcon.CheckOn.Glyph() : GuideIcon.CheckOff.Glyph(),
                on ? L10n.Get("Take this guest off the stage")
                   : L10n.Get("Put this guest on the stage"),
                () => { _vm.ToggleOnStage(s.Id); Rebuild(); }, 12);
            row.Children.Add(tick);

            var number = new Border
            {
                Child = Label(s.DisplayNumber, 10, true, 1),
                Background = Static("BrandAmberBrush"),
                Padding = new Thickness(5, 1, 5, 1),
                CornerRadius = new CornerRadius(3),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(number, 1);
            row.Children.Add(number);

            var name = Label(s.PlaceholderName, 11, false, 1);
            Grid.SetColumn(name, 2);
            row.Children.Add(name);

            // The anchor box appears only for guests who are on the stage, at More level. It is
            // checked when this slot is the section's anchor.
            if (on && Level(ControlLevel.More))
            {
                var anchor = Check(L10n.Get("Anchor"), section.AnchorSlotId == s.Id,
                    v => { _vm.SetAnchor(s.Id, v); Rebuild(); });
                ToolTipService.SetToolTip(anchor, L10n.Get("Keep this guest in a big box whoever is talking"));
                Grid.SetColumn(anchor, 3);
                row.Children.Add(anchor);
            }
            stack.Children.Add(row);
        }
        return stack;
    }

    UIElement LayoutCard(GuestStageSection section)
    {
        var o = section.Options;
        var stack = new StackPanel { Spacing = 8 };

        stack.Children.Add(Row(L10n.Get("Waiting guests"),
            Segmented(Enum.GetValues<GuestStageEdge>(), _vm.WaitingEdge, e => GuestStageNames.Name(e), e => _vm.SetWaitingEdge(e)),
            110));
        // The number of big boxes can only be one or two.
        stack.Children.Add(Row(L10n.Get("Big boxes"),
            Segmented<int>([1, 2], _vm.FeaturedCount,
                n => n == 1 ? L10n.Get("One") : L10n.Get("Two"), n => _vm.SetFeaturedCount(n)),
            110));
        stack.Children.Add(Row(L10n.Get("Big box shape"),
            Segmented(Enum.GetValues<GuestTileShape>(), _vm.FeaturedShape, s => GuestStageNames.Name(s), s => _vm.SetFeaturedShape(s)),
            110));
        stack.Children.Add(Row(L10n.Get("Waiting shape"),
            Segmented(Enum.GetValues<GuestTileShape>(), _vm.WaitingShape, s => GuestStageNames.Name(s), s => _vm.SetWaitingShape(s)),
            110));
        // The timing controls appear only at Full level.
        if (Level(ControlLevel.Full))
        {
            // Waiting boxes range from 20% to 80% of the speaker box's height, in steps of 1%.
            stack.Children.Add(Tip(SliderRow(L10n.Get("Waiting size"), 0.2, 0.8, 0.01, o.WaitingRelativeHeight,
                _vm.SetWaitingRelativeHeight, GuestStagePanelViewModel.Percent),
                L10n.Get("How tall a waiting box is next to the one that is talking")));
            stack.Children.Add(Tip(SliderRow(L10n.Get("Hold the speaker"), 0, 6, 0.1, o.SpeakerHoldSeconds,
                _vm.SetSpeakerHold, GuestStagePanelViewModel.Seconds),
                L10n.Get("How long the big box stays with someone after they stop talking. Too short and the panel flips on every cough.")));
            // This toggle rebuilds because the takeover slider below reads its state when it is
            // created.
            stack.Children.Add(Tip(Toggle(L10n.Get("Wait for speaker"), o.WaitsForSpeakerToFinish, v => { _vm.SetWaitsForSpeaker(v); Rebuild(); }),
                L10n.Get("The big box moves only when the person in it stops talking, never because someone else started talking over them.")));
            // When the panel does not wait for the speaker, this slider is shown at half opacity
            // and ignores input, but it keeps its value.
            var takeover = SliderRow(L10n.Get("Talking after"), 0, 2, 0.1, o.SpeechStartSustainSeconds,
                _vm.SetSpeechStartSustain, GuestStagePanelViewModel.Seconds);
            takeover.IsHitTestVisible = o.WaitsForSpeakerToFinish;
            takeover.Opacity = o.WaitsForSpeakerToFinish ? 1 : 0.5;
            stack.Children.Add(Tip(takeover,
                L10n.Get("How long someone must keep talking before it counts as them starting, so a cough or a quick reply never takes the big box.")));
        }
        // This toggle does not rebuild, because nothing else in the panel depends on it.
        stack.Children.Add(Toggle(L10n.Get("Show names"), section.ShowsNameLabels, v => _vm.SetShowsNames(v)));
        return stack;
    }

    /// <summary>Attach a tooltip to a control and hand the control back.</summary>
    static UIElement Tip(UIElement e, string tip)
    {
        ToolTipService.SetToolTip(e, tip);
        return e;
    }

    UIElement BackgroundCard(GuestStageSection section)
    {
        var stack = new StackPanel { Spacing = 8 };
        var choice = _vm.BackgroundChoice;
        // Any choice other than Scene, Color or Image is labelled Video. Changing the choice
        // rebuilds, so the editor below matches it.
        stack.Children.Add(Segmented(Enum.GetValues<GuestBackgroundChoice>(), choice,
            c => c switch
            {
                GuestBackgroundChoice.Scene => L10n.Get("Scene"),
                GuestBackgroundChoice.Color => L10n.Get("Color"),
                GuestBackgroundChoice.Image => L10n.Get("Image"),
                _ => L10n.Get("Video"),
            }, c => { _vm.SetBackgroundChoice(c); Rebuild(); }));

        var bg = section.Options.Background;
        switch (choice)
        {
            case GuestBackgroundChoice.Scene:
                stack.Children.Add(Caption(_vm.BackgroundHint, 10, 0.7));
                break;
            case GuestBackgroundChoice.Color:
                // The stored colour is written as hex without alpha. Edits go the other way:
                // "#FF8000" gives 1.0, about 0.502 and 0.0.
                var hex = ToHex(Windows.UI.Color.FromArgb(255, (byte)(bg.Red * 255), (byte)(bg.Green * 255), (byte)(bg.Blue * 255)), false);
                stack.Children.Add(ColorField(L10n.Get("Stage color"), hex,
                    h =>
                    {
                        var c = ParseHex(h);
                        _vm.SetBackgroundColor(c.R / 255.0, c.G / 255.0, c.B / 255.0);
                    }, false));
                break;
            // Image and Video share this branch, and the flag asks for video media only when Video
            // is chosen.
            default:
                var media = _vm.Media(choice == GuestBackgroundChoice.Video);
                // When there is no media of the chosen kind, the hint is shown instead of an empty
                // list.
                if (media.Count == 0)
                {
                    stack.Children.Add(Caption(_vm.BackgroundHint, 10, 0.7));
                }
                else
                {
                    // The entry whose id matches the stored background is preselected. If none
                    // matches, the first entry is used, so the combo never starts empty.
                    var chosen = media.FirstOrDefault(m => bg.MediaId == m.Item1, media[0]);
                    stack.Children.Add(Combo(media, chosen, m => m.Item2, m => _vm.SetBackgroundMedia(m.Item1), 180));
                }
                break;
        }
        return stack;
    }

    UIElement BordersCard(GuestStageSection section)
    {
        var bo = section.Options.Border;
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(Caption(L10n.Get("The ring is how the audience knows who is talking without anyone saying so."), 10, 0.7));

        // Each row edits only red, green and blue, and the alpha of the colour being replaced is
        // carried into the new one.
        UIElement ColourRow(string label, GuestTileRole role, GuestBorderColour c) =>
            Row(label, ColorField("", ToHex(Windows.UI.Color.FromArgb(255, (byte)(c.Red * 255), (byte)(c.Green * 255), (byte)(c.Blue * 255)), false),
                h => { var rgb = ParseHex(h); _vm.SetBorderColour(role, new GuestBorderColour(rgb.R / 255.0, rgb.G / 255.0, rgb.B / 255.0, c.Alpha)); }, false), 110);

        stack.Children.Add(ColourRow(L10n.Get("Talking now"), GuestTileRole.Speaking, bo.Speaking));
        stack.Children.Add(ColourRow(L10n.Get("Second speaker"), GuestTileRole.CoSpeaking, bo.CoSpeaking));
        stack.Children.Add(ColourRow(L10n.Get("Waiting"), GuestTileRole.Waiting, bo.Waiting));
        if (Level(ControlLevel.Full))
        {
            stack.Children.Add(Row(L10n.Get("Animation"),
                Segmented(Enum.GetValues<GuestBorderAnimation>(), bo.Animation, a => GuestStageNames.Name(a), a => { _vm.SetBorderAnimation(a); Rebuild(); }),
                110));
            // The cycle slider is shown only while an animation is set. Changing the animation
            // rebuilds, so the slider appears or goes away with it.
            if (bo.Animation != GuestBorderAnimation.None)
                stack.Children.Add(SliderRow(L10n.Get("Cycle"), 0.6, 8.0, 0.1, bo.AnimationCycleSeconds, _vm.SetAnimationCycle, GuestStagePanelViewModel.Seconds));
        }
        return stack;
    }
}
