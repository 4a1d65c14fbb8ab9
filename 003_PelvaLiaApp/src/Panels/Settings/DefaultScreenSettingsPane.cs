/*
 * Builds the Default Screen settings page as one scrolling stack that is thrown away and rebuilt
 * whenever its content has to change. Rebuild clears the stack and re-adds the preview, media and
 * video groups when the view model reports IsMore, and the camera threshold group when it reports
 * IsFull. The constructor rebuilds once, then subscribes to the shell's level-changed event,
 * posting Rebuild onto the captured dispatcher queue, and unsubscribes when the pane unloads.
 * Choosing or clearing media updates the view model and then rebuilds, while the threshold number
 * boxes write to the view model and refresh only their own labels.
 */
using System.Globalization;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Panels.Recording;
using PelvaLia.Core.Localization;
using PelvaLia.Core.ViewModels.SettingsViews;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Settings;

/// <summary>
/// Default screen's settings section — a static placeholder when idle, a picked-image / video preview card when media is set, plus the
/// camera quality thresholds. The ViewModel decides which parts the current control level shows.
/// </summary>
public sealed class DefaultScreenSettingsPane : UserControl
{
    private readonly StackPanel _body = Kit.VStack(16);
    private readonly ShellViewModel _shell;
    private readonly DefaultScreenSettingsViewModel _vm;

    public DefaultScreenSettingsPane(ShellViewModel shell)
    {
        _shell = shell;
        // The level is passed as a lambda, so the view model reads the effective level at each
        // call rather than a value fixed at construction.
        _vm = new DefaultScreenSettingsViewModel(shell.Studio, () => shell.Level.Effective);
        _body.Padding = new Thickness(16);
        Content = RecordingUi.Scroll(_body);
        Rebuild();
        var queue = DispatcherQueue; // UI-thread capture for rebuilding after a level change.
        // Rebuild touches UI elements, so it is posted to the queue the pane was created on.
        Action onLevelChanged = () => RecordingUi.Post(queue, Rebuild);
        shell.Level.Changed += onLevelChanged;
        // Without this, the shell's event would keep calling Rebuild on a pane that is no longer
        // shown.
        Unloaded += (_, _) => shell.Level.Changed -= onLevelChanged;
    }

    private void Rebuild()
    {
        // Every rebuild starts empty, so any control state not stored in the view model is lost.
        _body.Children.Clear();
        if (_vm.IsMore) // Preview + display media.
        {
            _body.Children.Add(RecordingUi.Group(L10n.Get("Preview"), PreviewBox()));
            _body.Children.Add(RecordingUi.Group(L10n.Get("Default Screen Media"),
                MediaRow(),
                Kit.Caption(_vm.MediaCaption, 11, 0.7)));
            if (_vm.IsVideo)
                _body.Children.Add(RecordingUi.Group(L10n.Get("Video Options"),
                    Kit.Toggle(L10n.Get("Loop video"), _vm.Loop, v => _vm.Loop = v),
                    Kit.Toggle(L10n.Get("Mute audio"), _vm.Muted, v => _vm.Muted = v)));
        }
        if (_vm.IsFull) // Camera quality thresholds.
            _body.Children.Add(Threshold());
        // The stack is empty only when neither IsMore nor IsFull held, because each of those
        // branches adds at least one group.
        if (_body.Children.Count == 0)
            _body.Children.Add(Kit.Caption(L10n.Get("Program / preview screen"), 11, 0.7)); // Nothing else to show — plain info line.
    }

    private Microsoft.UI.Xaml.UIElement PreviewBox()
    {
        // The fixed 400 by 225 box has a 16:9 ratio, since 400 / 16 = 25 = 225 / 9.
        var box = new Grid { Background = RecordingUi.Brush("RecessBrush"), CornerRadius = new CornerRadius(8), Height = 225, MaxWidth = 400, Width = 400, HorizontalAlignment = HorizontalAlignment.Left };
        switch (_vm.Preview)
        {
            case DefaultScreenSettingsViewModel.PreviewState.Image: // image card
                box.Children.Add(new Image { Source = new BitmapImage(new Uri(_vm.MediaPath)), Stretch = Stretch.Uniform });
                break;
            case DefaultScreenSettingsViewModel.PreviewState.Video: // video card
                box.Children.Add(Center(Kit.Glyph("\uE714", 28), Kit.Label(_vm.FileName, 11)));
                break;
            case DefaultScreenSettingsViewModel.PreviewState.Missing:
                box.Children.Add(Center(Kit.Glyph("\uE7BA", 24, RecordingUi.Brush("WarningBrush")), Kit.Label(_vm.MissingText, 11)));
                break;
            default: // static placeholder
                box.Children.Add(Center(Kit.Glyph("\uEB9F", 28), Kit.Label(_vm.PlaceholderTitle, 12, true), Kit.Caption(_vm.PlaceholderDetail, 11, 0.7)));
                break;
        }
        return box;
    }

