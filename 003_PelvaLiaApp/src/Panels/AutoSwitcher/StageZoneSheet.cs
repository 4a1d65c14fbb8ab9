/*
 * Shows a modal dialog where the user draws a new polygonal stage zone, or edits an existing one,
 * over a live preview of one camera. Pointer events on a transparent canvas become fractional 0–1
 * coordinates for the drawing view model, and Redraw then rebuilds the overlay and the button
 * states from that model. Saving goes through the editor, and a successful save or clear hides the
 * dialog. Once the dialog has closed, a zone that did not exist before is offered one naming
 * prompt. The camera preview is attached when the dialog opens and detached when it closes.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using PelvaLia.App.Panels.Cameras;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.ViewModels.Cameras;
using PelvaLia.Core.AutoSwitcher;
using PelvaLia.Core.Localization;
using PelvaLia.Core.ViewModels.AutoSwitcher;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.AutoSwitcher;

/// Draw the zone over the camera preview. A newly saved zone is offered
/// one name dialog afterwards.
internal sealed class StageZoneSheet
{
    private readonly ShellViewModel _shell;
    private readonly Guid _camera;
    private readonly StageZoneEditor _editor;
    private readonly PtzPositionedStageZone? _existing;
    private readonly StageZoneDrawingViewModel _vm;

    private ContentDialog? _dialog;
    private SwapChainPanel? _panel;
    private IPreviewSurface? _surface;
    private bool _saved;
    private PtzPositionedStageZone? _newZone;

    /// <summary>
    /// All coordinate maths in this class assumes this 720×405 size, as do the panel, Fraction,
    /// Redraw and AttachPreview. The transparent brush keeps the canvas hit-testable, because a
    /// canvas with no background would not receive pointer events.
    /// </summary>
    private readonly Canvas _overlay = new()
    {
        Width = 720, Height = 405, Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
    };
    private static readonly Windows.UI.Color Cyan = Windows.UI.Color.FromArgb(255, 0, 200, 255);
    private readonly TextBlock _instruction = new()
    {
        FontSize = 12, FontWeight = Microsoft.UI.Text.FontWeights.Medium,
        Foreground = PanelBrushes.Hex("#FFFFFF"), TextWrapping = TextWrapping.NoWrap,
    };
    private readonly Button _finish = new() { Content = new TextBlock { Text = L10n.Get("Finish Zone"), TextWrapping = TextWrapping.NoWrap } };
    private readonly Button _undo = new() { Content = new TextBlock { Text = L10n.Get("Undo"), TextWrapping = TextWrapping.NoWrap } };

    private StageZoneSheet(ShellViewModel shell, Guid camera, PtzPositionedStageZone? existing)
    {
        _shell = shell; _camera = camera;
        _editor = new StageZoneEditor(shell.Studio);
        _existing = existing;
        // The drawing model starts from the existing zone's shape, or from nothing when a new zone
        // is created.
        _vm = new StageZoneDrawingViewModel(existing?.Zone);
    }

    /// <summary>
    /// Show is the entry point. An explicit zoneId decides which zone is used. Without one, and
    /// with edit true, the camera's active zone from settings is used. Otherwise a new zone is
    /// drawn. A zoneId that matches nothing also falls through to drawing a new zone.
    /// </summary>
    public static async void Show(ShellViewModel shell, Guid camera, XamlRoot? root, Guid? zoneId = null, bool edit = true)
    {
        if (root is null) return;
        // This editor instance is used only to look up zones and check capacity before the sheet
        // exists.
        var probe = new StageZoneEditor(shell.Studio);
        var existing = zoneId is { } id
            ? probe.Zones(camera).FirstOrDefault(z => z.Id == id)
            : edit && shell.Studio.Settings.ActiveStageZoneIdsBySource.TryGetValue(camera, out var active)
                ? probe.Zones(camera).FirstOrDefault(z => z.Id == active)
                : null;
        // With no zone to edit and no room for another zone, nothing is shown.
        if (existing is null && !probe.CanAdd(camera)) return;
        await new StageZoneSheet(shell, camera, existing).RunAsync(root);
    }

    private async Task RunAsync(XamlRoot root)
    {
        var container = new StackPanel { Spacing = 8, Width = 720 };
        var title = new Grid { ColumnSpacing = 8 };
        title.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        title.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var copy = new StackPanel();
        copy.Children.Add(new TextBlock { Text = StageZoneDrawingViewModel.Title, FontSize = 16, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, TextWrapping = TextWrapping.NoWrap });
        copy.Children.Add(new TextBlock { Text = StageZoneDrawingViewModel.Subtitle, FontSize = 12, Opacity = 0.7, TextWrapping = TextWrapping.WrapWholeWords });
        title.Children.Add(copy);
        // Only a zone being edited can be cleared.
        if (_vm.IsEditing)
        {
            var remove = new Button
            {
                Content = new TextBlock { Text = L10n.Get("Clear Zone"), TextWrapping = TextWrapping.NoWrap, Foreground = PanelBrushes.Ink("#FF453A") },
            };
            // Clearing sets _saved but leaves _newZone null, so no name prompt follows.
            remove.Click += (_, _) => { _editor.Clear(_camera, _existing!.Id); _saved = true; _dialog?.Hide(); };
            Grid.SetColumn(remove, 1);
            title.Children.Add(remove);
        }
        container.Children.Add(title);

        // Grid children stack in the order they are added: the preview at the bottom, the drawing
        // overlay above it, and the top bar on top.
        var stack = new Grid { Width = 720, Height = 405 };
        _panel = new SwapChainPanel { Width = 720, Height = 405 };
        stack.Children.Add(_panel);
        stack.Children.Add(_overlay);
        stack.Children.Add(TopBar());
        container.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(8), Background = PanelBrushes.Hex("#000000"), Child = stack,
        });

        _overlay.PointerPressed += OnPressed;
        _overlay.PointerMoved += OnMoved;
        _overlay.PointerReleased += OnReleased;
        _overlay.PointerExited += (_, _) => { _vm.Hover = null; Redraw(); };
        // Finish returns whether the model accepted the outline, and only then is a save
        // attempted.
        _finish.Click += (_, _) => { if (_vm.Finish()) Save(); };
        _undo.Click += (_, _) => { _vm.Undo(); Redraw(); };

        _dialog = new ContentDialog
        {
            XamlRoot = root,
            Content = container,
            CloseButtonText = L10n.Get("Cancel"),
        };
        // The default maximum dialog width is narrower than the 720-pixel content, so it is raised
        // here.
        _dialog.Resources["ContentDialogMaxWidth"] = 800d;

        // The preview is attached on Opened because the panel must be in the visual tree to have a
        // XamlRoot and rasterization scale.
        _dialog.Opened += (_, _) => AttachPreview();
        _dialog.Closed += (_, _) => _surface?.Detach(_panel!);

        // This first Redraw fills in the instruction text and the button states before the dialog
        // appears.
        Redraw();
        await _dialog.ShowAsync();
        // This runs only after the drawing dialog has closed, since only one ContentDialog can be
        // open at a time. The name prompt appears only for a zone that was newly created and
        // saved.
        if (_saved && _newZone is not null && _existing is null) await NameAsync(root, _newZone);
    }

    private UIElement TopBar()
    {
        var grid = new Grid { VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(8), ColumnSpacing = 6 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var pill = new Border
        {
            CornerRadius = new CornerRadius(14), Padding = new Thickness(10, 4, 10, 4),
            HorizontalAlignment = HorizontalAlignment.Left, Background = PanelBrushes.Hex("#000000", 184),
        };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var pin = PanelCards.Icon("\uE7C9", 12); pin.Foreground = PanelBrushes.Hex("#FFFFFF"); row.Children.Add(pin);
        row.Children.Add(_instruction);
        pill.Child = row;
        grid.Children.Add(pill);

        Grid.SetColumn(_undo, 1); Grid.SetColumn(_finish, 2);
        // Undo and Finish appear only while drawing a new zone. When editing, each qualifying
        // pointer release saves directly.
        if (!_vm.IsEditing)
        {
            grid.Children.Add(_undo);
            grid.Children.Add(_finish);
        }
        return grid;
    }

    private void AttachPreview()
    {
        // If there is no preview factory, _surface stays null and the dialog works without video.
        _surface = CameraHub.Previews?.Create(_camera);
        // The surface is sized in physical pixels. At a scale of 1.5 it becomes 1080×607, because
        // 607.5 is truncated.
        _surface?.Attach(_panel!,
            (int)(720 * (_panel!.XamlRoot?.RasterizationScale ?? 1)),
            (int)(405 * (_panel!.XamlRoot?.RasterizationScale ?? 1)));
    }

    /// <summary>
    /// Positions are clamped because pointer capture can report points outside the canvas. For
    /// example, (360, 500) becomes (0.5, 1).
    /// </summary>
    private static PointD Fraction(Windows.Foundation.Point p)
        => new(Math.Clamp(p.X / 720, 0, 1), Math.Clamp(p.Y / 405, 0, 1));

    private static bool AltDown()
        => InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Menu)
            .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);

    private void OnPressed(object sender, PointerRoutedEventArgs e)
    {
        // The Alt state is read on every press and move rather than tracked through key events.
        _vm.AltHeld = AltDown();
        // Capture keeps move and release events coming to the overlay while a drag leaves it.
        _overlay.CapturePointer(e.Pointer);
        _vm.PointerDown(Fraction(e.GetCurrentPoint(_overlay).Position));
        Redraw();
    }
    private void OnMoved(object sender, PointerRoutedEventArgs e)
    {
        _vm.AltHeld = AltDown();
        _vm.PointerMove(Fraction(e.GetCurrentPoint(_overlay).Position));
        Redraw();
    }
    private void OnReleased(object sender, PointerRoutedEventArgs e)
    {
        _overlay.ReleasePointerCapture(e.Pointer);
        // This snapshot lets a new zone save only on the release that closes its outline. An
        // edited zone saves on any release that leaves a Result.
        bool wasClosed = _vm.IsClosed;
        _vm.PointerUp(Fraction(e.GetCurrentPoint(_overlay).Position));
        Redraw();
        if (!wasClosed && _vm.IsClosed && !_vm.IsEditing) Save();
        else if (_vm.IsEditing && _vm.Result is not null) Save();
    }

    private void Save()
    {
        // Nothing happens until the model has a finished zone.
        if (_vm.Result is not { } zone) return;
        // Passing the existing id makes this an update of that zone rather than the creation of a
        // new one.
        var named = _editor.Save(_camera, zone, _existing?.Id);
        // If the editor returns null, the dialog stays open and nothing is recorded.
        if (named is null) return;
        _saved = true;
        _newZone = named;
        _dialog?.Hide();
    }

    // --- rendering ----------------------------------------------------------

    private void Redraw()
    {
        // The overlay is rebuilt from scratch on every call, so no shape keeps state between
        // redraws.
        _overlay.Children.Clear();
        _instruction.Text = _vm.Instruction;
        // Finish is disabled once the outline is closed, even when the model would allow it.
        _finish.IsEnabled = _vm.CanFinish && !_vm.IsClosed;
        _undo.IsEnabled = _vm.CanUndo;

        // Outline drives the connecting line, while Points drives the vertex handles below.
        var points = _vm.Outline;
        if (points.Count >= 2)
        {
            var poly = new Microsoft.UI.Xaml.Media.PointCollection();
            foreach (var p in points) poly.Add(new Windows.Foundation.Point(p.X * 720, p.Y * 405));
            // A filled polygon needs at least three points and either a closed outline or edit
            // mode. Otherwise an open dashed polyline is drawn, so two points give a single
            // segment.
            if (points.Count >= 3 && (_vm.IsClosed || _vm.IsEditing)) _overlay.Children.Add(new Polygon
            {
                Points = poly,
                Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(46, Cyan.R, Cyan.G, Cyan.B)),
                Stroke = new SolidColorBrush(Cyan), StrokeThickness = 2,
                StrokeDashArray = new Microsoft.UI.Xaml.Media.DoubleCollection { 6, 3 },
                StrokeLineJoin = PenLineJoin.Round, IsHitTestVisible = false,
            });
            else _overlay.Children.Add(new Polyline
            {
                Points = poly, Stroke = new SolidColorBrush(Cyan), StrokeThickness = 2,
                StrokeDashArray = new Microsoft.UI.Xaml.Media.DoubleCollection { 6, 3 },
                StrokeLineJoin = PenLineJoin.Round, IsHitTestVisible = false,
            });
        }

        // Vertices: cyan with a white ring; the first one also gets a larger open ring when it can snap.
        for (int i = 0; i < _vm.Points.Count; i++)
        {
            var p = _vm.Points[i];
            // Fractions are scaled back to canvas pixels. For example, (0.5, 0.5) becomes (360,
            // 202.5).
            double x = p.X * 720, y = p.Y * 405;
            if (i == 0 && _vm.ShowsSnapRing)
            {
                var snap = new Ellipse { Width = 20, Height = 20 };
                snap.Stroke = new SolidColorBrush(Cyan); snap.StrokeThickness = 1;
                snap.IsHitTestVisible = false;
                // Offsetting by half the width centres the 20-pixel ring on the vertex, just as
                // the 10-pixel handle below is offset by 5.
                Canvas.SetLeft(snap, x - 10); Canvas.SetTop(snap, y - 10);
                _overlay.Children.Add(snap);
            }
            var handle = new Ellipse { Width = 10, Height = 10 };
            handle.Fill = new SolidColorBrush(Cyan);
            handle.Stroke = new SolidColorBrush(Microsoft.UI.Colors.White); handle.StrokeThickness = 1.5;
            handle.IsHitTestVisible = false;
            Canvas.SetLeft(handle, x - 5); Canvas.SetTop(handle, y - 5);
            _overlay.Children.Add(handle);
        }
    }

    // --- the one optional name ----------------------------------------------

    private async Task NameAsync(XamlRoot root, PtzPositionedStageZone zone)
    {
        // The field is prefilled with the editor's next default name and selected when the dialog
        // opens, so typing replaces it.
        var box = new TextBox { Text = _editor.NextZoneName(_camera), MinWidth = 300 };
        var content = new StackPanel { Spacing = 8, Width = 320 };
        content.Children.Add(new TextBlock
        {
            Text = L10n.Get("So you can recall it by name later from the camera's menu."),
            TextWrapping = TextWrapping.WrapWholeWords, FontSize = 12, Opacity = 0.7,
        });
        content.Children.Add(box);
        var dialog = new ContentDialog
        {
            XamlRoot = root, Title = L10n.Get("Name this Stage Zone"), Content = content,
            PrimaryButtonText = L10n.Get("Save"), CloseButtonText = L10n.Get("Skip"),
            DefaultButton = ContentDialogButton.Primary,
        };
        dialog.Opened += (_, _) => { box.Focus(FocusState.Programmatic); box.SelectAll(); };
        // The Save button's enabled state is re-evaluated on each text change, so a blank or
        // whitespace-only name cannot be saved.
        box.TextChanged += (_, _) => dialog.IsPrimaryButtonEnabled = !string.IsNullOrWhiteSpace(box.Text);
        // Choosing Skip or dismissing the prompt keeps whatever name the editor gave the zone when
        // it was saved.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            _editor.Rename(_camera, zone.Id, box.Text);
    }
}
