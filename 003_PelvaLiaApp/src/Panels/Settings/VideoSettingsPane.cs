/*
 * Builds the video settings page in code by stacking sections from VideoSettingsHub that the
 * shell's effective level allows. When the view model's IsMore is set, an orientation toggle and a
 * letterbox style picker go between the sections ordered below 100 and those at 100 or above. Most
 * changes clear and rebuild the whole stack. Level changes are posted through the control's
 * dispatcher queue before rebuilding. Choosing a style in the segmented control refreshes only the
 * picker's caption and preview.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Panels.Recording;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Localization;
using PelvaLia.Core.ViewModels.SettingsViews;

namespace PelvaLia.App.Panels.Settings;

public sealed class VideoSettingsPane : UserControl
{
    private readonly PelvaLia.Core.ViewModels.Shell.ShellViewModel _shell;
    private readonly VideoSettingsViewModel _vm;
    private readonly StackPanel _body = Kit.VStack(18);

    public VideoSettingsPane(PelvaLia.Core.ViewModels.Shell.ShellViewModel shell)
    {
        _shell = shell;
        // The level is handed over as a function, so the view model gets the effective level at
        // the time it calls it rather than a value fixed here.
        _vm = new VideoSettingsViewModel(shell.Studio, () => shell.Level.Effective);
        _body.Padding = new Thickness(16);
        Content = RecordingUi.Scroll(_body);
        Rebuild();
        // The queue is read once at construction, and every later level change posts Rebuild to it
        // instead of running it in the event handler.
        var queue = DispatcherQueue;
        Action onLevelChanged = () => RecordingUi.Post(queue, Rebuild);
        shell.Level.Changed += onLevelChanged;
        // Detaching on Unloaded stops the shell's Level.Changed event from rebuilding a pane that
        // has left the tree.
        Unloaded += (_, _) => shell.Level.Changed -= onLevelChanged;
    }

    private void Rebuild()
    {
        _body.Children.Clear();
        var all = VideoSettingsHub.All();
        // A section shows when the effective level is not below its MinLevel. Order 100 splits the
        // sections that go before the orientation and letterbox groups from those after them.
        foreach (var s in all.Where(s => s.Order < 100
            && !(_shell.Level.Effective < s.MinLevel))) _body.Children.Add(s.Build(_shell));
        if (_vm.IsMore)
        {
            _body.Children.Add(Orientation());
            _body.Children.Add(Letterbox());
        }
        foreach (var s in all.Where(s => s.Order >= 100
            && !(_shell.Level.Effective < s.MinLevel))) _body.Children.Add(s.Build(_shell));
    }

    /// <summary>
    /// Toggling portrait rebuilds the pane so the preview mocks take the new orientation.
    /// </summary>
    private UIElement Orientation()
        => RecordingUi.Group(_vm.OrientationTitle,
            Kit.Toggle(_vm.PortraitLabel, _vm.Portrait, v => { _vm.Portrait = v; Rebuild(); }),
            Kit.Caption(_vm.PortraitCaption));

    private UIElement Letterbox()
    {
        // Caption and preview are sections rebuilt by Refresh, so a style change updates them
        // without recreating the segmented control.
        var caption = new RecordingUi.Section(() => Kit.Caption(
            VideoSettingsViewModel.StyleCaption(_vm.Style)));
        var preview = new RecordingUi.Section(Mocks);
        var seg = Kit.Segmented(VideoSettingsViewModel.Styles, _vm.Style,
            VideoSettingsViewModel.StyleName, v =>
            {
                _vm.Style = v;
                caption.Refresh();
                preview.Refresh();
            });
        return RecordingUi.Group(_vm.LetterboxTitle,
            Kit.Row(L10n.Get("Letterbox Style"), seg),
            caption,
            Kit.Label(L10n.Get("Preview")),
            preview);
    }

    private UIElement Mocks()
    {
        var (w, h) = _vm.PreviewSize;
        return Kit.HStack(12,
            Mock(LetterboxStyle.Blurred, L10n.Get("Blurred"), w, h),
            Mock(LetterboxStyle.Black, L10n.Get("Black"), w, h));
    }

    private UIElement Mock(LetterboxStyle style, string name, double w, double h)
    {
        var frame = new Grid { Width = w, Height = h, CornerRadius = new CornerRadius(4),
            Background = RecordingUi.Brush("RecessBrush") };
        if (style == LetterboxStyle.Blurred)
            frame.Children.Add(new Border { Background = RecordingUi.Brush("ActionBrush"), Opacity = .35 });
        else frame.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 0, 0, 0));
        // Outside portrait the inner block is a full-height 9:16 column, so h = 90 gives width
        // 50.625. In portrait it is a full-width 16:9 band, so w = 160 gives height 90.
        var inner = !_vm.Portrait
            ? new Border { Width = h * 9 / 16, Height = h, Background = RecordingUi.Brush("ActionBrush"),
                HorizontalAlignment = HorizontalAlignment.Center }
            : new Border { Width = w, Height = w * 9 / 16, Background = RecordingUi.Brush("ActionBrush"),
                VerticalAlignment = VerticalAlignment.Center };
        frame.Children.Add(inner);
        // The tile for the current style gets a 2-wide ActionBrush border, and the other tile gets
        // a 1-wide TileBorderBrush border.
        var tile = new Button { Content = Kit.VStack(4, frame, Kit.Caption(name, 10)), Padding = new Thickness(6),
            BorderBrush = RecordingUi.Brush(_vm.Style == style ? "ActionBrush" : "TileBorderBrush"),
            BorderThickness = new Thickness(_vm.Style == style ? 2 : 1) };
        // Clicking a tile rebuilds everything, so both tile borders and the segmented control's
        // selection show the new style.
        tile.Click += (_, _) => { _vm.Style = style; Rebuild(); };
        return tile;
    }
}
