/*
 * Builds the companion-camera devices settings pane as a vertical series of cards from one
 * view-model instance fetched at the start of each `Rebuild`. `Rebuild` adds cards in a fixed
 * order: a server card, one card per general settings section, then pending, blocked and connected
 * device cards, and a numbered instructions card. Preview limits and clock readouts are added only
 * inside two sections identified by id. Click handlers call a view-model method and then the
 * inherited `Queue`. Rename, group selection, preview-limit combos and the unencrypted toggle
 * write to the view model without calling `Queue`.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.System;
using PelvaLia.App.Panels.Cameras;
using PelvaLia.Core.Companion.Link;
using PelvaLia.Core.Localization;
using PelvaLia.Core.ViewModels.Companion;
using PelvaLia.Core.ViewModels.Shell;
using PC = PelvaLia.App.Panels.Cameras.PanelCards;

namespace PelvaLia.App.Panels.Companion;

/// <summary>Companion camera settings: server controls, preview limits,
/// per-device rows (rename / group / ready / encryption / disconnect) and the
/// pending / blocked / instructions sections.</summary>
public sealed class CompanionDevicesPane(ShellViewModel shell) : CompanionPaneBase(shell, true)
{
    /// <summary>
    /// Appends every card to `Host` in view-model order. The instructions card is added on every
    /// call, even when the instruction list is empty.
    /// </summary>
    protected override void Rebuild()
    {
        // Fetched once, so every card in one rebuild reads the same view-model instance.
        var vm = CompanionHub.DevicesViewModel(Shell);
        var topAccent = PanelBrushes.Static("TintCamerasBrush");

        if (vm.ServerSectionVisible)
            Host.Children.Add(PC.Card(L10n.Get("Companion Camera Server"), null, null, ServerBody(vm), tint: topAccent));

        // General settings sections.
        foreach (var section in vm.Sections)
        {
            var sectionPanel = new StackPanel { Spacing = 8 };
            // Sections with a null or empty intro get no caption, and the rows start at the top of
            // the card.
            if (!string.IsNullOrEmpty(section.Intro))
                sectionPanel.Children.Add(CompanionUi.Caption(section.Intro, 11));
            foreach (var row in section.Rows)
                sectionPanel.Children.Add(CompanionUi.SettingRow(row, Queue));
            // Section ids are matched as exact strings. The preview section is also the only one
            // that passes `true` as the fifth argument of `PC.Card`.
            if (section.Id == "programPreview")
                AddPreviewExtras(vm, sectionPanel);
            // Both the id match and `ClockReadoutsVisible` are required; otherwise the clock
            // section shows only its setting rows.
            if (section.Id == "companionClockSync" && vm.ClockReadoutsVisible)
                AddClockReadouts(vm, sectionPanel);
            Host.Children.Add(PC.Card(section.Title, null, null, sectionPanel, section.Id == "programPreview", topAccent));
        }

        if (vm.PendingSectionVisible)
            Host.Children.Add(PC.Card(L10n.Get("Pending Requests"), null, null, PendingBody(vm), tint: topAccent));
        // This card appears only when the blocked list is non-empty. Pending and connected instead
        // rely on visibility flags and show an empty-state caption when their lists are empty.
        if (vm.Blocked.Count > 0)
            Host.Children.Add(PC.Card(L10n.Get("Blocked Requests"), null, null, BlockedBody(vm), tint: topAccent));
        if (vm.ConnectedSectionVisible)
            Host.Children.Add(PC.Card(L10n.Get("Connected Cameras"), null, null, ConnectedBody(vm), tint: topAccent));

        var instructions = new StackPanel { Spacing = 4 };
        // Numbering is one-based for display, so index 0 is rendered as "1. " followed by the
        // instruction text.
        for (var i = 0; i < vm.Instructions.Count; i++)
            instructions.Children.Add(CompanionUi.Caption($"{i + 1}. {vm.Instructions[i]}", 12, 0.9));
        Host.Children.Add(PC.Card(L10n.Get("Instructions"), null, null, instructions, false, topAccent));
    }

    /// <summary>
    /// The status icon and colour follow `IsRunning`: success colour while running, danger colour
    /// when stopped. The subtitle turns to the danger colour only when `ServerSubtitleIsError` is
    /// set.
    /// </summary>
    private UIElement ServerBody(CompanionDevicesViewModel vm)
    {
        var body = new StackPanel { Spacing = 8 };
        var icon = PC.Icon(vm.IsRunning ? "\uE702" : "\uE7BA", 18);
        icon.Foreground = vm.IsRunning ? CompanionUi.Success : CompanionUi.Danger;
        var status = new StackPanel();
        status.Children.Add(CompanionUi.Text(vm.ServerTitle, 13, true));
        status.Children.Add(CompanionUi.Text(vm.ServerSubtitle, 11, false, 0.8,
            vm.ServerSubtitleIsError ? CompanionUi.Danger : null));
        var header = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8 };
        header.Children.Add(icon);
        header.Children.Add(status);
        body.Children.Add(header);

        // The button is tinted danger while the server runs and success while it is stopped. The
        // click handler discards the task returned by `ToggleServer`, so the click returns before
        // the toggle finishes.
        if (vm.ServerButtonVisible)
            body.Children.Add(CompanionUi.Btn(vm.ServerButtonText, () => _ = ToggleServer(vm),
                vm.IsRunning ? CompanionUi.Danger : CompanionUi.Success));

        if (vm.PortsVisible)
        {
            body.Children.Add(CompanionUi.Text(vm.ControlPortText, 11, false, 0.8, null));
            body.Children.Add(CompanionUi.Text(vm.VideoPortText, 11, false, 0.8, null));
        }
        // The toggle writes `AllowUnencrypted` straight to the view model and does not call
        // `Queue`.
        if (vm.UnencryptedToggleVisible)
        {
            body.Children.Add(CompanionUi.Toggle(CompanionDevicesViewModel.UnencryptedTitle,
                vm.AllowUnencrypted, on => vm.AllowUnencrypted = on));
            body.Children.Add(CompanionUi.Caption(CompanionDevicesViewModel.UnencryptedCaption));
        }
        return body;
    }

    /// <summary>
    /// `Queue` runs only after `ToggleServerAsync` completes, so the follow-up reflects the server
    /// state after the toggle, not before it.
    /// </summary>
    private async Task ToggleServer(CompanionDevicesViewModel vm)
    {
        await vm.ToggleServerAsync();
        Queue();
    }

    /// <summary>
    /// Adds the two limit combos only when `PreviewLimitsVisible` is set. The per-device preview
    /// list is added in every case.
    /// </summary>
    private void AddPreviewExtras(CompanionDevicesViewModel vm, StackPanel body)
    {
        if (vm.PreviewLimitsVisible)
        {
            // Maximum frame-rate / maximum-resolution combos.
            var fps = new ComboBox { Header = L10n.Get("Maximum frame rate"), HorizontalAlignment = HorizontalAlignment.Stretch };
            foreach (var v in CompanionDevicesViewModel.PreviewFpsChoices)
                fps.Items.Add(CompanionDevicesViewModel.FpsLabel(v));
            // `IndexOf` returns -1 when the current maximum fps is not among the choices, which
            // leaves the combo with no selection. The selection is set before the handler is
            // attached, so the initial value is not written back.
            fps.SelectedIndex = Enumerable.ToList(CompanionDevicesViewModel.PreviewFpsChoices).IndexOf(vm.PreviewMaxFps);
            fps.SelectionChanged += (_, _) =>
            {
                // Guards against index -1, which can occur when the selection is cleared, so no
                // lookup with a negative index happens.
                if (fps.SelectedIndex >= 0)
                    vm.PreviewMaxFps = CompanionDevicesViewModel.PreviewFpsChoices[fps.SelectedIndex];
            };
            body.Children.Add(fps);

            var size = new ComboBox { Header = L10n.Get("Maximum resolution"), HorizontalAlignment = HorizontalAlignment.Stretch };
            foreach (var v in CompanionDevicesViewModel.PreviewHeightChoices)
                size.Items.Add(CompanionDevicesViewModel.ResolutionLabel(v));
            // Same pattern as the fps combo: a current height outside `PreviewHeightChoices` gives
            // index -1 and no selection.
            size.SelectedIndex = Enumerable.ToList(CompanionDevicesViewModel.PreviewHeightChoices).IndexOf(vm.PreviewMaxHeight);
            size.SelectionChanged += (_, _) =>
            {
                if (size.SelectedIndex >= 0)
                    vm.PreviewMaxHeight = CompanionDevicesViewModel.PreviewHeightChoices[size.SelectedIndex];
            };
            body.Children.Add(size);
        }

        // Per-device preview rows.
        var previews = vm.PreviewDevices();
        // The empty-state caption is shown in place of rows; the following loop then adds nothing.
        if (previews.Count == 0)
            body.Children.Add(CompanionUi.Caption(vm.NoDevicesText));
        foreach (var routing in previews)
            body.Children.Add(CompanionUi.TwoColumn(
                CompanionUi.Wrap(PC.Icon("\uE702", 12), CompanionUi.Text(routing.Name)),
                CompanionUi.Text(routing.Detail, 11, false, 0.7),
                new GridLength(1, GridUnitType.Star)));
    }

    /// <summary>
    /// Each readout gets a success-coloured icon when `Measured` is true and a warning-coloured
    /// icon otherwise.
    /// </summary>
    private void AddClockReadouts(CompanionDevicesViewModel vm, StackPanel body)
    {
        foreach (var readout in vm.ClockReadouts)
        {
            var icon = PC.Icon(readout.Measured ? "\uE121" : "\uE9CE", 12);
            icon.Foreground = readout.Measured ? CompanionUi.Success : CompanionUi.Warning;
            body.Children.Add(CompanionUi.TwoColumn(
                CompanionUi.Wrap(icon, CompanionUi.Text(readout.Name)),
                CompanionUi.Text(readout.Text, 11, false, 0.8),
                new GridLength(1, GridUnitType.Star)));
        }
    }

    /// <summary>
    /// Builds one block per pending request, with buttons acting on that row's `RegistrationId`. An
    /// empty list shows `NoPendingText` instead.
    /// </summary>
    private UIElement PendingBody(CompanionDevicesViewModel vm)
    {
        var body = new StackPanel { Spacing = 8 };
        var rows = vm.Pending;
        if (rows.Count == 0)
            body.Children.Add(CompanionUi.Caption(vm.NoPendingText));
        foreach (var row in rows)
        {
            var card = new StackPanel();
            card.Children.Add(CompanionUi.Text(row.NameWithModel, 12, true));
            card.Children.Add(CompanionUi.Text(row.RequestedText, 11, false, 0.7));
            var actions = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 6 };
            // Ignore and Reject are offered only while `CanDecideMore` is true. Accept is added
            // for every pending row.
            if (row.CanDecideMore)
            {
                actions.Children.Add(CompanionUi.Btn(L10n.Get("Ignore"), () =>
                {
                    vm.Ignore(row.RegistrationId);
                    Queue();
                }));
                actions.Children.Add(CompanionUi.Btn(L10n.Get("Reject"), () =>
                {
                    vm.Reject(row.RegistrationId);
                    Queue();
                }, CompanionUi.Danger));
            }
            actions.Children.Add(CompanionUi.Btn(L10n.Get("Accept"), () =>
            {
                vm.Accept(row.RegistrationId);
                Queue();
            }, CompanionUi.Success));
            var inner = new StackPanel { Spacing = 4 };
            inner.Children.Add(CompanionUi.Wrap(PC.Icon("\uE8EA", 16), card));
            // Buttons sit in a horizontal scroller so three actions do not force the card wider on
            // narrow layouts.
            inner.Children.Add(CompanionUi.HorizontalScroll(actions));
            body.Children.Add(inner);
        }
        return body;
    }

    /// <summary>
    /// The icon and colour separate rejected devices (danger) from other blocked ones (warning).
    /// The footer caption is appended after the rows.
    /// </summary>
    private UIElement BlockedBody(CompanionDevicesViewModel vm)
    {
        var body = new StackPanel { Spacing = 6 };
        foreach (var row in vm.Blocked)
        {
            var icon = PC.Icon(row.IsRejected ? "\uEA39" : "\uE738", 14);
            icon.Foreground = row.IsRejected ? CompanionUi.Danger : CompanionUi.Warning;
            var left = CompanionUi.Wrap(icon, CompanionUi.Text(row.Name), CompanionUi.Text(row.ReasonText, 11, false, 0.7));
            body.Children.Add(CompanionUi.TwoColumn(left,
                CompanionUi.Btn(L10n.Get("Unblock"), () =>
                {
                    // Unblocking is keyed by `DeviceId`, whereas pending actions use
                    // `RegistrationId`.
                    vm.Unblock(row.DeviceId);
                    Queue();
                }), new GridLength(1, GridUnitType.Star)));
        }
        body.Children.Add(CompanionUi.Caption(vm.BlockedFooter));
        return body;
    }

    /// <summary>
    /// Renders one card per connected device via `ConnectedRowView`, or the `NoConnectedText`
    /// caption when none are connected.
    /// </summary>
    private UIElement ConnectedBody(CompanionDevicesViewModel vm)
    {
        var body = new StackPanel { Spacing = 10 };
        var rows = vm.Connected;
        if (rows.Count == 0)
            body.Children.Add(CompanionUi.Caption(vm.NoConnectedText));
        foreach (var row in rows)
            body.Children.Add(ConnectedRowView(vm, row));
        return body;
    }

    /// <summary>
    /// Builds a card with a header (ready button, icon, name box, orientation badge), a model line,
    /// a group/status/encryption row, an optional clock line, and optional disconnect buttons.
    /// </summary>
    private UIElement ConnectedRowView(CompanionDevicesViewModel vm, ConnectedRow row)
    {
        var card = new StackPanel { Spacing = 4 };

        // Ready state toggle.
        var readyButton = new Button
        {
            Content = new Ellipse { Width = 12, Height = 12, Fill = row.IsReady ? CompanionUi.Success : CompanionUi.Danger },
            Padding = new Thickness(6),
            Background = null,
        };
        // The ready button shows only a coloured dot, so the tooltip is its only text.
        ToolTipService.SetToolTip(readyButton, row.ReadyTooltip);
        readyButton.Click += (_, _) =>
        {
            vm.ToggleReady(row.DeviceId);
            Queue();
        };

        // Rename on focus loss or Enter.
        var name = new TextBox
        {
            Text = row.CustomName,
            PlaceholderText = row.AssignedName,
            MinWidth = 60,
            MaxWidth = 240,
        };
        // Rename fires both on focus loss and on Enter, so one edit confirmed with Enter can call
        // `Rename` twice with the same text. An empty box shows `AssignedName` as its placeholder.
        name.LostFocus += (_, _) => vm.Rename(row.DeviceId, name.Text);
        name.KeyDown += (_, e) =>
        {
            if (e.Key == VirtualKey.Enter)
                vm.Rename(row.DeviceId, name.Text);
        };

        // The orientation badge uses the error brush and white text whatever the orientation value
        // is.
        var orientation = new Border
        {
            Background = PanelBrushes.Static("StatusErrorBrush"),
            Opacity = 0.85,
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(4, 0, 4, 0),
            Child = CompanionUi.Text(row.Orientation, 10, true, 1, PanelBrushes.Hex("#FFFFFF")),
        };

        var header = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 6 };
        header.Children.Add(readyButton);
        header.Children.Add(PC.Icon("\uE8EA", 14));
        header.Children.Add(name);
        header.Children.Add(orientation);
        card.Children.Add(CompanionUi.HorizontalScroll(header));
        card.Children.Add(CompanionUi.Text(row.ModelLine, 11, false, 0.7));

        // Group menu + status badges.
        var infoRow = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8 };
        infoRow.Children.Add(GroupMenu(vm, row));
        // The SHOOTING badge is inserted between the group menu and the status text only while
        // `IsShooting` is true.
        if (row.IsShooting)
            infoRow.Children.Add(new Border
            {
                Background = PanelBrushes.Static("StatusErrorBrush"),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(6, 1, 6, 1),
                Child = CompanionUi.Text(L10n.Get("SHOOTING"), 10, true, 1, PanelBrushes.Hex("#FFFFFF")),
            });
        infoRow.Children.Add(CompanionUi.Text(row.StatusText, 11, false, 0.8));
        // A different icon and colour are used for encrypted (success) and unencrypted (warning)
        // links.
        var encIcon = PC.Icon(row.IsEncrypted ? "\uE72E" : "\uE785", 12);
        encIcon.Foreground = row.IsEncrypted ? CompanionUi.Success : CompanionUi.Warning;
        infoRow.Children.Add(CompanionUi.Wrap(encIcon, CompanionUi.Text(row.EncryptionText, 11, false, 0.8)));
        card.Children.Add(CompanionUi.HorizontalScroll(infoRow));

        // The `is { }` pattern binds `clock` only when `ClockSummary` is non-null, so rows without
        // a summary get no clock line.
        if (row.ClockSummary is { } clock)
        {
            // Unknown readings use the default colour and are dimmed to 0.8. Tight confidence is
            // green, and every other confidence level falls through to the warning colour.
            var clockText = CompanionUi.Text(clock, 11, false,
                row.ClockConfidence == ClockConfidence.Unknown ? 0.8 : 1,
                row.ClockConfidence switch
                {
                    ClockConfidence.Unknown => null,
                    ClockConfidence.Tight => CompanionUi.Success,
                    _ => CompanionUi.Warning,
                });
            // The tooltip is attached only when the view model supplies one.
            if (row.ClockTooltip is not null)
                ToolTipService.SetToolTip(clockText, row.ClockTooltip);
            card.Children.Add(CompanionUi.Wrap(PC.Icon("\uE895", 12), clockText));
        }

        // Both buttons call `Disconnect` for this device. The first passes `false`; the second
        // passes `true` and uses the danger tint and the block tooltip.
        if (row.CanDisconnect)
        {
            var disconnect = CompanionUi.Btn("", () =>
            {
                vm.Disconnect(row.DeviceId, false);
                Queue();
            }, null, true, CompanionDevicesViewModel.DisconnectTooltip, "\uE7E8");
            var block = CompanionUi.Btn("", () =>
            {
                vm.Disconnect(row.DeviceId, true);
                Queue();
            }, CompanionUi.Danger, true, CompanionDevicesViewModel.DisconnectBlockTooltip, "\uEA39");
            card.Children.Add(CompanionUi.Wrap(disconnect, block));
        }

        return card;
    }

    /// <summary>
    /// Creates one checkable item per entry in `GroupLetters`, with the row's current letter
    /// checked. A click calls `SetGroup` without `Queue`, so this handler does not refresh the
    /// menu's check marks or button text.
    /// </summary>
    private static UIElement GroupMenu(CompanionDevicesViewModel vm, ConnectedRow row)
    {
        var flyout = new MenuFlyout();
        foreach (var letter in CompanionDevicesViewModel.GroupLetters)
        {
            var l = letter;
            var item = new ToggleMenuFlyoutItem
            {
                Text = L10n.Get("Group %@", l),
                IsChecked = row.GroupLetter == l,
            };
            item.Click += (_, _) => vm.SetGroup(row.DeviceId, l);
            flyout.Items.Add(item);
        }
        // The button label is `GroupMenuText` with an appended "▾"; clicking it opens the flyout.
        var button = new Button
        {
            Content = CompanionUi.Text(row.GroupMenuText + " ▾", 11),
            Flyout = flyout,
            Padding = new Thickness(8, 2, 8, 2),
        };
        return button;
    }
}
