using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.Core.Localization;
using PelvaLia.Core.ViewModels.Guests;
using PelvaLia.Core.ViewModels.Shell;
using Kit = PelvaLia.App.Panels.Overlays.Kit;

namespace PelvaLia.App.Panels.Guests;

/// <summary>Green room: the participants, who's on screen, and moving someone on or off.</summary>
public sealed partial class GuestsPane : GuestsViewBase
{
    public GuestsPane(ShellViewModel shell) : base(shell) { }

    protected override void Rebuild()
    {
        // Title and the connection toggle. The service has to be up before this means
        // anything, so the details of joining live in settings and the panel stays one line.
        var title = new Grid { ColumnSpacing = 8 };
        title.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        title.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        title.Children.Add(Kit.Label(GuestsPanelViewModel.Title, 15, bold: true));
        // The cast gives both conditionals a common FrameworkElement type, which Grid.SetColumn
        // needs. While connecting, a spinner replaces the button, so no second connect can start
        // from here.
        var toggle = Vm.IsConnecting
            ? new ProgressRing { Width = 18, Height = 18, IsActive = true }
            : Vm.IsConnected
                ? (FrameworkElement)Small(L10n.Get("Disconnect"), () => Vm.DisconnectAsync(), accent: false)
                : Small(L10n.Get("Connect"), () => Vm.ConnectAsync());
        Grid.SetColumn(toggle, 1);
        title.Children.Add(toggle);
        Host.Children.Add(title);

        // Offline, the panel shows only the hint and a route to settings; no invite or guest
        // controls appear.
        if (!Vm.IsConnected)
        {
            Host.Children.Add(Kit.Caption(GuestsPanelViewModel.NotConnectedText, 11, 0.8));
            Host.Children.Add(Small(L10n.Get("Guest Settings"), () => Shell.Router.Execute("app.settings"), accent: false));
        }
        else
        {
            // Invite the next guest, with the copy, QR and screen controls that go with it.
            Host.Children.Add(InviteRow());

            // With no guests at all, one caption replaces both sections, so two empty headings
            // never show.
            if (!Vm.HasGuests)
            {
                Host.Children.Add(Kit.Caption(GuestsPanelViewModel.NobodyYetText, 11, 0.7));
            }
            else
            {
                // On screen is listed before the green room. Each section prints its own empty
                // text.
                Section(GuestsPanelViewModel.OnScreenTitle, Vm.OnAir, GuestsPanelViewModel.NobodyOnScreenText);
                Section(GuestsPanelViewModel.GreenRoomTitle, Vm.Greenroom, GuestsPanelViewModel.GreenRoomEmptyText);
            }
        }

        // Shown below the list so a finished action still lands in context.
        if (Vm.Message is { } message) Host.Children.Add(Status(message, Vm.MessageIsError));
        // Error is always drawn as a failure and is added independently, so it can appear
        // alongside Message.
        if (Vm.Error is { } error) Host.Children.Add(Status(error, error: true));
    }

    /// <summary>A line that can fail, so it carries its own icon rather than implying success.</summary>
    private static UIElement Status(string text, bool error) => Kit.HStack(6,
        Kit.Glyph(error ? "\uEA8B" : "\uE73E", 11,
            error ? CompanionBrush.Warning : CompanionBrush.Success),
        Kit.Caption(text, 11, 0.9));

