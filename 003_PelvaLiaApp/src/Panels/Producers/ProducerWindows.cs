/*
 * Builds and manages two secondary windows. One is an operator panel for a remote-producer
 * service: pairing, approving, pausing and editing producers, and chat. The other is a client
 * panel for controlling another studio, showing the program picture and offering actions. Register
 * adds both to the shell router, and each Show method reuses its open window or builds a fresh
 * StackPanel tree. Each tree has a local Redraw that rebuilds its sections from the current
 * service state; service events are pushed onto the UI thread through OnUi. Each window's closed
 * callback unsubscribes those handlers and clears the static field that holds the single open
 * instance.
 */
using System.Threading.Tasks;

namespace PelvaLia.App.Panels.Producers;

using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using PelvaLia.App.Shell;
using PelvaLia.Core;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Producers;
using System;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;

/// <summary>The windows that the remote-producer service owns: the
/// Control Room and the Control Another Studio surface.</summary>
public static class ProducerWindows
{
    public static void Register(AppHost host)
    {
        // Each route is registered with an action that opens the window and a second lambda that
        // reports whether the matching service exists right now.
        var router = host.Shell.Router;
        router.Register("window.controlRoom", () => ShowControlRoom(host), () => host.Services.RemoteProducers != null);
        router.Register("file.controlAnotherStudio", () => ShowOtherStudio(host), () => host.Services.RemoteStudioControl != null);
    }

    /// <summary>
    /// Forwards the key and format arguments to L10n.Get; the strings below use "%@" as their
    /// placeholder.
    /// </summary>
    private static string T(string key, params object[] args) => L10n.Get(key, args);

    /// <summary>
    /// Holds the open Control Room window, or null. Setting it in ShowControlRoom and clearing it
    /// in the close callback keeps at most one instance open.
    /// </summary>
    private static Window? _room;
    /// <summary>
    /// Same single-instance slot for the Control Another Studio window.
    /// </summary>
    private static Window? _other;

    // ===== shells =====

    private static Window MakeWindow(string title, int width, int height, UIElement content, Action closed)
    {
        // Wraps the content in a padded ScrollViewer on the app's "CanvasBrush" background, so
        // long panels scroll instead of clipping.
        var window = new Window { Title = title };
        window.Content = new Grid
        {
            Background = (Brush)Application.Current.Resources["CanvasBrush"],
            Children = { new ScrollViewer { Content = content, Padding = new Thickness(16) } },
        };
        window.AppWindow.Resize(new Windows.Graphics.SizeInt32(width, height));
        // The caller's closed action is where event handlers get unsubscribed; without it the
        // service would keep calling into a dead window.
        window.Closed += (_, _) => closed();
        // Passes a getter rather than a string, so the current Title is read each time the
        // registry asks.
        SecondaryWindows.Register(window, () => window.Title);
        window.Activate();
        return window;
    }

    /// <summary>
    /// Label factory with defaults of 13pt, normal weight and wrapping; headings pass 15 or 20 with
    /// bold set to SemiBold.
    /// </summary>
    private static TextBlock Text(string text, double size = 13, bool bold = false, bool wrap = true) =>
        new()
        {
            Text = text,
            FontSize = size,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
        };

    private static Button Btn(string text, Action click, bool enabled = true)
    {
        // Right and bottom margins of 6 space buttons apart when they sit in rows and wrap grids.
        var b = new Button { Content = text, IsEnabled = enabled, Margin = new Thickness(0, 0, 6, 6) };
        b.Click += (_, _) => click();
        return b;
    }

    private static StackPanel Row(params UIElement[] items)
    {
        // Lays out the given elements left to right in argument order, 6 pixels apart.
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        foreach (var item in items)
            panel.Children.Add(item);
        return panel;
    }

    /// <summary>The service announces things on its queue; the windows build
    /// buttons, and buttons want the UI thread.</summary>
    private static void OnUi(FrameworkElement anchor, Action action) =>
        anchor.DispatcherQueue?.TryEnqueue(() => action());

