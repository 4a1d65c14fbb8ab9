/*
 * Builds the WinUI controls for browsing scene templates: a themes card, a templates card and an
 * edit card for one scene's template. The first two cards read their state from one
 * SceneTemplateBrowserViewModel that lives as long as this object. Chip, look and tile handlers
 * write their choice back to that view model and then call the owner's refresh action, because
 * controls built here are not updated in place. Tile previews are rendered asynchronously and kept
 * in a static bitmap cache keyed by template and look, so later builds reuse pictures already
 * rendered. Locked choices send the user to the "app.settings" route.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Streams;
using CommunityToolkit.Mvvm.Input;
using PelvaLia.App.Panels.CameraActions;
using PelvaLia.App.Panels.Cameras;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using PelvaLia.Core.Scenes.Templates;
using PelvaLia.Core.ViewModels.Scenes;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Scenes;

/// Theme and template tiles on the Scenes & Layouts rail panel, with the
/// look control shared by the cards.
internal sealed class TemplateCards
{
    private readonly ShellViewModel _shell;
    private readonly SceneTemplateBrowserViewModel _browser;
    /// <summary>
    /// Called after every state change. Selection colours, checked items and tile lists are fixed
    /// when a card is built, so only a new build shows a new state.
    /// </summary>
    private readonly Action _refresh;

    /// <summary>
    /// The unlock check is passed as a lambda, so the browser asks the shell each time rather than
    /// keeping a snapshot.
    /// </summary>
    public TemplateCards(ShellViewModel shell, Action refresh)
    {
        _shell = shell;
        _refresh = refresh;
        _browser = new SceneTemplateBrowserViewModel(
            shell.Studio, SceneHub.InstallerFor(shell), key => shell.ModuleUnlocked(key));
    }

    /// <summary>
    /// One chip per SceneThemeCategory value; the chip matching the browser's Category gets the
    /// selected style. A click sets Category and refreshes, and the grid below shows ThemeTiles as
    /// they stand at build time.
    /// </summary>
    public UIElement ThemesCard(Brush tint)
    {
        var column = new StackPanel { Spacing = 8 };
        var row = new Overlays.WrapFlow { HorizontalSpacing = 6, VerticalSpacing = 6 };
        foreach (var category in Enum.GetValues<SceneThemeCategory>())
        {
            var c = category;
            row.Children.Add(Chip(
                SceneTemplateBrowserViewModel.Title(c), _browser.Category == c, false,
                () => { _browser.Category = c; _refresh(); }));
        }
        column.Children.Add(row);
        column.Children.Add(TileGrid(_browser.ThemeTiles));
        return PanelCards.Card(
            L10n.Get("Themes"), _browser.ThemesSubtitle, _browser.ThemesSummary, column, false, tint);
    }

    /// <summary>
    /// Audience chips pass the browser's lock state only to draw the icon. A locked audience can
    /// still be clicked and selected.
    /// </summary>
    public UIElement TemplatesCard(Brush tint)
    {
        var column = new StackPanel { Spacing = 8 };
        var audiences = new Overlays.WrapFlow { HorizontalSpacing = 6, VerticalSpacing = 6 };
        foreach (var audience in Enum.GetValues<SceneTemplateAudience>())
        {
            var a = audience;
            audiences.Children.Add(Chip(
                SceneTemplateBrowserViewModel.Title(a), _browser.Audience == a, _browser.IsLocked(a),
                () => { _browser.Audience = a; _refresh(); }));
        }
        column.Children.Add(audiences);
        column.Children.Add(LookButton(
            _browser.LookLabel, _browser.LookTooltip, _browser.LookId,
            value => { _browser.LookId = value; _refresh(); }));
        // Shown only while the chosen audience is locked. It is a button so that clicking the
        // "included in" text opens the settings route.
        if (_browser.AudienceLocked)
        {
            var included = new Button { Content = PtzLikeRow(_browser.IncludedIn, "") };
            included.HorizontalAlignment = HorizontalAlignment.Left;
            ToolTipService.SetToolTip(included, _browser.IncludedInTooltip);
            included.Click += (_, _) => _shell.Router.Execute("app.settings");
            column.Children.Add(included);
        }
        column.Children.Add(Heading(_browser.PopularHeading));
        column.Children.Add(TileGrid(_browser.Popular));
        column.Children.Add(Heading(_browser.UniqueHeading));
        column.Children.Add(TileGrid(_browser.Unique));
        return PanelCards.Card(
            L10n.Get("Scene Templates"), _browser.TemplatesSubtitle, _browser.TemplatesSummary,
            column, false, tint);
    }

    /// Edits the open scene's template look, texts and camera shapes.
    public UIElement EditCard(Guid sceneId, Brush tint)
    {
        // A new edit view model is made on each call, so text typed but not applied is not carried
        // into a later build of this card.
        var edit = new SceneTemplateEditViewModel(_shell.Studio, SceneHub.InstallerFor(_shell), sceneId);
        var body = new StackPanel { Spacing = 8 };
        // A null LookId is treated as "" so it matches LookButton's "Template's Own" entry. An id
        // the catalog does not know also shows that label.
        body.Children.Add(LookButton(
            TemplateCatalog.ById(edit.LookId ?? "")?.Name ?? L10n.Get("Template's Own"),
            _browser.LookTooltip, edit.LookId ?? "",
            async value => { await edit.SetLookAsync(value); _refresh(); }));
        // Starts disabled. Refresh turns it on only when CanApply holds after a text change.
        var apply = new Button
        {
            Content = new TextBlock { Text = L10n.Get("Apply"), TextWrapping = TextWrapping.NoWrap },
            IsEnabled = false,
            HorizontalAlignment = HorizontalAlignment.Left,
        };

        void Refresh() => apply.IsEnabled = edit.CanApply;

        // Adds the caption and then the box to body, so fields appear in the order they are
        // called. Each keystroke writes through to the edit view model and then rechecks Apply.
        TextBox? Field(string label, string value, Action<string> set)
        {
            var box = new TextBox { Text = value, Header = null, PlaceholderText = label };
            box.TextChanged += (_, _) => { set(box.Text); Refresh(); };
            body.Children.Add(new TextBlock
            {
                Text = label, FontSize = 11, Opacity = 0.7, TextWrapping = TextWrapping.NoWrap,
            });
            body.Children.Add(box);
            return box;
        }

        Field(L10n.Get("Title"), edit.Title, v => edit.Title = v);
        // Subtitle and panel heading boxes appear only when the template has those parts, so a
        // template may show just the Title box.
        if (edit.HasSubtitle)
            Field(L10n.Get("Subtitle"), edit.Subtitle, v => edit.Subtitle = v);
        if (edit.HasPanel)
            Field(L10n.Get("Panel Heading"), edit.PanelTitle, v => edit.PanelTitle = v);

        // Awaits ApplyAsync before refreshing, so the owner rebuilds from the applied state.
        apply.Click += async (_, _) => { await edit.ApplyAsync(); _refresh(); };
        body.Children.Add(apply);

        // Shape each camera slot; the camera itself stays as the scene has it.
        for (var slot = 0; slot < edit.SlotCount; slot++)
        {
            // An empty slot gets a caption in place of a shape picker, because there is no camera
            // to shape.
            if (!edit.SlotHasCamera(slot))
            {
                body.Children.Add(PanelCards.Caption(edit.EmptySlotText, 11, 0.7));
                continue;
            }
            var line = new Grid { ColumnSpacing = 8 };
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            line.Children.Add(new TextBlock
            {
                Text = edit.SlotLabel(slot), FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.NoWrap,
            });
            // This array fixes both the item order and the mapping from SelectedIndex back to a
            // kind. If the current kind is not in the array, IndexOf returns -1 and nothing is
            // selected.
            var shapes = Enum.GetValues<CameraShapeKind>();
            var box = new ComboBox { MinWidth = 130 };
            foreach (var kind in shapes) box.Items.Add(L10n.Get(kind.ToString()));
            box.SelectedIndex = Array.IndexOf(shapes, edit.ShapeOf(slot).Kind);
            // A for-loop variable is shared by all iterations. Without this copy, every handler
            // would see slot equal to SlotCount.
            var s = slot;
            box.SelectionChanged += async (_, _) =>
            {
                // SelectedIndex is set before this handler is attached, so the initial value does
                // not trigger it. The guard skips a cleared selection and picking the current kind
                // again, which avoids a pointless SetShapeAsync. The new CameraShape sets only
                // Kind; its other members keep their defaults.
                if (box.SelectedIndex < 0 || shapes[box.SelectedIndex] == edit.ShapeOf(s).Kind) return;
                await edit.SetShapeAsync(s, new CameraShape { Kind = shapes[box.SelectedIndex] });
                _refresh();
            };
            Grid.SetColumn(box, 1);
            line.Children.Add(box);
            body.Children.Add(line);
        }
        return PanelCards.Card(edit.CardTitle, edit.CardSubtitle, null, body, true, tint);
    }

    private static UIElement PtzLikeRow(string text, string glyph) =>
        new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6,
            Children =
            {
                PanelCards.Icon("\uE72E", 11),
                new TextBlock { Text = text, FontSize = 12, TextWrapping = TextWrapping.NoWrap },
            },
        };

    /// <summary>
    /// Section label used above the popular and unique tile grids.
    /// </summary>
    private static TextBlock Heading(string text) => new()
    {
        Text = text, FontSize = 11, FontWeight = FontWeights.SemiBold, Opacity = 0.7,
        TextWrapping = TextWrapping.NoWrap,
    };

    /// A single-choice chip, padlocked while its module is locked.
    private UIElement Chip(string text, bool selected, bool locked, Action click)
    {
        // Selected chips get a fixed white text brush. Unselected chips pass null, so they keep
        // the default foreground.
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        content.Children.Add(new TextBlock
        {
            Text = text, FontSize = 11, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.NoWrap,
            Foreground = selected ? PanelBrushes.Hex("#FFFFFF") : null,
        });
        // This is the same icon the locked tile badge uses. It only marks the chip and does not
        // stop the click.
        if (locked) content.Children.Add(PanelCards.Icon("\uE72E", 9));
        var chip = new Button
        {
            Content = content,
            Padding = new Thickness(10, 5, 10, 5),
            CornerRadius = new CornerRadius(14),
            Background = selected ? PanelBrushes.Static("ActionBrush") : PanelBrushes.Hex("#8E8E93", 48),
        };
        chip.Click += (_, _) => click();
        return chip;
    }

    /// The look choice: the template's own, or a theme from any category.
    private UIElement LookButton(
        string label, string tooltip, string currentId, Action<string> choose)
    {
        // The empty id means the template's own look. It is checked only when currentId is empty.
        var flyout = new MenuFlyout();
        var auto = new ToggleMenuFlyoutItem
        {
            Text = L10n.Get("Template's Own"), IsChecked = currentId.Length == 0,
        };
        auto.Click += (_, _) => choose("");
        flyout.Items.Add(auto);
        // Each category becomes a submenu listing TemplateCatalog.Themed(category). Entries are
        // checked by comparing ids with currentId. Picking the already-checked entry still calls
        // choose.
        foreach (var category in Enum.GetValues<SceneThemeCategory>())
        {
            var sub = new MenuFlyoutSubItem { Text = SceneTemplateBrowserViewModel.Title(category) };
            foreach (var theme in TemplateCatalog.Themed(category))
            {
                var t = theme;
                var item = new ToggleMenuFlyoutItem { Text = theme.Name, IsChecked = theme.Id == currentId };
                item.Click += (_, _) => choose(t.Id);
                sub.Items.Add(item);
            }
            flyout.Items.Add(sub);
        }
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        stack.Children.Add(new TextBlock
        {
            Text = L10n.Get("Look"), FontSize = 12, Opacity = 0.7, VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap,
        });
        var button = new DropDownButton
        {
            Content = new TextBlock { Text = label, FontSize = 12, TextWrapping = TextWrapping.NoWrap },
            Flyout = flyout,
        };
        ToolTipService.SetToolTip(button, tooltip);
        stack.Children.Add(button);
        return stack;
    }

    private UIElement TileGrid(IReadOnlyList<TemplateTile> tiles)
    {
        var grid = new Overlays.WrapFlow { HorizontalSpacing = 8, VerticalSpacing = 8 };
        foreach (var tile in tiles) grid.Children.Add(Tile(tile));
        return grid;
    }

    private UIElement Tile(TemplateTile tile)
    {
        // A locked tile opens the settings instead of adding a scene.
        var frame = new Border
        {
            Width = 150, Height = 150 * 9.0 / 16.0, CornerRadius = new CornerRadius(6),
            Background = PanelBrushes.Hex("#000000"), BorderBrush = null, BorderThickness = new Thickness(2),
        };
        // The ring and the image share one Grid cell, with the image above it, so the spinner is
        // covered once a picture arrives. The lock badge is added last, so it sits on top.
        var stack = new Grid();
        var ring = new ProgressRing { IsActive = true, Width = 18, Height = 18 };
        stack.Children.Add(ring);
        var image = new Image { Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill };
        stack.Children.Add(image);
        if (tile.IsLocked)
        {
            var badge = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(4), Padding = new Thickness(4), CornerRadius = new CornerRadius(10),
                Background = PanelBrushes.Hex("#000000", 160),
                Child = PanelCards.Icon("\uE72E", 10),
            };
            stack.Children.Add(badge);
        }
        frame.Child = stack;
        // Fire-and-forget: the tile returns at once and the picture fills in later. The cache key
        // uses the browser's LookId at this moment.
        _ = LoadPictureAsync(tile.Template, image, ring);

        var column = new StackPanel { Width = 150, Spacing = 3, Children = { frame } };
        column.Children.Add(new TextBlock
        {
            Text = tile.Template.Name, FontSize = 11, MaxLines = 2,
            TextWrapping = TextWrapping.WrapWholeWords, TextTrimming = TextTrimming.CharacterEllipsis,
        });
        ToolTipService.SetToolTip(column, tile.Tooltip);

        column.PointerEntered += (_, _) => frame.BorderBrush = PanelBrushes.Static("ActionBrush");
        column.PointerExited += (_, _) => frame.BorderBrush = null;
        // A locked tile only opens settings. Otherwise the template is added. If a scene comes
        // back it opens in the tray's scene editor, and the owner refreshes whether or not a scene
        // was added.
        column.Tapped += async (_, _) =>
        {
            if (tile.IsLocked) { _shell.Router.Execute("app.settings"); return; }
            var scene = await _browser.AddAsync(tile);
            if (scene is not null) _shell.Tray.Present(TraySurface.SceneEditor(scene.Id));
            _refresh();
        };
        return column;
    }

    /// <summary>
    /// Static, so every TemplateCards instance shares it. Nothing in this class removes entries.
    /// </summary>
    private static readonly Dictionary<string, BitmapImage> Pictures = new();

    /// One rendered picture per template and look, built off-screen and cached
    /// for the session.
    private async Task LoadPictureAsync(SceneTemplate template, Image image, ProgressRing ring)
    {
        // Template "abc" with look "xyz" gives "abc|xyz". A theme template, or no chosen look,
        // gives "abc|", because a look does not restyle a theme.
        var key = template.Id + "|" + (template.Group.IsTheme || _browser.LookId.Length == 0 ? "" : _browser.LookId);
        if (Pictures.TryGetValue(key, out var cached))
        {
            image.Source = cached;
            ring.IsActive = false;
            ring.Visibility = Visibility.Collapsed;
            return;
        }
        // Unless the template is itself a theme, a picked look restyles it
        // with that theme.
        if (!template.Group.IsTheme && _browser.LookId.Length > 0)
        {
            // An id the catalog does not find leaves the template unstyled, yet the result is
            // still stored under the look's key.
            var look = TemplateCatalog.ById(_browser.LookId);
            if (look is not null) template = template.Styled(look);
        }
        // The preview is composed with the template's own texts and resolved shapes, not a scene's
        // edited values, at the preview layer.
        var composed = TemplateComposer.Compose(
            template, template.Title, template.Subtitle, template.PanelTitle,
            template.ResolvedShapes(), TemplateLayer.Preview, audience: template.Group.Audience);
        // A 0.15 scale keeps the preview small. On a null result the ring stops but stays visible,
        // and nothing is cached, so a later build tries the render again.
        var png = await SceneHub.TemplateRenderer.RenderPngAsync(composed, scale: 0.15);
        if (png is null) { ring.IsActive = false; return; }
        var stream = new InMemoryRandomAccessStream();
        try
        {
            // Writing leaves the stream position at the end. Seeking back to 0 lets SetSourceAsync
            // read the PNG from its start.
            await stream.WriteAsync(png.AsBuffer());
            stream.Seek(0);
            var bitmap = new BitmapImage();
            await bitmap.SetSourceAsync(stream);
            Pictures[key] = bitmap;
            image.Source = bitmap;
        }
        finally { stream.Dispose(); }
        ring.IsActive = false;
        ring.Visibility = Visibility.Collapsed;
    }
}