    /// <summary>
    /// Four columns: invite, copy and QR, a star spacer, then Clear screen. The spacer pushes Clear
    /// screen to the right edge.
    /// </summary>
    private UIElement InviteRow()
    {
        var grid = new Grid { ColumnSpacing = 6 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Nothing is copied when InviteAsync returns null.
        var invite = Kit.TextButton(L10n.Get("Invite a guest"),
            async () => { if (await Vm.InviteAsync() is { } url) CopyToClipboard(url); },
            tip: GuestsPanelViewModel.InviteTooltip);
        // This reflects IsInviting only when the row is built, so it takes a rebuild to re-enable
        // the button.
        invite.IsEnabled = !Vm.IsInviting;
        grid.Children.Add(invite);

        // Copy and QR sit beside the invite once one exists, since those are about that link.
        if (Vm.LastInviteUrl is { } last)
        {
            // The captured link is fixed at build time, so copy and QR act on the link this row
            // displays.
            var row = Kit.HStack(4,
                Kit.IconButton("\uE8C8", L10n.Get("Copy the last invite link"), () => CopyToClipboard(last)),
                Kit.IconButton("\uED14", L10n.Get("Show QR Code"), () => ShowInviteQr(last)));
            Grid.SetColumn(row, 1);
            grid.Children.Add(row);
        }

        if (Vm.CanClearScreen)
        {
            var clear = Kit.TextButton(L10n.Get("Clear screen"), Vm.ClearScreen,
                tip: L10n.Get("Send every guest back to the green room"));
            Grid.SetColumn(clear, 3);
            grid.Children.Add(clear);
        }
        return grid;
    }

    private void Section(string title, IReadOnlyList<GuestRowItem> list, string empty)
    {
        Host.Children.Add(Kit.Label(title, 10, bold: true, opacity: 0.8));
        // The empty caption replaces the rows, and the method returns before the loop.
        if (list.Count == 0) { Host.Children.Add(Kit.Caption(empty, 10, 0.6)); return; }
        foreach (var guest in list) Host.Children.Add(Row(guest));
    }

    private UIElement Row(GuestRowItem g)
    {
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The thumbnail sits in a border that changes colour and weight with the on-air state, so
        // this is readable without colour vision doing the work. The border is always there,
        // whether or not the guest has shared a screen yet, rather than coming and going with it.
        var thumb = Thumb(g.Id, g.HasVideo);
        // Only the thickness (2 on air, 1 otherwise) and the brush change. The 52 by 31 size stays
        // fixed.
        var thumbHost = new Border
        {
            Child = thumb.Picture,
            BorderThickness = new Thickness(g.IsOnAir ? 2 : 1),
            CornerRadius = new CornerRadius(3),
            BorderBrush = g.IsOnAir ? Kit.Static("StatusLiveBrush") : Kit.Hex("#808080", 100),
            Width = 52, Height = 31,
            VerticalAlignment = VerticalAlignment.Center,
        };
        grid.Children.Add(thumbHost);

        var info = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        // When a slot label exists, it precedes the name, separated by two spaces.
        info.Children.Add(Kit.Label(g.SlotLabel is null ? g.Name : $"{g.SlotLabel}  {g.Name}", 11, bold: true));
        info.Children.Add(Kit.Label(g.Status, 9, opacity: g.IsConnected ? 0.6 : 0.9));
        Grid.SetColumn(info, 1);
        grid.Children.Add(info);

        var actions = Kit.HStack(6);
        actions.Children.Add(Kit.IconButton(g.IsMuted ? "\uE74F" : "\uE720",
            g.IsMuted ? L10n.Get("Unmute this guest") : L10n.Get("Mute this guest"), () => Vm.ToggleMute(g.Id)));
        // On-air guests get Take off. Others get Put on, disabled when CanPromote is false, with
        // PromoteHelp as its tooltip.
        if (g.IsOnAir)
            actions.Children.Add(Kit.TextButton(L10n.Get("Take off"), () => Vm.Demote(g.Id)));
        else
        {
            var on = Kit.TextButton(L10n.Get("Put on"), () => Vm.Promote(g.Id), accent: true, tip: g.PromoteHelp);
            on.IsEnabled = g.CanPromote;
            actions.Children.Add(on);
        }
        // Remove is offered whether or not the guest is on air.
        actions.Children.Add(Kit.IconButton("\uE74D", L10n.Get("Remove"), () => Vm.Remove(g.Id)));
        Grid.SetColumn(actions, 2);
        grid.Children.Add(actions);
        return grid;
    }
}