    // ===== Control Room (the operator's own) =====

    public static void ShowControlRoom(AppHost host)
    {
        var service = host.Services.RemoteProducers;
        if (service == null)
            return;
        // A second request only brings the existing window forward, so handlers are never
        // subscribed twice.
        if (_room != null)
        {
            _room.Activate();
            return;
        }

        var root = new StackPanel { Spacing = 10 };
        var status = new StackPanel { Spacing = 6 };
        var numberBox = new TextBox { PlaceholderText = T("Their number"), Width = 160 };
        var roleBox = new ComboBox
        {
            ItemsSource = Enum.GetValues<ProducerRole>().Select(r => ProducerAbilities.Title(r)).ToList(),
            SelectedIndex = (int)service.PairingRole,
        };
        roleBox.SelectionChanged += (_, _) =>
        {
            // SelectedIndex is -1 when nothing is selected, which would otherwise cast to a role
            // outside the list.
            if (roleBox.SelectedIndex < 0)
                return;
            var role = (ProducerRole)roleBox.SelectedIndex;
            service.PairingRole = role;
            // Choosing a role replaces the pairing abilities with that role's preset, so any
            // custom set is dropped.
            service.PairingAbilities = ProducerAbilities.Preset(role);
        };
        var pair = new StackPanel { Spacing = 6 };

        pair.Children.Add(Text(T("Link with a Producer"), 15, true));
        pair.Children.Add(Text(T("Open the producer link (or Control Another Studio on another PelvaLia). Type their number here and give them this studio's number. Typing each other's numbers is the consent."), 13));
        pair.Children.Add(Row(numberBox, roleBox, Btn(T("Connect"), () => service.ConnectProducer(numberBox.Text)), Btn(T("Cancel"), service.CancelPairing)));
        var producers = new StackPanel { Spacing = 6 };
        var chatList = new StackPanel { Spacing = 4 };
        var chatBox = new TextBox { PlaceholderText = T("Message to every producer"), Width = 360 };
        // Enter sends the same way the Send button does, to service.ChatTargetId, then clears the
        // box.
        chatBox.KeyDown += (_, e) =>
        {
            if (e.Key == Windows.System.VirtualKey.Enter)
            {
                service.SendChat(chatBox.Text, producerId: service.ChatTargetId);
                chatBox.Text = "";
            }
        };

        root.Children.Add(Text(T("Control Room"), 20, true));
        root.Children.Add(status);
        root.Children.Add(pair);
        root.Children.Add(Text(T("Producers"), 15, true));
        root.Children.Add(producers);
        root.Children.Add(Text(T("Messages"), 15, true));
        root.Children.Add(chatList);
        root.Children.Add(Row(chatBox, Btn(T("Send"), () => { service.SendChat(chatBox.Text, producerId: service.ChatTargetId); chatBox.Text = ""; })));

        // Rebuilds the status, producer list and chat list from scratch each time. The pair
        // section is not rebuilt; only its visibility changes.
        void Redraw()
        {
            status.Children.Clear();
            var connected = service.IsConnected;
            status.Children.Add(Text(connected ? T("Online for producers.") : service.IsConnecting ? T("Connecting…") : T("Remote Producer is off. Nobody can reach this studio until you turn it on."), 13, true));
            if (connected && service.StudioCode is { } code)
                status.Children.Add(Text(T("This studio's number: %@", code), 24, true));
            // Each of the five error strings that is non-empty gets its own orange-red line, in
            // this order.
            foreach (var error in new[] { service.LastError, service.CodeError, service.PairError, service.ApprovalError, service.ChatError })
                if (!string.IsNullOrEmpty(error))
                    status.Children.Add(new TextBlock { Text = error, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Microsoft.UI.Colors.OrangeRed) });
            if (service.WaitingForProducerNumber is { } theirs)
                status.Children.Add(Text(T("Waiting for the producer to type this studio's number (theirs: %@)…", theirs), 13));
            // The toggle shows Turn Off while connected or still connecting, and Turn On only when
            // fully off.
            status.Children.Add(Row(
                connected || service.IsConnecting
                    ? Btn(T("Turn Off"), () => service.DisconnectAsync(true))
                    : Btn(T("Turn On Remote Producer"), () => service.ConnectAsync()),
                new CheckBox
                {
                    Content = T("Reconnect when PelvaLia opens"),
                    IsChecked = service.ConnectsAtLaunch,
                }.Also(c => c.Click += (_, _) => service.ConnectsAtLaunch = c.IsChecked == true)));
            // The number-entry section only makes sense once this studio has its own number, so it
            // is hidden unless connected.
            pair.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;

            producers.Children.Clear();
            // ToList takes a snapshot, so the loop walks a fixed copy of the pending requests.
            // Approve uses whatever role and abilities are chosen in the pairing combo box when it
            // is clicked.
            foreach (var request in service.PendingRequests.ToList())
                producers.Children.Add(Row(
                    Text(T("%@ asks to join (check they see %@)", request.Name, request.Fingerprint), 13),
                    Btn(T("Approve"), () => service.Approve(request, service.PairingRole, service.PairingAbilities)),
                    Btn(T("Decline"), () => service.Decline(request))));
            // The empty notice depends only on paired producers, so it still shows beside pending
            // join requests.
            if (service.Producers.Count == 0)
                producers.Children.Add(Text(T("No producers paired yet."), 13));
            foreach (var producer in service.Producers.ToList())
            {
                // The status is picked in order of precedence: removed, then paused, then present
                // in the Online map, and offline otherwise.
                var producerStatus = producer.IsRevoked ? T("removed")
                    : producer.IsPaused ? T("disconnected for now")
                    : service.Online.ContainsKey(producer.Id) ? T("online")
                    : T("offline");
                var items = new System.Collections.Generic.List<UIElement>
                {
                    Text($"{producer.Name} — {producerStatus}. {producer.AbilitySummary}", 13),
                };
                if (!producer.IsRevoked)
                {
                    var abilities = new Button { Content = T("Abilities…"), Margin = new Thickness(0, 0, 6, 6) };
                    var flyout = new MenuFlyout();
                    // Custom is left out of the presets because it only arises from toggling
                    // individual abilities below.
                    foreach (var role in Enum.GetValues<ProducerRole>().Where(r => r != ProducerRole.Custom))
                    {
                        var item = new MenuFlyoutItem { Text = ProducerAbilities.Title(role) };
                        item.Click += (_, _) => service.Update(producer.Id, producer.Name, role, ProducerAbilities.Preset(role));
                        flyout.Items.Add(item);
                    }
                    flyout.Items.Add(new MenuFlyoutSeparator());
                    foreach (var ability in ProducerAbilities.All)
                    {
                        var item = new ToggleMenuFlyoutItem { Text = ProducerAbilities.Title(ability), IsChecked = producer.Abilities.Contains(ability) };
                        item.Click += (_, _) =>
                        {
                            // The clicked ability is flipped in a copy of the producer's set. For
                            // example, with {Cameras, Audio}, clicking Audio sends {Cameras} with
                            // role Custom. The producer object is the one captured at redraw time.
                            var set = producer.Abilities.ToHashSet();
                            if (!set.Remove(ability)) set.Add(ability);
                            service.Update(producer.Id, producer.Name, ProducerRole.Custom, set);
                        };
                        flyout.Items.Add(item);
                    }
                    abilities.Flyout = flyout;
                    items.Add(abilities);
                    items.Add(producer.IsPaused
                        ? Btn(T("Let Back In"), () => service.LetBackIn(producer.Id))
                        : Btn(T("Disconnect for Now"), () => service.PauseAsync(producer.Id)));
                    items.Add(Btn(T("Unpair"), () => service.UnpairAsync(producer.Id)));
                }
                else
                    items.Add(Btn(T("Delete"), () => service.Delete(producer.Id)));
                producers.Children.Add(Row(items.ToArray()));
            }

            chatList.Children.Clear();
            // Only the newest 30 messages are drawn, in their existing order.
            foreach (var message in service.ChatMessages.TakeLast(30))
            {
                var who = message.IsPrivate ? T("%@ (private)", message.From) : message.From;
                // Pictures and voice clips are not rendered; they only add bracketed markers after
                // the text.
                var what = message.Text + (message.ImageData != null ? " " + T("[picture]") : "") + (message.Audio != null ? " " + T("[voice message]") : "");
                // Timestamps are converted to local time and shown as 24-hour HH:mm.
                chatList.Children.Add(Text($"{message.Date.ToLocalTime():HH:mm}  {who}: {what}", 13));
            }
        }

