/*
 * Builds, in code, the settings card for one audio input row, and shows or hides each section
 * according to the row's kind, its primary flag and its mute state. The sections are a mute
 * warning, a source card chosen by kind, a routing grid with an input level, timing, role and
 * separate-file use, and the Mute and Done buttons. Every control writes straight into the mixer
 * view model or its Studio. Some handlers then call the changed callback so the owner can react,
 * and the Reset button calls Build again to redraw this panel itself. Values are read once per
 * Build, so the controls show the state as it was when the tree was made.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.Core.Localization;
using PelvaLia.Core.ViewModels.Audio;

namespace PelvaLia.App.Panels.Audio;

/// <summary>
/// One audio input, opened for setting: hardware device, the room rescue path,
/// an app or camera feed, or the video overlay.
/// </summary>
internal sealed class InputPanelView : UserControl
{
    /// <summary>
    /// The mixer view model that every control reads its starting value from and writes its edits
    /// to; it also exposes Studio, its settings and the audio engine.
    /// </summary>
    readonly AudioMixerViewModel _vm;
    /// <summary>
    /// The input this panel is for; its kind, primary flag, mute state and key decide which
    /// sections Build adds.
    /// </summary>
    readonly AudioRowViewModel _row;
    /// <summary>
    /// Called after mute, unmute, device, backup, app, camera-audio and Done changes; slider, role
    /// and separate-file edits do not call it.
    /// </summary>
    readonly Action _changed;
    /// <summary>
    /// When null, the app card shows only its heading, with no picker or level slider.
    /// </summary>
    readonly AppAudioPickerViewModel? _picker;

    public InputPanelView(AudioMixerViewModel vm, AudioRowViewModel row,
        Action changed, AppAudioPickerViewModel? picker)
    {
        _vm = vm;
        _row = row;
        _changed = changed;
        _picker = picker;
        // Content is set here so the control has a visual tree before it is shown; later calls to
        // Build replace it whole.
        Build();
    }

    /// <summary>
    /// Adds everything to a fresh local stack and assigns Content only at the end, so each call
    /// throws away the previous tree and its handlers instead of adding to them.
    /// </summary>
    void Build()
    {
        var body = new StackPanel { Spacing = 14 };
        body.Children.Add(Kit.Text(L10n.Get("Input"), 10, true, "InkTertiaryBrush"));
        body.Children.Add(Kit.Text(_row.Name, 22, true));
        body.Children.Add(Kit.Text(
            _row.IsPrimary ? L10n.Get("What is plugged in, and how loud it comes in.") :
            L10n.Get("Where this audio comes from, and how loud it is."),
            11, false, "InkTertiaryBrush", 1, true));

        // ---------------- Muted ----------------
        // Shown first, as a state the operator must see before reading anything else
        // here — a muted meter is often indistinguishable from merely quiet speech.
        if (_row.IsMuted && _row.Kind != AudioRowKind.AppAudio)
        {
            // Only built when the row is muted, and never for app audio rows, which get no muted
            // card even when muted.
            var muted = new StackPanel { Spacing = 4 };
            var muteLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            muteLine.Children.Add(Kit.Text(L10n.Get("MUTED"), 10, true, "LiveBrush"));
            muteLine.Children.Add(Kit.Text(L10n.Get("Nothing from this input is reaching the mix."),
                11, false, "InkSecondaryBrush"));
            muted.Children.Add(muteLine);
            // A restored gain of 0 is a real, reachable state (the operator muted down to
            // zero), and in it unmuting the fader alone leaves the input inaudible, which
            // reads to an operator as "unmute didn't work". Say so in the panel they are
            // already looking at.
            if (global::PelvaLia.Core.Audio.MainInputMute.UnmuteWillBeSilent(RestoredGain()))
            {
                // The placeholder receives the restored gain converted to slider decibels and
                // rounded to a whole number.
                muted.Children.Add(Kit.Text(
                    L10n.Get("Its own level is at %lld dB, so unmuting alone will not be heard — raise the gain below as well.",
                        (int)Math.Round(MeterDisplay.GainToSliderDb(RestoredGain()))),
                    11, false, "WarningBrush", 1, true));
            }
            // Unmute changes the view model and notifies the owner; it does not rebuild this
            // panel, so the muted card stays until the owner redraws.
            muted.Children.Add(Kit.Pill(L10n.Get("Unmute"), () =>
            {
                _vm.SetRowMuted(_row, false);
                _changed();
            }));
            body.Children.Add(Kit.Card(muted, border: "LiveBrush", background: "FieldBrush"));
        }

        // ---------------- Source ----------------
        if (_row.Kind == AudioRowKind.HardwareInput)
            body.Children.Add(HardwareBody());

        // App audio rows get the picker card here, and, when they are not primary, the generic
        // source card below as well.
        if (_row.Kind == AudioRowKind.AppAudio)
            body.Children.Add(AppBody());

        // Any non-primary row gets the source card whatever its kind, so the kind switches inside
        // SourceBody decide what it says.
        if (!_row.IsPrimary)
        {
            body.Children.Add(SourceBody());
        }

        // ---------------- Matrix — where this input's signal goes. The grid is
        // left out when the matrix has nothing to show.
        if (_row.Kind == AudioRowKind.HardwareInput || _row.Kind == AudioRowKind.NamedInput)
        {
            // Only a NamedInput row whose key parses as a Guid passes that Guid. Hardware rows,
            // and NamedInput rows with any other key, pass null.
            var row = _row.Kind == AudioRowKind.NamedInput && Guid.TryParse(_row.Key, out var only)
                ? only
                : (Guid?)null;
            // The matrix gets the parsed Guid or null; its Visible flag alone decides whether the
            // grid card is added.
            var vm = new RoutingMatrixViewModel(_vm.Studio, row);
            if (vm.Visible)
                body.Children.Add(Kit.Card(new RoutingGridView(vm, _changed),
                    border: "TileBorderBrush", background: "TileBrush"));

            // The loudness of the final mix belongs on the Program fader — this slider
            // is for fixing one source that is too quiet before it ever gets there.
            var levelCard = new StackPanel { Spacing = 6 };
            levelCard.Children.Add(Kit.Text(L10n.Get("Level"), 11, true, "InkTertiaryBrush"));
            // Range -24 to +12 dB in 0.5 dB steps. It starts from the view model's main gain and
            // writes through SetMainGainDb for both hardware and named input rows, not a value
            // kept per row.
            levelCard.Children.Add(Kit.SliderRow(L10n.Get("Gain"), -24, 12, 0.5,
                _vm.MainGainDb, v => MeterDisplay.SliderReadout(v, "dB"),
                v => _vm.SetMainGainDb((float)v),
                L10n.Get("How much PelvaLia turns this input up or down before anything else happens to it. If this one source is too quiet, fix it here rather than on the PROGRAM fader, which lifts the whole blend. Raise it until the meter sits in the green during normal speech and touches amber on the loudest moments. If you hear hiss or the room coming up with the voice, you have gone too far — turn up the level at the mixer instead."),
                labelWidth: 120));
            levelCard.Children.Add(Kit.Text(L10n.Get("How loud this input comes in, before any effects. If it is too quiet, turn this up."),
                11, false, "InkTertiaryBrush", 1, true));
            body.Children.Add(Kit.Card(levelCard, border: "TileBorderBrush", background: "TileBrush"));
        }

        // ---------------- Timing ----------------
        // Every input can be given its own time shift.
        var timing = new StackPanel { Spacing = 6 };
        timing.Children.Add(Kit.Text(L10n.Get("Timing"), 11, true, "InkTertiaryBrush"));
        // Range -500 to +500 ms in 1 ms steps, read and written per row through the row itself.
        timing.Children.Add(Kit.SliderRow(L10n.Get("Audio Sync Offset"), -500, 500, 1,
            _vm.SyncOffsetMs(_row), v => MeterDisplay.SliderReadout(v, "ms"),
            v => _vm.SetSyncOffsetMs(_row, v),
            null,
            labelWidth: 130));
        timing.Children.Add(Kit.Text(L10n.Get("Lines the sound up with the picture. Slide left if the sound comes early; right if it comes late."),
            11, false, "InkTertiaryBrush", 1, true));

        var syncLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        syncLine.Children.Add(Kit.Text(_vm.SyncFooter(_row), 11, false, "InkSecondaryBrush"));
        // Reset writes 0 and then rebuilds this panel, so the slider, the footer text and the
        // enabled state of this button all show the new value at once.
        var reset = Kit.Pill(L10n.Get("Reset"), () =>
        {
            _vm.SetSyncOffsetMs(_row, 0);
            Build();
        });
        // Disabled when the offset is already zero, since there is nothing to reset.
        reset.IsEnabled = _vm.SyncOffsetMs(_row) != 0;
        syncLine.Children.Add(reset);
        timing.Children.Add(syncLine);
        body.Children.Add(Kit.Card(timing, border: "TileBorderBrush", background: "TileBrush"));

        // ---------------- Use ----------------
        // What this input is for, and whether it is also kept in a file of its own.
        var use = new StackPanel { Spacing = 8 };
        use.Children.Add(Kit.Text(L10n.Get("Use"), 11, true, "InkTertiaryBrush"));

        var outputLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        outputLine.Children.Add(Kit.Text(L10n.Get("Role"), 12, false, "InkBrush"));
        // Item 0 is None and each role sits one place after its position in roles, so combo index
        // and role index always differ by one.
        var role = new ComboBox();
        role.Items.Add(L10n.Get("None"));
        var roles = Enum.GetValues<PelvaLia.Core.Settings.AudioSourceRole>();
        foreach (var r in roles) role.Items.Add(RoleLabel(r));
        // Example: a row whose role is the third value in roles gets index 3. A role not found by
        // IndexOf gives -1 + 1 = 0 and so shows None.
        role.SelectedIndex = _row.Role is { } chosen ? Array.IndexOf(roles, chosen) + 1 : 0;
        // Subscribed after the starting index is set, so building the panel does not call SetRole.
        // Index 0, or -1 when cleared, passes null; index 3 maps back to roles[2].
        role.SelectionChanged += (_, _) => _vm.SetRole(_row,
            role.SelectedIndex > 0 ? roles[role.SelectedIndex - 1] : null);
        Kit.Tip(role, L10n.Get("Tells PelvaLia what this source is for — the crowd, an announcer, the referee. Features such as crowd ducking work from the role, not the name, so you can call the microphone whatever you like. Several sources can share a role."));
        outputLine.Children.Add(role);
        use.Children.Add(outputLine);

        // Arguments run label, current value, toggle handler, short caption, then the longer
        // tooltip text.
        use.Children.Add(Kit.ToggleRow(L10n.Get("Also save this source as its own audio file"),
            _vm.SeparateFile(_row),
            on => _vm.SetSeparateFile(_row, on),
            L10n.Get("A separate file next to the recording, with only this source in it — so one voice can be fixed afterwards."),
            L10n.Get("Writes this one source to its own file next to the recording, with nothing else in it — just this microphone, or just this camera's room sound. It is the only way to fix one voice afterwards, because the finished recording has everything blended together and cannot be taken apart again. The file starts when the recording starts, is named after this source, and costs about 100 MB for a two-hour service.")));

        body.Children.Add(Kit.Card(use, border: "TileBorderBrush", background: "TileBrush"));

        var doneLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Offered only when the row can be muted and is not muted already; a muted row uses the
        // Unmute button in the muted card instead.
        if (_row.CanMute && !_row.IsMuted)
            doneLine.Children.Add(Kit.Pill(L10n.Get("Mute"), () =>
            {
                _vm.SetRowMuted(_row, true);
                _changed();
            }, L10n.Get("Takes this input out of the mix. Its settings are kept."), "\uE74F"));
        doneLine.Children.Add(Kit.Pill(L10n.Get("Done"), () =>
        {
            // Done toggles the view model node keyed by "input:" plus the row key, then notifies
            // the owner.
            _vm.ToggleNode("input:" + _row.Key);
            _changed();
        }));
        body.Children.Add(doneLine);

        // The outer border turns to the live colour while the row is muted and to the success
        // colour otherwise.
        Content = Kit.Card(body,
            _row.IsMuted ? "LiveBrush" : "SuccessBrush",
            "PaneBrush", 18, 12);
    }

    /// <summary>The level a mute will lose, however it happens.</summary>
    float RestoredGain() => _row.Kind == AudioRowKind.HardwareInput
        ? _vm.Studio.Settings.PreMuteInputGain
        : _vm.Studio.Settings.SourceVolumes.GetValueOrDefault(_row.SourceId ?? Guid.Empty, 1f);

    /// <summary>
    /// Five roles get their own label; any other value of the enum reads as Other.
    /// </summary>
    static string RoleLabel(PelvaLia.Core.Settings.AudioSourceRole r) => r switch
    {
        PelvaLia.Core.Settings.AudioSourceRole.Crowd     => L10n.Get("Crowd"),
        PelvaLia.Core.Settings.AudioSourceRole.Announcer => L10n.Get("Announcer"),
        PelvaLia.Core.Settings.AudioSourceRole.Referee   => L10n.Get("Referee"),
        PelvaLia.Core.Settings.AudioSourceRole.PA        => L10n.Get("PA"),
        PelvaLia.Core.Settings.AudioSourceRole.Field     => L10n.Get("Field"),
        _                                                  => L10n.Get("Other"),
    };

    // ---------------- Main input (microphone) ----------------

    UIElement HardwareBody()
    {
        var body = new StackPanel { Spacing = 8 };
        body.Children.Add(Kit.Text(L10n.Get("Source"), 11, true, "InkTertiaryBrush"));

        var device = new StackPanel { Spacing = 2 };
        device.Children.Add(Kit.Text(L10n.Get("Device"), 13, false, "InkBrush"));
        device.Children.Add(Kit.Text(L10n.Get("The microphone, mixer or interface PelvaLia listens to."),
            11, false, "InkTertiaryBrush", 1, true));
        // With no audio engine the list is empty, so the combo shows only its placeholder.
        var devices = _vm.Studio.AudioEngine?.InputDevices ?? Array.Empty<PelvaLia.Core.Audio.AudioDeviceInfo>();
        var combo = new ComboBox { MinWidth = 200, PlaceholderText = L10n.Get("Select input") };
        foreach (var d in devices) combo.Items.Add(d.Name);
        // An empty device name leaves nothing selected, so the placeholder text shows.
        combo.SelectedItem = _vm.DeviceName.Length > 0 ? _vm.DeviceName : null;
        // Attached after the starting selection is set, so building the panel does not switch
        // devices.
        combo.SelectionChanged += (_, _) =>
        {
            // Picking the device that is already in use does nothing, so the engine is not asked
            // to reopen it.
            if (combo.SelectedItem is string name && name != _vm.DeviceName)
            {
                // persist: true keeps the choice in settings as well as switching the engine's
                // input.
                _vm.Studio.AudioEngine?.SelectInputDevice(name, persist: true);
                _changed();
            }
        };
        Kit.Tip(combo, L10n.Get("Which piece of hardware PelvaLia is listening to. On a laptop this is often the built-in microphone, which picks up the room and the fan; in a church it is usually a mixing desk plugged in over USB. Everything else on this panel is downstream of this choice, so if the wrong device is picked here, nothing further along will sound right."));
        device.Children.Add(combo);
        body.Children.Add(device);

        // Backup + standby.
        var backupCard = new StackPanel { Spacing = 2 };
        backupCard.Children.Add(Kit.Text(L10n.Get("If it drops"), 13, false, "InkBrush"));
        var settings = _vm.Studio.Settings;
        backupCard.Children.Add(Kit.Text(_vm.BackupDetail, 11, false,
            "InkTertiaryBrush", 1, true));
        // Header entries become disabled items with no Tag; only real options carry their
        // BackupOption in Tag.
        var options = _vm.BackupOptions();
        var backup = new ComboBox { MinWidth = 200 };
        foreach (var o in options)
        {
            backup.Items.Add(o.IsHeader
                ? new ComboBoxItem { Content = o.Label, IsEnabled = false,
                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold }
                : new ComboBoxItem { Content = o.Label, Tag = o });
        }
        var selected = _vm.SelectedBackup(options);
        // Each option adds exactly one combo item, so its position in options is also its combo
        // index; an option not found gives -1, which leaves nothing selected.
        backup.SelectedIndex = options.ToList().IndexOf(selected);
        backup.SelectionChanged += (_, _) =>
        {
            // Header items fail the Tag pattern and are ignored, and choosing the option that is
            // already active does nothing.
            if (backup.SelectedItem is ComboBoxItem { Tag: BackupOption o } && o != _vm.SelectedBackup(options))
            {
                _vm.ChooseBackup(o);
                _changed();
            }
        };
        Kit.Tip(backup, L10n.Get("If the desk is unplugged, loses power or drops off USB mid-service, this is what PelvaLia does about it. Go silent means it fades the input out and waits for the same device to come back. Choosing another device means it fades out, switches to that one, and keeps watching for the original so it can go back when it returns. Choosing a camera means that camera's own microphone carries the program audio until the original comes back."));
        backupCard.Children.Add(backup);
        body.Children.Add(backupCard);

        // The standby slider only makes sense with a backup camera, so it appears only when one is
        // set.
        if (settings.AudioFallbackCameraId is not null)
        {
            // Settings hold the standby level as 0 to 1 and the slider shows 0 to 100. For
            // example, 0.25 shows as 25 and reads "25%", and dragging to 40 stores 0.4.
            var standby = Kit.SliderRow(L10n.Get("Standby Level"), 0, 100, 1,
                settings.AudioBackupStandbyLevel * 100,
                v => $"{(int)v}%",
                v => _vm.Studio.SetAudioBackupStandbyLevel((float)(v / 100)),
                null,
                labelWidth: 110);
            Kit.Tip(standby, L10n.Get("The backup camera is part of the mix the whole time. Standby Level is how much of it you hear before it is needed — 0% keeps it silent so it cannot add room noise or echo to the main input, a little lets it fill in the room. The moment the main input drops it jumps to its own fader level, and it goes back to this level when the original returns."));
            body.Children.Add(standby);
            body.Children.Add(Kit.Text(_vm.StandbyDetail, 11, false,
                "InkTertiaryBrush", 1, true));
        }

        return Kit.Card(body, border: "TileBorderBrush", background: "TileBrush");
    }

    // ---------------- Application ----------------

    UIElement AppBody()
    {
        var body = new StackPanel { Spacing = 8 };
        body.Children.Add(Kit.Text(L10n.Get("App"), 11, true, "InkTertiaryBrush"));

        // Without a picker the card is just its heading.
        if (_picker is not null)
        {
            // No index is set, so the combo opens empty and shows the picker's label as its
            // placeholder.
            var combo = new ComboBox { MinWidth = 200, PlaceholderText = _picker.Label };
            combo.Items.Add(L10n.Get("None"));
            // Captured once, so combo positions stay matched to this list until the next rebuild,
            // even if the running apps change.
            var apps = _picker.Apps();
            foreach (var a in apps)
                combo.Items.Add(string.IsNullOrEmpty(a.WindowTitle) ? a.ProcessName : a.WindowTitle);
            combo.SelectionChanged += (_, _) =>
            {
                // Index 0 stops capture and index k picks apps[k - 1]. An index of -1 does
                // neither, but the owner is still notified.
                if (combo.SelectedIndex == 0) _picker.ChooseNone();
                else if (combo.SelectedIndex > 0) _picker.Choose(apps[combo.SelectedIndex - 1]);
                _changed();
            };
            Kit.Tip(combo, L10n.Get("Which app on this Mac PelvaLia should listen to. It takes the sound that app is playing and mixes it in with everything else — useful for a video, a backing track, or a call. Only apps that are actually making sound can be captured, so start the music first and then pick it here. None stops the capture."));

            var devCard = new StackPanel { Spacing = 2 };
            devCard.Children.Add(Kit.Text(L10n.Get("Capture"), 13, false, "InkBrush"));
            devCard.Children.Add(Kit.Text(_row.NoAppChosen ? L10n.Get("Pick a running app and its sound joins the mix — a video, a playback app, a call.")
                : L10n.Get("Its sound is mixed in alongside the main input."),
                11, false, "InkTertiaryBrush", 1, true));
            devCard.Children.Add(combo);
            body.Children.Add(devCard);
            // The level slider is hidden until an app is chosen; it runs from -40 to 0 dB,
            // converted from the stored linear volume.
            if (!_row.NoAppChosen)
            {
                body.Children.Add(Kit.SliderRow(L10n.Get("Level"), -40, 0, 0.5,
                    MeterDisplay.GainToSliderDb(_vm.Studio.Settings.AppAudioVolume),
                    v => MeterDisplay.SliderReadout(v, "dB"),
                    v => _vm.SetAppVolumeDb((float)v),
                    null,
                    labelWidth: 120));
            }
        }
        return Kit.Card(body, border: "TileBorderBrush", background: "TileBrush");
    }

    /// <summary>One audio feed's own card: its level, and for cameras whether it belongs in the mix at all.</summary>
    UIElement SourceBody()
    {
        var body = new StackPanel { Spacing = 8 };
        body.Children.Add(Kit.Text(L10n.Get("Source"), 11, true, "InkTertiaryBrush"));

        // Any kind not named in the switch falls to the default arm and is described as the video
        // overlay.
        var kindText = _row.Kind switch
        {
            AudioRowKind.NdiCamera => L10n.Get("NDI · %@", _row.Name),
            AudioRowKind.CompanionCamera => L10n.Get("Companion · %@", _row.Name),
            AudioRowKind.LocalCamera => L10n.Get("Local device · %@", _row.Name),
            AudioRowKind.AppAudio => L10n.Get("App · %@", _row.Name),
            _ => L10n.Get("Video overlay"),
        };
        var from = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        from.Children.Add(Kit.Text(L10n.Get("From"), 13, false, "InkBrush"));
        from.Children.Add(Kit.Text(kindText, 12, false, "InkSecondaryBrush"));
        body.Children.Add(from);

        var channelsReason = _row.Kind switch
        {
            AudioRowKind.NdiCamera  => L10n.Get("NDI sends finished left and right sound, so there are no channels to pick."),
            AudioRowKind.CompanionCamera  => L10n.Get("The phone sends finished left and right sound, so there are no channels to pick."),
            AudioRowKind.LocalCamera => L10n.Get("Embedded with the video from this device."),
            AudioRowKind.AppAudio        => L10n.Get("Captured from the app and mixed in alongside the main input."),
            _ => L10n.Get("The soundtrack of whatever the overlay is playing."),
        };
        // Every kind is shown as arriving in stereo; only the explanation below changes with the
        // kind.
        var arrives = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        arrives.Children.Add(Kit.Text(L10n.Get("Arrives as"), 13, false, "InkBrush"));
        arrives.Children.Add(Kit.Text(L10n.Get("Stereo"), 11, true, "LinkBrush"));
        body.Children.Add(arrives);
        body.Children.Add(Kit.Text(channelsReason, 11, false, "InkTertiaryBrush", 1, true));

        // The gain slider needs a source id to write to, so rows without one show no gain control.
        if (_row.SourceId is { } sourceId)
        {
            // Range -40 to +12 dB in 0.5 dB steps, converted from the row's linear gain for
            // display.
            body.Children.Add(Kit.SliderRow(L10n.Get("Gain"), -40, 12, 0.5,
                MeterDisplay.GainToSliderDb(_row.Gain),
                v => MeterDisplay.SliderReadout(v, "dB"),
                v => _vm.SetCameraGainDb(_row, (float)v),
                L10n.Get("How loud this camera's own sound is in the mix. A camera usually hears the room rather than the person speaking, so it is normal for this to sit well below the main input — or to be muted entirely and used only when you want the congregation's singing in the stream."),
                labelWidth: 120));
            body.Children.Add(Kit.Text(L10n.Get("How loud this camera's own sound is in the mix."),
                11, false, "InkTertiaryBrush", 1, true));
        }

        // Only local cameras with an id get the in-the-mix toggle.
        if (_row.Kind == AudioRowKind.LocalCamera && _row.SourceId is { } cameraId)
        {
            // A camera with no entry in LocalCameraAudioEnabled counts as in the mix, so the
            // toggle starts on.
            body.Children.Add(Kit.ToggleRow(
                L10n.Get("In the mix"),
                _vm.Studio.Settings.LocalCameraAudioEnabled.GetValueOrDefault(cameraId, true),
                on =>
                {
                    _vm.Studio.SetLocalCameraAudio(cameraId, on);
                    _changed();
                },
                L10n.Get("Off means it still shows on the meter here, but stays out of the mix."),
                null));
        }

        return Kit.Card(body, border: "TileBorderBrush", background: "TileBrush");
    }

}