    /// <summary>
    /// Stacks the items 6 apart and centres the stack on both axes inside the preview grid.
    /// </summary>
    private static StackPanel Center(params Microsoft.UI.Xaml.UIElement[] items)
    {
        var stack = Kit.VStack(6, items);
        stack.HorizontalAlignment = HorizontalAlignment.Center;
        stack.VerticalAlignment = VerticalAlignment.Center;
        return stack;
    }

    private Microsoft.UI.Xaml.UIElement MediaRow()
    {
        var row = Kit.HStack(8, Kit.Label(L10n.Get("Media File:"), 11, false, 0.8), Kit.Label(_vm.FileName, 11, false, _vm.HasMedia ? 1 : 0.6));
        row.Children.Add(Kit.TextButton(L10n.Get("Choose..."), async () =>
        {
            // The picker offers image and video extensions together; a null path leaves the media
            // unchanged.
            var path = await Kit.PickFile(DefaultScreenSettingsViewModel.ImageExtensions.Concat(DefaultScreenSettingsViewModel.VideoExtensions).ToArray());
            if (path is not null)
            {
                _vm.SetMedia(path);
                // A rebuild is needed because the file label, the Clear button, the preview card
                // and the video options all depend on the media.
                Rebuild();
            }
        }));
        if (_vm.HasMedia)
        {
            var clear = Kit.TextButton(L10n.Get("Clear"), () =>
            {
                _vm.ClearMedia();
                Rebuild();
            });
            clear.Foreground = RecordingUi.Brush("LiveBrush");
            row.Children.Add(clear);
        }
        return row;
    }

    private Microsoft.UI.Xaml.UIElement Threshold()
    {
        // The late-for value ranges from 0 to 10 in steps of 0.5.
        var delay = new NumberBox { Minimum = 0, Maximum = 10, SmallChange = 0.5, Value = _vm.LateFor, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline, MinWidth = 120 };
        var lateLabel = Kit.Label(_vm.LateForLabel, 11);
        delay.ValueChanged += (_, e) =>
        {
            // NumberBox reports NaN when its text is cleared; skipping it keeps the last valid
            // value in the view model.
            if (!double.IsNaN(e.NewValue))
            {
                _vm.LateFor = e.NewValue;
                // Only the label is updated here; a Rebuild would recreate the box that is being
                // edited.
                lateLabel.Text = _vm.LateForLabel;
            }
        };
        // The caught-up value ranges from 0 to 60 in steps of 1.
        var caught = new NumberBox { Minimum = 0, Maximum = 60, SmallChange = 1, Value = _vm.CaughtUpFor, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline, MinWidth = 120 };
        var caughtLabel = Kit.Label(_vm.CaughtUpLabel, 11);
        caught.ValueChanged += (_, e) =>
        {
            if (!double.IsNaN(e.NewValue))
            {
                _vm.CaughtUpFor = e.NewValue;
                caughtLabel.Text = _vm.CaughtUpLabel;
            }
        };
        // The FPS slider runs from 10 to 30 in steps of 1, and the delay slider from 0.25 to 5 in
        // steps of 0.25, shown with two decimals in invariant culture, so 1.5 reads "1.50 s".
        return RecordingUi.Group(L10n.Get("Camera Quality Threshold"),
            Kit.SliderRow(L10n.Get("Minimum FPS:"), 10, 30, 1, _vm.MinimumFps, v => _vm.MinimumFps = v, v => L10n.Get("%lld fps", (long)v)),
            Kit.Caption(_vm.MinimumFpsCaption, 11, 0.7),
            Kit.Divider(), Kit.SliderRow(L10n.Get("Maximum Camera Delay:"), 0.25, 5, 0.25, _vm.MaxDelay, v => _vm.MaxDelay = v, v => L10n.Get("%@ s", v.ToString("0.00", CultureInfo.InvariantCulture))),
            Kit.HStack(10, lateLabel, delay),
            Kit.HStack(10, caughtLabel, caught),
            Kit.Caption(_vm.DelayCaption, 11, 0.7),
            Kit.Divider(),
            Kit.Toggle(L10n.Get("Require Group C/D to be recording"), _vm.RequireGroupCd, v => _vm.RequireGroupCd = v),
            Kit.Caption(_vm.GroupCdCaption, 11, 0.7));
    }
}