        // The handlers are kept in locals so the very same delegate instances can be removed when
        // the window closes.
        Action onChanged = () => OnUi(root, Redraw);
        // When the service reports that a studio number was entered, the Control Another Studio
        // window is opened on the UI thread.
        Action<string> onStudioNumber = _ => OnUi(root, () => ShowOtherStudio(host));
        service.Changed += onChanged;
        service.StudioNumberEntered += onStudioNumber;
        // IsChatVisible stays true exactly while this window is open; the close callback sets it
        // back to false.
        service.IsChatVisible = true;
        Redraw();
        // Closing unsubscribes both handlers and clears _room, so the next call builds a new
        // window.
        _room = MakeWindow(T("Control Room"), 760, 720, root, () =>
        {
            service.Changed -= onChanged;
            service.StudioNumberEntered -= onStudioNumber;
            service.IsChatVisible = false;
            _room = null;
        });
    }

    /// <summary>
    /// Runs the action on the value and returns the same value, which lets object initializers gain
    /// event handlers inline.
    /// </summary>
    private static T Also<T>(this T value, Action<T> action) { action(value); return value; }

    // ===== Control Another Studio (the producer's side) =====

    public static void ShowOtherStudio(AppHost host)
    {
        var client = host.Services.RemoteStudioControl;
        if (client == null)
            return;
        // Show runs on every request, even when the window already exists and is only activated.
        client.Show();
        if (_other != null)
        {
            _other.Activate();
            return;
        }

        var root = new StackPanel { Spacing = 10 };
        var header = new StackPanel { Spacing = 6 };
        var numberBox = new TextBox { PlaceholderText = T("The studio's number"), Width = 180 };
        var pairing = new StackPanel { Spacing = 6 };
        pairing.Children.Add(Row(
            numberBox,
            Btn(T("Connect"), () => client.Connect(numberBox.Text)),
            Btn(T("Stop Waiting"), client.CancelWaiting)));

        var program = new Image { MaxHeight = 360, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left };
        var controls = new StackPanel { Spacing = 8 };
        var notice = Text("", 13);

        root.Children.Add(Text(T("Control Another Studio"), 20, true));
        root.Children.Add(header);
        root.Children.Add(pairing);
        root.Children.Add(program);
        root.Children.Add(notice);
        root.Children.Add(controls);

        // The bitmap and the last-frame time live outside Redraw. The frame handler reuses them
        // across frames and they survive full redraws.
        WriteableBitmap? bitmap = null;
        DateTime lastFrame = DateTime.MinValue;
        void Redraw()
        {
            header.Children.Clear();
            var phase = client.Phase;
            // Each phase kind maps to a headline, and any kind not listed falls back to
            // phase.Text.
            var headline = phase.Kind switch
            {
                RemoteStudioPhaseKind.Idle => T("Not connected."),
                RemoteStudioPhaseKind.Registering => T("Getting this computer's number…"),
                RemoteStudioPhaseKind.ShowNumber => T("On the studio, open Control Room, click Link with a Producer and type this computer's number. Then type the studio's number here."),
                RemoteStudioPhaseKind.WaitingForStudio => T("Waiting for the studio to type this computer's number…"),
                RemoteStudioPhaseKind.Connecting => T("Connecting to the studio…"),
                RemoteStudioPhaseKind.AwaitingStudio => client.WaitingNotice ?? T("Waiting for the studio…"),
                RemoteStudioPhaseKind.PendingApproval => T("Waiting for the studio to let you in. Check they see %@.", phase.Text),
                RemoteStudioPhaseKind.Controlling => T("Controlling %@ as %@.", client.StudioName, client.RoleTitle),
                RemoteStudioPhaseKind.Declined => T("The studio declined."),
                RemoteStudioPhaseKind.Revoked => T("The studio removed this computer."),
                _ => phase.Text,
            };
            header.Children.Add(Text(headline, 13, true));
            // This reads as (ShowNumber or WaitingForStudio) && a non-empty number.
            if (phase.Kind is RemoteStudioPhaseKind.ShowNumber or RemoteStudioPhaseKind.WaitingForStudio && client.MyNumber.Length > 0)
                header.Children.Add(Text(T("This computer's number: %@", client.MyNumber), 24, true));
            if (client.PairingNotice is { } pairingNotice)
                header.Children.Add(Text(pairingNotice, 13));
            if (client.SetupTrouble is { } trouble)
                header.Children.Add(Text(trouble, 13));
            if (client.IsStale)
                header.Children.Add(Text(T("The studio has gone quiet; what you see may be out of date."), 13));
            // Action buttons are collected and shown as one row, which is empty when no condition
            // applies.
            var actions = new System.Collections.Generic.List<UIElement>();
            if (client.OffersReconnect)
                actions.Add(Btn(T("Reconnect"), client.ReconnectNow));
            if (phase.IsSession)
                actions.Add(Btn(T("Disconnect"), () => { _ = client.LeaveAsync(); }));
            if (client.RemembersStudio && !phase.IsSession)
                actions.Add(Btn(T("Forget This Studio"), () => { _ = client.ForgetStudioAsync(); }));
            // Pair is offered only from Idle, Declined, Failed or SentAway, and calls Open with
            // true.
            if (phase.Kind is RemoteStudioPhaseKind.Idle or RemoteStudioPhaseKind.Declined or RemoteStudioPhaseKind.Failed or RemoteStudioPhaseKind.SentAway)
                actions.Add(Btn(T("Pair"), () => client.Open(true)));
            header.Children.Add(Row(actions.ToArray()));
            // The studio-number row is shown only in the two phases where this computer's number
            // is on display.
            pairing.Visibility = phase.Kind is RemoteStudioPhaseKind.ShowNumber or RemoteStudioPhaseKind.WaitingForStudio ? Visibility.Visible : Visibility.Collapsed;

            controls.Children.Clear();
            // Outside Controlling, the controls area stays empty because it was cleared just
            // above.
            if (phase.Kind != RemoteStudioPhaseKind.Controlling)
                return;
            var state = client.State;
            // Each button sends the opposite of the state captured at redraw time; for example,
            // IsLive false sends Broadcast(true).
            if (client.CanGoLive)
                controls.Children.Add(Row(
                    Btn(state.IsLive ? T("Stop Broadcast") : T("Go Live"), () => client.Perform(RemoteStudioAction.Broadcast(!state.IsLive))),
                    Btn(state.IsRecording ? T("Stop Recording") : T("Record"), () => client.Perform(RemoteStudioAction.Record(!state.IsRecording)))));
            if (client.Abilities.Contains(ProducerAbility.Cameras))
            {
                controls.Children.Add(Text(T("Cameras"), 15, true));
                var cameras = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                foreach (var camera in state.Cameras)
                {
                    var tile = new StackPanel { Spacing = 2 };
                    // A thumbnail is added only when the camera id parses as a Guid and the client
                    // has picture bytes for it.
                    if (Guid.TryParse(camera.Id, out var cameraId))
                    {
                        var bytes = client.CameraPicture(cameraId);
                        if (bytes != null)
                        {
                            var img = new Image { Width = 160, Height = 90, Stretch = Stretch.Uniform };
                            // Decoding runs asynchronously. The continuation fires only on success
                            // and sets the image source back on the UI thread through OnUi.
                            BitmapImageFromJpeg(bytes).ContinueWith(t =>
                                OnUi(root, () => img.Source = t.Result), TaskContinuationOptions.OnlyOnRanToCompletion);
                            tile.Children.Add(img);
                        }
                    }
                    // On-air takes precedence: a camera that is both on air and on deck shows only
                    // "●".
                    var cutLabel = camera.DisplayLabel + (camera.OnAir ? " ●" : camera.OnDeck ? " ○" : "");
                    tile.Children.Add(Btn(cutLabel, () =>
                    {
                        // The id is parsed again at click time; if it does not parse, the button
                        // does nothing.
                        if (Guid.TryParse(camera.Id, out var cameraId))
                            client.Perform(RemoteStudioAction.CutToCamera(cameraId));
                    }));
                    cameras.Children.Add(tile);
                }
                controls.Children.Add(new ScrollViewer { Content = cameras, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled });
                // Pause/Resume and Next Camera only appear while the auto switcher is running.
                if (state.AutoSwitcher.Running)
                    controls.Children.Add(Row(
                        Btn(state.AutoSwitcher.Paused ? T("Resume AutoSwitcher") : T("Pause AutoSwitcher"), () => client.Perform(RemoteStudioAction.AutoSwitcher(!state.AutoSwitcher.Paused))),
                        Btn(T("Next Camera"), () => client.Perform(RemoteStudioAction.NextCamera()))));
            }
            // Scenes and overlays are shown with either the Cameras or the Switching ability.
            if (client.Abilities.Contains(ProducerAbility.Cameras) || client.Abilities.Contains(ProducerAbility.Switching))
            {
                controls.Children.Add(Text(T("Scenes"), 15, true));
                var scenes = new VariableSizedWrapGrid { Orientation = Orientation.Horizontal };
                foreach (var scene in state.Scenes)
                    scenes.Children.Add(Btn((scene.IsActive ? "● " : "") + scene.Name, () =>
                    {
                        if (Guid.TryParse(scene.Id, out var sceneId))
                            client.Perform(RemoteStudioAction.ActivateScene(sceneId, false));
                    }));
                controls.Children.Add(scenes);
                controls.Children.Add(Text(T("Overlays"), 15, true));
                var overlays = new VariableSizedWrapGrid { Orientation = Orientation.Horizontal };
                foreach (var overlay in state.Overlays)
                    overlays.Children.Add(Btn((overlay.IsVisible ? "● " : "") + overlay.Name, () =>
                    {
                        // An overlay whose id does not parse as a Guid gets a button that does
                        // nothing.
                        if (Guid.TryParse(overlay.Id, out var overlayId))
                            client.Perform(RemoteStudioAction.ToggleOverlay(overlayId));
                    }));
                controls.Children.Add(overlays);
            }
            // The audio row needs both the Audio ability and a non-null Audio state.
            if (client.Abilities.Contains(ProducerAbility.Audio) && state.Audio is { } audio)
            {
                controls.Children.Add(Text(T("Audio"), 15, true));
                // Value is set in the initializer, before the handler below is attached, so
                // building the slider sends no volume action. Every later change does, in steps of
                // 0.01 between 0 and 1.
                var slider = new Slider { Minimum = 0, Maximum = 1, StepFrequency = 0.01, Value = audio.Master, Width = 240 };
                slider.ValueChanged += (_, e) => client.Perform(RemoteStudioAction.MasterVolume(e.NewValue));
                controls.Children.Add(Row(Text(T("Master"), 13), slider,
                    Btn(state.BroadcastMuted ? T("Unmute Broadcast") : T("Mute Broadcast"), () => client.Perform(RemoteStudioAction.BroadcastMute(!state.BroadcastMuted)))));
            }
            if (state.RecentActions.Count > 0)
            {
                controls.Children.Add(Text(T("Recent"), 15, true));
                // Up to the first five recent actions are listed.
                foreach (var action in state.RecentActions.Take(5))
                    controls.Children.Add(Text(action, 12));
            }
        }

        // While a pointer is down, redraws are deferred. A redraw clears and replaces the
        // controls, so without this a slider being dragged or a button being pressed would be
        // swapped out mid-gesture.
        bool pointerDown = false;
        bool renderPending = false;
        Action<byte[], int, int> onFrame = (bgra, w, h) =>
        {
            // ~15 fps is plenty for a monitor and keeps the UI thread free.
            if (DateTime.UtcNow - lastFrame < TimeSpan.FromMilliseconds(66))
                return;
            // lastFrame only advances when a frame is accepted. With frames every 33 ms, those at
            // 0, 66 and 132 ms are drawn and the ones between are dropped.
            lastFrame = DateTime.UtcNow;
            OnUi(root, () =>
            {
                // A new WriteableBitmap is made only on the first frame or when the frame size
                // changes; otherwise its pixel buffer is overwritten in place.
                if (bitmap == null || bitmap.PixelWidth != w || bitmap.PixelHeight != h)
                {
                    bitmap = new WriteableBitmap(w, h);
                    program.Source = bitmap;
                }
                using (var stream = bitmap.PixelBuffer.AsStream())
                {
                    // The write is capped at w*h*4 bytes, which is 3,686,400 for 1280×720. A
                    // shorter array writes only what it has and leaves the remaining pixels from
                    // the previous frame.
                    stream.Write(bgra, 0, Math.Min(bgra.Length, w * h * 4));
                }
                // Invalidate makes the Image pick up the new pixel buffer contents.
                bitmap.Invalidate();
            });
        };
        // Runs on release or lost capture. Any number of changes that arrived during the press
        // collapse into this one redraw.
        void OpenEnded()
        {
            pointerDown = false;
            if (renderPending)
            {
                renderPending = false;
                Redraw();
            }
        }
        // Passing true for handledEventsToo lets the root see presses even when a Button or Slider
        // has already handled them.
        root.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler((_, _) => pointerDown = true), true);
        root.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler((_, _) => OpenEnded()), true);
        root.AddHandler(UIElement.PointerCaptureLostEvent, new PointerEventHandler((_, _) => OpenEnded()), true);

        // Mid-press, a change only sets renderPending and OpenEnded redraws later; otherwise
        // Redraw runs straight away.
        Action onChanged = () => OnUi(root, () =>
        {
            if (pointerDown)
            {
                renderPending = true;
                return;
            }
            Redraw();
        });
        // Each notice replaces the previous notice text, separately from the Redraw cycle.
        Action<string> onNotice = text => OnUi(root, () => notice.Text = text);
        client.Changed += onChanged;
        client.ProgramFrame += onFrame;
        client.Notice += onNotice;
        Redraw();
        // Closing removes all three handlers, sets IsShowing to false and clears _other.
        _other = MakeWindow(T("Control Another Studio"), 900, 820, root, () =>
        {
            client.Changed -= onChanged;
            client.ProgramFrame -= onFrame;
            client.Notice -= onNotice;
            client.IsShowing = false;
            _other = null;
        });
    }

    /// <summary>Decode a small JPEG into a bitmap on the UI thread.</summary>
    internal static async Task<Microsoft.UI.Xaml.Media.Imaging.BitmapImage> BitmapImageFromJpeg(byte[] bytes)
    {
        var image = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage();
        using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        // Writing leaves the stream positioned at its end, so the Seek(0) is needed for
        // SetSourceAsync to read the JPEG from its start.
        await stream.WriteAsync(bytes.AsBuffer());
        stream.Seek(0);
        await image.SetSourceAsync(stream);
        return image;
    }
}
