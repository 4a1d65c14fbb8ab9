/*
 * Builds the SnapPresenter settings UI from a SnapPresenterSettingsViewModel and rebuilds it as
 * that model, the presenter state, the cue log, peer discovery or the shell's entitlements change.
 * The constructor routes all of those events into one refresh delegate that hands Rebuild to
 * RecordingUi.Post with the pane's dispatcher queue, and the Unloaded handler removes every
 * subscription. Rebuild hashes the values the pane displays into a signature and returns early
 * when it is unchanged. Otherwise it clears the body, adds a page switcher when more than one page
 * exists, and calls one of four page builders. The controls those builders create write user input
 * straight back into the view model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Panels.Recording;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Suite;
using PelvaLia.Core.ViewModels.SettingsViews;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Settings;

/// <summary>"SnapPresenter…", a row in Settings. The surface is large, so it is paged.</summary>
public sealed class SnapPresenterSettingsPane : UserControl
{
    private readonly ShellViewModel _shell;
    private readonly SnapPresenterSettingsViewModel _vm;
    /// <summary>
    /// Starts at the enum's default value; the constructor replaces it with the first offered page
    /// if the view model doesn't list it.
    /// </summary>
    private SnapPresenterPage _page;
    private readonly StackPanel _body = Kit.VStack(16);
    /// <summary>
    /// -1 marks "no signature yet" and is set again by the page switcher; the first build is
    /// guaranteed by the Children.Count check in Rebuild, not by this value.
    /// </summary>
    private int _signature = -1;

    public SnapPresenterSettingsPane(ShellViewModel shell)
    {
        _shell = shell;
        _vm = new SnapPresenterSettingsViewModel(
            shell.Studio,
            SnapPresenterHub.State,
            PackCatalog.Resolver(shell.ModuleUnlocked),
            restartConnection: () => SnapPresenterHub.Restart?.Invoke());

        // Assumes Pages has at least one entry; indexing an empty list would throw here.
        if (!_vm.Pages.Contains(_page)) _page = _vm.Pages[0];

        _body.Padding = new Thickness(16);
        Content = RecordingUi.Scroll(_body);

        // The first build runs synchronously in the constructor, before any event is hooked.
        Rebuild();

        // One delegate instance is kept so the exact same reference can be removed in Unloaded; a
        // fresh lambda there would not unsubscribe anything.
        var queue = DispatcherQueue;
        Action refresh = () => RecordingUi.Post(queue, Rebuild);
        _vm.Changed += refresh;
        SnapPresenterHub.State.PresenterStateChanged += refresh;

        // Captured into locals so Unloaded detaches from the same objects that were subscribed,
        // even if the shell later exposes different ones.
        var cueLog = shell.Studio.CueLog;
        cueLog.Changed += refresh;

        // With no client, discovery stays null and is skipped both here and on unload.
        var discovery = SnapPresenterHub.Client?.Discovery;
        if (discovery != null)
            discovery.Changed += refresh;

        shell.PropertyChanged += OnShell;
        Unloaded += (_, _) =>
        {
            if (discovery != null) discovery.Changed -= refresh;
            cueLog.Changed -= refresh;
            _vm.Changed -= refresh;
            SnapPresenterHub.State.PresenterStateChanged -= refresh;
            shell.PropertyChanged -= OnShell;
        };
    }

    /// <summary>
    /// Every other shell property change is ignored.
    /// </summary>
    private void OnShell(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ShellViewModel.EntitlementsVersion))
            RecordingUi.Post(DispatcherQueue, Rebuild);
    }

    /// <summary>
    /// HashCode.Combine accepts at most eight values, so the inputs are nested into several Combine
    /// calls. Anything not in the signature does not cause a rebuild on its own: a control that
    /// edits such a value, like the reconnect slider or the address box, is not recreated when its
    /// own write raises Changed.
    /// </summary>
    private void Rebuild()
    {
        // Everything the pane reads, so a peer appearing, the connection dropping or a cue firing
        // each show up without a named event.
        var signature = HashCode.Combine(
            HashCode.Combine(
                _page,
                _vm.Pages.Count,
                _vm.IsConnected,
                _vm.StatusLine,
                _vm.AutoRemove,
                _vm.Enabled,
                _vm.NowPlaying,
                _vm.ClearsPresenter),
            _vm.PauseCues,
            _vm.LyricsToProgram,
            _vm.CueAudioSummary,
            string.Join("|", _vm.CueMonitor(1)),
            string.Join("|", _vm.LyricTemplateNames),
            HashCode.Combine(string.Join("|", _vm.RoleNames.Select(_vm.RoleSummary)), _vm.RoleNames.Count),
            HashCode.Combine(string.Join("|", _vm.TargetChoices.Select(_vm.TargetName)),
                             _vm.TargetSelection, _vm.IdentityChangedInstanceId,
                             string.Join("|", _vm.PairedPresenters)));
        // Skips work when nothing visible changed, but still builds when the body is empty, so a
        // signature that happens to hash to -1 cannot block the first build.
        if (signature == _signature && _body.Children.Count > 0) return;
        _signature = signature;

        _body.Children.Clear();
        // The page list can shrink between builds (its count is in the signature), so the current
        // page is checked again before use.
        if (!_vm.Pages.Contains(_page)) _page = _vm.Pages[0];

        // Picking a page resets the signature and rebuilds synchronously, so the new page appears
        // without waiting for an event.
        if (_vm.Pages.Count > 1)
            _body.Children.Add(Kit.Segmented(_vm.Pages, _page,
                SnapPresenterSettingsViewModel.PageTitle,
                p => { _page = p; _signature = -1; Rebuild(); }));

        // The discard arm sends any page value other than the three named ones to Cameras.
        _body.Children.Add(_page switch
        {
            SnapPresenterPage.Bridge     => Bridge(),
            SnapPresenterPage.Scripture  => Scripture(),
            SnapPresenterPage.Cues       => Cues(),
            _                            => Cameras(),
        });
    }

    // ---- Bridge ----------------------------------------------------------

    private UIElement Bridge()
    {
        var hero = Kit.VStack(2,
            Kit.Label(_vm.Hero, size: 16, bold: true),
            Kit.Caption(_vm.HeroDetail));

        // Range 1–60 in steps of 1, shown as whole seconds: a value of 12 renders as "12 s".
        var reconnect = Kit.SliderRow(_vm.ReconnectLabel, 1, 60, 1, _vm.ReconnectSeconds,
            v => _vm.ReconnectSeconds = v, v => $"{(int)v} s");
        ToolTipService.SetToolTip(reconnect, _vm.ReconnectHelp);

        var connection = RecordingUi.Group(L10n.Get("Connection"),
            Kit.Toggle(L10n.Get("Enable SnapPresenter Bridge"), _vm.Enabled, on => _vm.Enabled = on),
            Target(),
            reconnect,
            Status());

        // Each setup step becomes its own 12-point label, in the view model's order.
        var setup = RecordingUi.Group(L10n.Get("How to Set Up"),
            _vm.SetupSteps.Select(s => (UIElement)Kit.Label(s, 12)).ToArray());

        return Kit.VStack(16, hero, connection, setup);
    }

    private UIElement Target()
    {
        // TargetSelection is part of the signature, so choosing a target rebuilds the whole pane.
        var choices = Kit.Combo(_vm.TargetChoices, _vm.TargetSelection, _vm.TargetName,
            choice => _vm.TargetSelection = choice, width: 240);
        ToolTipService.SetToolTip(choices, _vm.TargetHelp);

        var group = Kit.VStack(8,
            Kit.HStack(8,
                Kit.Row(L10n.Get("SnapPresenter"), choices),
                Kit.TextButton(L10n.Get("Search Again"), _vm.RefreshDiscovery)));

        // The re-pair button appears only while the view model reports an instance whose identity
        // changed.
        if (_vm.IdentityChangedInstanceId != null)
            group.Children.Add(Kit.TextButton(L10n.Get("Remove Pairing and Re-pair"), _vm.RemovePairingAndRepair,
                tip: L10n.Get("This SnapPresenter presented a different certificate than the one pinned when it was paired. Re-pair only if you know why it changed.")));

        if (_vm.ShowsAddress)
        {
            // ManualAddress is written on every keystroke and submitted on Enter or Connect; since
            // it isn't hashed, typing does not rebuild the box.
            var address = new TextBox { PlaceholderText = L10n.Get("Host name or IP address"), Text = _vm.ManualAddress, Width = 240 };
            address.TextChanged += (_, _) => _vm.ManualAddress = address.Text;
            address.KeyDown += (_, e) => { if (e.Key == Windows.System.VirtualKey.Enter) _vm.SubmitAddress(); };
            group.Children.Add(Kit.HStack(8, address,
                Kit.TextButton(L10n.Get("Connect"), _vm.SubmitAddress)));
        }

        // Each paired presenter gets its own Remove button, whose lambda captures that iteration's
        // instance.
        foreach (var (instance, name) in _vm.PairedPresenters)
            group.Children.Add(Kit.HStack(8,
                Kit.Caption(L10n.Get("Paired with %@", name)),
                Kit.TextButton(L10n.Get("Remove"), () => _vm.RemovePairing(instance))));

        return group;
    }

    private UIElement Status()
    {
        var badge = Kit.Label(_vm.StatusBadge, 11, bold: true);
        // The badge colour follows the connection state: the success brush when connected, the
        // secondary ink brush otherwise.
        badge.Foreground = RecordingUi.Brush(_vm.IsConnected ? "SuccessBrush" : "InkSecondaryBrush");

        var card = Kit.VStack(6,
            Kit.Mono(L10n.Get("PELVALIA ↔ SNAPPRESENTER"), 10),
            badge,
            Kit.Label(_vm.StatusLine, 12),
            Kit.TextButton(_vm.RestartButton, _vm.RestartConnection));

        // The title and position lines are added only while HasNowPlaying is true.
        if (_vm.HasNowPlaying)
        {
            card.Children.Add(Kit.Label(_vm.NowPlaying, 12, bold: true));
            card.Children.Add(Kit.Mono(_vm.PositionLine, 10));
        }

        return new Border
        {
            Child = card,
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(8),
            Background = RecordingUi.Brush("TileBrush"),
        };
    }

    // ---- Scripture -------------------------------------------------------

    private UIElement Scripture()
    {
        var items = new List<UIElement>
        {
            Kit.Toggle(L10n.Get("Receive from WordOnTap and SnapPresenter"), _vm.ReceiveScripture, on => _vm.ReceiveScripture = on),
            Kit.Toggle(L10n.Get("Display immediately on receive (off = wait for recitation)"), _vm.DisplayOnReceive, on => _vm.DisplayOnReceive = on),
            Kit.Toggle(L10n.Get("Automatically remove after reading stops"), _vm.AutoRemove, on => _vm.AutoRemove = on),
        };

        // AutoRemove is in the signature, so turning it on or off rebuilds the page and adds or
        // drops the fade slider and the clear-in-presenter toggle.
        if (_vm.AutoRemove)
        {
            items.Add(Kit.SliderRow(L10n.Get("Fade after"), SnapPresenterSettingsViewModel.FadeRange.Min,
                SnapPresenterSettingsViewModel.FadeRange.Max, 1, _vm.FadeSeconds,
                v => _vm.FadeSeconds = v, v => $"{(int)v} sec"));
            items.Add(Kit.Toggle(L10n.Get("Also clear it in SnapPresenter"), _vm.ClearsPresenter, on => _vm.ClearsPresenter = on));
        }

        // Bounds come from the view model's RecentMinutesRange; the spin buttons step by 5.
        var recent = new NumberBox
        {
            Value = _vm.RecentMinutes,
            Minimum = SnapPresenterSettingsViewModel.RecentMinutesRange.Min,
            Maximum = SnapPresenterSettingsViewModel.RecentMinutesRange.Max,
            SmallChange = 5,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline,
            Width = 110,
        };
        var recentLabel = Kit.Label(_vm.RecentLabel, 11, opacity: 0.8);
        recent.ValueChanged += (_, e) =>
        {
            if (double.IsNaN(e.NewValue)) return;       // Mid-typing garbage isn't a value
            _vm.RecentMinutes = e.NewValue;
            // RecentMinutes is not in the signature, so the label next to the box is refreshed
            // here by hand rather than through a rebuild.
            recentLabel.Text = _vm.RecentLabel;
        };
        items.Add(Kit.HStack(8, recent, recentLabel));

        return RecordingUi.Group(L10n.Get("Receive Scripture from SnapSuite"), items.ToArray());
    }

    // ---- Cues ------------------------------------------------------------

    private UIElement Cues()
    {
        var automation = RecordingUi.Group(L10n.Get("Automation"),
            Kit.Caption(L10n.Get("Scripture interchange is active while the bridge is connected.")),
            Kit.Toggle(L10n.Get("Switch Scene on Song Change"), _vm.AutoScene, on => _vm.AutoScene = on),
            Kit.Toggle(L10n.Get("Show Lower Third on Song Change"), _vm.AutoLowerThird, on => _vm.AutoLowerThird = on),
            Kit.Toggle(L10n.Get("Recall PTZ Preset on Slide Change"), _vm.AutoPtz, on => _vm.AutoPtz = on));

        // One sentence that says what the page is doing right now. Without it the cue lists look
        // exactly as alive as they are while Pause is on — which is to say, a lie.
        var inForce = Kit.Caption(_vm.InForce);

        // InForce is not hashed, so toggles that change what is in force update the caption in
        // place. Pause Cues and Show Lyrics on Program don't need to: their values are in the
        // signature and trigger a full rebuild instead.
        var cues = RecordingUi.Group(L10n.Get("Cues from SnapPresenter"),
            Kit.Toggle(L10n.Get("Camera Cues"), _vm.CameraCues, on => { _vm.CameraCues = on; inForce.Text = _vm.InForce; }),
            Kit.Toggle(L10n.Get("PTZ Cues"), _vm.PtzCues, on => { _vm.PtzCues = on; inForce.Text = _vm.InForce; }),
            Kit.Toggle(L10n.Get("Scene Cues"), _vm.SceneCues, on => { _vm.SceneCues = on; inForce.Text = _vm.InForce; }),
            Kit.Toggle(L10n.Get("Show Lyrics on Program"), _vm.LyricsToProgram, on => _vm.LyricsToProgram = on,
                L10n.Get("Each SnapPresenter slide's words appear on the program through the Dynamic Media layer.")),
            Kit.Toggle(L10n.Get("Lyric Cues"), _vm.LyricCues, on => { _vm.LyricCues = on; inForce.Text = _vm.InForce; }),
            Kit.Toggle(L10n.Get("Follow SnapPresenter Audio"), _vm.FollowAudio, on => { _vm.FollowAudio = on; inForce.Text = _vm.InForce; }),
            Kit.Toggle(L10n.Get("Audio Profile Cues"), _vm.AudioProfileCues, on => _vm.AudioProfileCues = on),
            Kit.Toggle(L10n.Get("Advanced Audio Cues"), _vm.AdvancedAudioCues, on => _vm.AdvancedAudioCues = on),
            Kit.Toggle(L10n.Get("Person Cues Adjust Audio"), _vm.PersonCuesAdjustAudio, on => _vm.PersonCuesAdjustAudio = on),
            _vm.CueAudioSummary.Length > 0 ? Kit.Caption(_vm.CueAudioSummary) : null,
            Kit.Toggle(L10n.Get("Pause Cues"), _vm.PauseCues, on => _vm.PauseCues = on,
                L10n.Get("SnapPresenter keeps sending and PelvaLia keeps listening — it just stops acting.")),
            inForce);

        // Re-check runs 0.1–5 s in 0.1 steps; the vanish and shortest-shot sliders run from 0 in
        // 0.5 steps. All show one decimal, so 0.3 renders as "0.3 s".
        var people = RecordingUi.Group(L10n.Get("Following a Person"),
            Kit.SliderRow(L10n.Get("Re-check every"), 0.1, 5, 0.1, _vm.RecheckSeconds,
                v => _vm.RecheckSeconds = v, v => $"{v:0.0} s"),
            Kit.SliderRow(L10n.Get("Allow them to vanish for"), 0, 30, 0.5, _vm.VanishSeconds,
                v => _vm.VanishSeconds = v, v => $"{v:0.0} s"),
            Kit.SliderRow(L10n.Get("Shortest shot"), 0, 60, 0.5, _vm.ShortestShotSeconds,
                v => _vm.ShortestShotSeconds = v, v => $"{v:0.0} s"));

        var moves = RecordingUi.Group(L10n.Get("Camera Moves"),
            Kit.SliderRow(L10n.Get("Settling after a move"), 0, 15, 0.5, _vm.SettleSeconds,
                v => _vm.SettleSeconds = v, v => $"{v:0.0} s"),
            Kit.SliderRow(L10n.Get("A take waits up to"), 0, 30, 0.5, _vm.TakeWaitSeconds,
                v => _vm.TakeWaitSeconds = v, v => $"{v:0.0} s"),
            Kit.SliderRow(L10n.Get("Nudge lasts"), 0, 5, 0.1, _vm.NudgeSeconds,
                v => _vm.NudgeSeconds = v, v => $"{v:0.0} s"));

        return Kit.VStack(16, automation, cues, CueMonitor(), LyricTemplatesGroup(), people, moves);
    }

    private UIElement Cameras()
    {
        return Kit.VStack(16, PtzCamera(), Roles());
    }

    private UIElement PtzCamera()
    {
        var cams = _vm.Cameras;
        // With no cameras, or with PTZ automation off, the group shows only the caption and no
        // picker.
        if (cams.Count == 0 || !_vm.AutoPtz)
            return RecordingUi.Group(L10n.Get("PTZ Camera for Presets"),
                Kit.Caption(L10n.Get("No PTZ-capable cameras found.")));

        // A leading null entry offers "None"; the real camera ids follow in the order Cameras
        // returns them.
        var choices = new List<Guid?> { null };
        choices.AddRange(cams.Select(c => (Guid?)c.Id));

        return RecordingUi.Group(L10n.Get("PTZ Camera for Presets"),
            Kit.Row(L10n.Get("Camera"),
                Kit.Combo(choices, _vm.PtzSource,
                    id => id == null ? L10n.Get("None") : cams.FirstOrDefault(c => c.Id == id)?.DisplayName ?? "",
                    id => _vm.SetPtzSource(id), width: 220)));
    }

    private UIElement Roles()
    {
        var items = new List<UIElement>();
        var cameras = _vm.RoleCameras;

        // Each role gets a flyout with one checkable item per camera, checked when that camera is
        // already a member.
        foreach (var role in _vm.RoleNames)
        {
            var flyout = new MenuFlyout();
            var members = _vm.RoleMembers(role);
            foreach (var cam in cameras)
            {
                var item = new ToggleMenuFlyoutItem
                {
                    Text = _vm.CameraName(cam.Id),
                    IsChecked = members.Contains(cam.Id),
                };
                var id = cam.Id;
                // The handler reads IsChecked when the click fires, so it passes the toggled state
                // on to SetRoleMember.
                item.Click += (_, _) => _vm.SetRoleMember(role, id, item.IsChecked);
                flyout.Items.Add(item);
            }

            if (members.Count > 0)
            {
                flyout.Items.Add(new MenuFlyoutSeparator());
                var clear = new MenuFlyoutItem { Text = L10n.Get("Clear") };
                clear.Click += (_, _) => _vm.ClearRole(role);
                flyout.Items.Add(clear);
            }

            // The flyout is still empty only when there are no cameras and the role has no
            // members, so it gets a disabled placeholder.
            if (flyout.Items.Count == 0)
            {
                flyout.Items.Add(new MenuFlyoutItem { Text = L10n.Get("No cameras yet"), IsEnabled = false });
            }

            // Roles of two or more characters are shown with only the first letter kept as typed,
            // so "CHOIR" becomes "Choir"; shorter names are shown unchanged.
            var label = role.Length > 1 ? role[..1] + role[1..].ToLowerInvariant() : role;
            items.Add(Kit.Row(label,
                new DropDownButton
                {
                    Content = _vm.RoleSummary(role),
                    Flyout = flyout,
                    MinWidth = 160,
                },
                labelWidth: 140));
        }

        // The Enter key and the button share the local AddRole, which clears the box only when the
        // view model accepts the name.
        TextBox name = new TextBox { PlaceholderText = L10n.Get("New role"), Width = 180 };
        name.KeyDown += (_, e) => { if (e.Key == Windows.System.VirtualKey.Enter) AddRole(); };
        items.Add(Kit.HStack(8, name, Kit.TextButton(L10n.Get("Add Role"), AddRole)));
        items.Add(Kit.Caption(L10n.Get("A role can hold several cameras. {TAKE:CHOIR} takes the first of them that is live; {CAMGROUP:CHOIR} keeps automatic switching within all of them.")));
        return RecordingUi.Group(L10n.Get("Camera Roles"), items.ToArray());

        void AddRole()
        {
            if (_vm.AddRole(name.Text))
                name.Text = "";
        }
    }

    private UIElement CueMonitor()
    {
        // Rebuild hashes only CueMonitor(1), so this eight-line list is redrawn when that value
        // changes.
        var lines = _vm.CueMonitor(8);
        var items = new List<UIElement>();
        if (lines.Count == 0)
            items.Add(Kit.Caption(L10n.Get("No cues yet this session.")));
        else
        {
            items.AddRange(lines.Select(l => (UIElement)Kit.Mono(l, 10, opacity: 0.8)));
            items.Add(Kit.TextButton(L10n.Get("Clear"), _vm.ClearCueMonitor));
        }

        return RecordingUi.Group(L10n.Get("Cue Monitor"), items.ToArray());
    }

    private UIElement LyricTemplatesGroup()
    {
        var items = new List<UIElement>
        {
            Kit.Caption(L10n.Get("A song's {STYLE:NAME} cue picks the template of that name. Alignment, emphasis, singer and color cues adjust one block at a time.")),
        };

        // Template names are in the signature, so adding, removing or restoring templates rebuilds
        // this list.
        foreach (var t in _vm.LyricTemplateNames)
        {
            var templ = t;
            items.Add(Kit.HStack(8,
                Kit.Label(templ, 12, bold: true),
                Kit.TextButton(L10n.Get("Remove"), () => _vm.RemoveLyricTemplate(templ))));
        }

        var name = new TextBox { PlaceholderText = L10n.Get("New template"), Width = 180 };
        items.Add(Kit.HStack(8, name, Kit.TextButton(L10n.Get("Add"), () =>
        {
            // The text box is cleared only when the view model accepts the new template name.
            if (_vm.AddLyricTemplate(name.Text)) name.Text = "";
        })));
        items.Add(Kit.TextButton(L10n.Get("Restore Built-in Templates"), _vm.RestoreBuiltInTemplates));

        return RecordingUi.Group(L10n.Get("Lyric Templates"), items.ToArray());
    }
}
