/*
 * Builds a scrollable panel for managing network cameras: a saved camera list, ONVIF discovery
 * with credentials and profile choice, manual RTSP entry, timing values and a message line. The
 * first three parts and the message are each wrapped in a Section built from a builder method, and
 * their Refresh is called when the view model raises Changed. A studio status event refreshes only
 * the saved list. Typed input is written straight back to the view model, and some fields also
 * update a button's enabled state in place. The constructor subscribes to two events, and Detach
 * removes both subscriptions.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Panels.Recording;
using PelvaLia.Core.Cameras.Network;
using PelvaLia.Core.Localization;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.Cameras;
using System.Linq;
using static PelvaLia.App.Panels.Overlays.Kit;
using static PelvaLia.App.Panels.Recording.RecordingUi;

namespace PelvaLia.App.Panels.Cameras;

/// <summary>
/// The Network Cameras view: saved cameras, finding ONVIF cameras on the network,
/// a manual RTSP address and the timing settings, separated by dividers. Callers
/// call <see cref="Detach"/> when the view goes away.
/// </summary>
internal sealed class NetworkCameraView : UserControl
{
    private readonly NetworkCamerasViewModel _vm;
    private readonly Studio _studio;
    private readonly Section _saved, _find, _manual, _message;
    /// <summary>
    /// Captured on the constructing thread and passed to Post with every refresh, so that refresh
    /// work is queued to the thread that created the view.
    /// </summary>
    private readonly Microsoft.UI.Dispatching.DispatcherQueue _queue;

    public NetworkCameraView(NetworkCamerasViewModel vm, Studio studio)
    {
        _vm = vm;
        _studio = studio;
        _queue = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
        _saved = new(Saved);
        _find = new(Find);
        _manual = new(Manual);
        // An empty message yields null, so the message section shows nothing; any other text
        // appears in the warning brush at size 13.
        _message = new(() => _vm.Message.Length > 0 ? Colored(_vm.Message, "WarningBrush", 13) : null);
        // Timing is built once here rather than as a Section, so its number boxes are never
        // rebuilt by Refresh and keep their state while the user types.
        var stack = VStack(18, _saved, Divider(), _find, Divider(), _manual, Divider(), Timing(), _message);
        stack.Padding = new Microsoft.UI.Xaml.Thickness(20);
        Content = Scroll(stack);
        // These handlers keep this view subscribed until Detach removes them.
        _vm.Changed += Refresh;
        _studio.NetworkCameraStatusChanged += StatusChanged;
    }

    public void Detach()
    {
        _vm.Changed -= Refresh;
        _studio.NetworkCameraStatusChanged -= StatusChanged;
    }

    /// <summary>
    /// The camera id is ignored, so a status change for any camera refreshes the whole saved list,
    /// which is the only part that shows status text.
    /// </summary>
    private void StatusChanged(System.Guid _) => Post(_queue, _saved.Refresh);

    /// <summary>
    /// All four sections are refreshed inside a single posted callback.
    /// </summary>
    private void Refresh() => Post(_queue, () =>
    {
        _saved.Refresh();
        _find.Refresh();
        _manual.Refresh();
        _message.Refresh();
    });

    private static TextBlock Headline(string text) => Label(text, 15, bold: true);

    private UIElement Saved()
    {
        var block = VStack(8, Headline(L10n.Get("Saved Network Cameras")));
        // With no saved cameras only the hint is added, and the loop below adds no rows.
        if (_vm.Saved.Count == 0)
            block.Children.Add(Wrap(Caption(
                L10n.Get("No network cameras yet. Find cameras on this network or enter an RTSP address below."), opacity: 0.7)));

        var i = 0;
        // Iterates a copied list rather than the view model's collection itself.
        foreach (var camera in _vm.Saved.ToList())
        {
            var identity = HStack(10,
                Glyph("\uE968"),
                Label(camera.Name),
                Caption(_vm.StatusText(camera), opacity: 0.7));
            var buttons = HStack(6,
                TextButton(L10n.Get("Rename"), () => Rename(camera)),
                TextButton(L10n.Get("Edit"), () => _vm.Edit(camera)),
                TextButton(L10n.Get("Remove"), () => _vm.Remove(camera)));
            // Row backgrounds alternate by alpha: i starts at 0, so the first row gets 30, the
            // second 15 and the third 30 again. The name column takes the remaining width, and the
            // buttons size to their content in column 1.
            var row = new Grid
            {
                Padding = new Thickness(8),
                CornerRadius = new Microsoft.UI.Xaml.CornerRadius(6),
                Background = Hex("#808080", (byte)(i++ % 2 == 0 ? 30 : 15)),
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = GridLength.Auto }
                }
            };
            row.Children.Add(identity);
            Grid.SetColumn(buttons, 1);
            row.Children.Add(buttons);
            block.Children.Add(row);
        }
        return block;
    }

    /// <summary>
    /// The dialog uses this control's XamlRoot, so it needs the view to be in a live window. Only
    /// the primary button applies the typed text; Cancel or dismissal leaves the name unchanged.
    /// </summary>
    private async System.Threading.Tasks.Task Rename(SavedNetworkCamera camera)
    {
        var name = new TextBox { Text = camera.Name, Width = 240 };
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = L10n.Get("Rename camera"),
            Content = name,
            PrimaryButtonText = L10n.Get("Rename"),
            CloseButtonText = L10n.Get("Cancel"),
            DefaultButton = ContentDialogButton.Primary
        };
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            _vm.Rename(camera, name.Text);
    }

    private UIElement Find()
    {
        var header = new Grid();
        header.Children.Add(Headline(L10n.Get("Find Cameras")));
        // While a search runs, the button reads "Searching" and is disabled, so a search cannot be
        // started again from here until Searching clears.
        var search = TextButton(L10n.Get(_vm.Searching ? "Searching" : "Find Cameras"), () => _vm.RunDiscovery());
        search.IsEnabled = !_vm.Searching;
        search.HorizontalAlignment = HorizontalAlignment.Right;
        header.Children.Add(search);

        var block = VStack(8, header);
        if (_vm.ShowsNoneFound)
            block.Children.Add(Wrap(Caption(
                L10n.Get("No ONVIF cameras answered. Check that the camera is on this network and ONVIF is enabled, or enter its RTSP address."),
                opacity: 0.7)));

        foreach (var camera in _vm.Found)
        {
            // The chosen camera is matched by Host rather than by reference, so a found entry
            // counts as chosen whenever its host equals the chosen one's.
            var chosen = _vm.Chosen?.Host == camera.Host;
            var row = HStack(10,
                Glyph(chosen ? "\uECCC" : "\uECCA"),
                Label(camera.Name));
            if (camera.Hardware.Length > 0)
                row.Children.Add(Caption(camera.Hardware, opacity: 0.7));
            row.Children.Add(Caption(camera.Host, opacity: 0.7));
            var pick = new Button
            {
                Content = row,
                Background = null,
                BorderThickness = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left
            };
            pick.Click += (_, _) => _vm.Choose(camera);
            block.Children.Add(pick);
        }

        // Credentials, profiles and the add controls appear only once a found camera has been
        // chosen.
        if (_vm.Chosen is not null)
        {
            var credentials = VStack(8);
            var user = Field(L10n.Get("User name"), _vm.OnvifUser,
                v => _vm.OnvifUser = v, width: 160);
            var pass = new PasswordBox { PlaceholderText = L10n.Get("Password"), Password = _vm.OnvifPassword, Width = 160 };
            pass.PasswordChanged += (_, _) => _vm.OnvifPassword = pass.Password;
            var read = TextButton(L10n.Get("Read Profiles"), () => _vm.ReadProfiles());
            read.IsEnabled = !_vm.OnvifBusy;
            credentials.Children.Add(HStack(8, user, pass, read));

            if (_vm.Profiles.Count > 0)
            {
                // If no profile has the stored token, for example before one has been picked, the
                // first profile is shown as selected.
                var selected = _vm.Profiles.FirstOrDefault(p => p.Token == _vm.ProfileToken) ?? _vm.Profiles[0];
                credentials.Children.Add(Row(L10n.Get("Profile"),
                    Combo(_vm.Profiles, selected, NetworkCamerasViewModel.ProfileLabel, p => _vm.ProfileToken = p.Token)));
                // Declared before the name field so that the field's callback can update it; the
                // null check covers any callback that runs before the button is assigned.
                Microsoft.UI.Xaml.Controls.Button? add = null;
                var name = Field(L10n.Get("Camera name"), _vm.OnvifName,
                    v =>
                    {
                        _vm.OnvifName = v;
                        if (add is not null) add.IsEnabled = _vm.CanAddOnvif;
                    }, width: 240);
                add = TextButton(L10n.Get("Add Camera"), () => _vm.AddOnvif());
                add.IsEnabled = _vm.CanAddOnvif;
                credentials.Children.Add(HStack(8, name, add));
            }

            block.Children.Add(new Border
            {
                Child = credentials,
                Padding = new Thickness(10),
                CornerRadius = new Microsoft.UI.Xaml.CornerRadius(6),
                BorderThickness = new Thickness(1),
                BorderBrush = Hex("#808080", 80)
            });
        }
        return block;
    }

    private UIElement Manual()
    {
        // Same pattern as the ONVIF add button: declared first so that field callbacks can reach
        // it through ManualSaveEnabled.
        Microsoft.UI.Xaml.Controls.Button? save = null;
        var block = VStack(8, Headline(_vm.ManualTitle));

        // The placeholder is a sample address and is not passed through L10n.
        var rtsp = Field("rtsp://192.168.1.50:554/stream1", _vm.RtspAddress,
            v =>
            {
                _vm.RtspAddress = v;
                ManualSaveEnabled();
            });
        block.Children.Add(rtsp);

        var user = Field(L10n.Get("User name (optional)"), _vm.ManualUser, v => _vm.ManualUser = v, width: 200);
        var pass = new PasswordBox { PlaceholderText = L10n.Get("Password (optional)"), Password = _vm.ManualPassword, Width = 200 };
        pass.PasswordChanged += (_, _) => _vm.ManualPassword = pass.Password;
        block.Children.Add(HStack(8, user, pass));

        var name = Field(L10n.Get("Camera name"), _vm.ManualName,
            v =>
            {
                _vm.ManualName = v;
                ManualSaveEnabled();
            }, width: 240);
        var row = HStack(8, name);
        // A Cancel button is offered only while an existing camera is being edited, that is, when
        // EditingId is set.
        if (_vm.EditingId is not null)
            row.Children.Add(TextButton(L10n.Get("Cancel"), _vm.ClearManual));
        save = TextButton(_vm.ManualSaveTitle, _vm.SaveManual, accent: true);
        // Sets the initial state now that save exists; any call made before this point did
        // nothing.
        ManualSaveEnabled();
        row.Children.Add(save);
        block.Children.Add(row);
        return block;

        // Re-reads ManualValid on each address or name edit and enables or disables the save
        // button without rebuilding the section.
        void ManualSaveEnabled()
        {
            if (save is not null) save.IsEnabled = _vm.ManualValid;
        }
    }

    /// <summary>
    /// Each row reads its current value once and writes edits straight back to the matching view
    /// model property.
    /// </summary>
    private UIElement Timing() => VStack(8,
        Headline(L10n.Get("Timing")),
        TimingRow(L10n.Get("Reconnect after (seconds)"), _vm.ReconnectSeconds, v => _vm.ReconnectSeconds = v),
        TimingRow(L10n.Get("Wait for a camera to answer (seconds)"), _vm.RequestTimeoutSeconds, v => _vm.RequestTimeoutSeconds = v),
        TimingRow(L10n.Get("Listen for cameras when finding (seconds)"), _vm.DiscoverySeconds, v => _vm.DiscoverySeconds = v),
        Caption(L10n.Get("Reconnect doubles after each failed try, up to 16 times this value."), size: 11, opacity: 0.7));

    /// <summary>
    /// Changes the given TextBlock in place and returns it, so it can wrap a Caption inline.
    /// </summary>
    private static TextBlock Wrap(TextBlock t)
    {
        t.TextWrapping = TextWrapping.WrapWholeWords;
        return t;
    }

    /// <summary>
    /// NumberBox reports NaN when the box is cleared or holds unparseable text. The guard skips
    /// writing in that case, so the view model keeps its last valid value.
    /// </summary>
    internal static Grid TimingRow(string label, double value, Action<double> set)
    {
        var box = new NumberBox
        {
            Value = value,
            Width = 90,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Hidden,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        box.ValueChanged += (_, e) =>
        {
            if (!double.IsNaN(e.NewValue)) set(e.NewValue);
        };
        return Row(label, box);
    }
}
