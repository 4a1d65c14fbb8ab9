/*
 * Builds the camera-access approval pane from the master-mode view model, with a header and one
 * bordered card per pending request. Rebuild keeps one working ApprovalCard per request Id across
 * rebuilds and drops the ones no longer listed, so choices made on a card carry over to the next
 * rebuild. CardView wires the check-boxes to that working card and refreshes the pool controls and
 * the Allow button's enabled state in place. Allow and Deny pass the card to the view model and
 * then call Queue.
 */
using PelvaLia.App.Panels.Cameras;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.Core.Localization;
using PelvaLia.Core.ViewModels.Companion;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Companion;

/// <summary>
/// Camera-access approval pane: one card per pending request, with mode check-boxes,
/// optional Auto-Switcher pool membership and Allow/Deny.
/// </summary>
public sealed class CompanionApprovalPane : CompanionPaneBase
{
    /// <summary>
    /// Working cards keyed by request Id; each entry is the instance whose Checked and AddToPool
    /// state the check-boxes edit.
    /// </summary>
    private readonly Dictionary<Guid, ApprovalCard> _cards = new();

    public CompanionApprovalPane(ShellViewModel shell) : base(shell, scroll: true) { }

    protected override void Rebuild()
    {
        MasterModeViewModel vm = CompanionHub.MasterViewModel(Shell);

        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var hic = PanelCards.Icon("\uE8EA", 16);
        hic.Foreground = CompanionUi.Link;
        // With no approval work the header shows a fixed localized message instead of the view
        // model's title.
        header.Children.Add(CompanionUi.Wrap(hic, CompanionUi.Text(vm.HasApprovalWork ? vm.ApprovalTitle : L10n.Get("No pending camera requests"))));
        // The close button sits in the Auto-width second column and dismisses the tray rather than
        // acting on any request.
        Button hClose = CompanionUi.Btn("", () => Shell.Tray.Dismiss(),
            tooltip: MasterModeViewModel.ApprovalCloseTooltip, glyph: "\uE711");
        Grid.SetColumn(hClose, 1);
        header.Children.Add(hClose);
        Host.Children.Add(header);

        IReadOnlyList<ApprovalCard> live = vm.Cards;
        // Removes Ids absent from the current cards; ToList copies the keys first, because
        // removing from the dictionary while enumerating its Keys would throw.
        foreach (Guid id in _cards.Keys.Where(k => live.All(c => c.Id != k)).ToList()) _cards.Remove(id);
        foreach (ApprovalCard card in live)
        {
            // An Id already present keeps its stored instance even when the view model returns a
            // new object with that Id, so earlier user edits stay on screen.
            if (!_cards.TryGetValue(card.Id, out ApprovalCard? working)) _cards[card.Id] = working = card;
            Host.Children.Add(CardView(vm, working));
        }
    }

    private UIElement CardView(MasterModeViewModel vm, ApprovalCard card)
    {
        var body = new StackPanel { Spacing = 6 };
        var titleStack = new StackPanel();
        titleStack.Children.Add(CompanionUi.Text(card.Title, 13));
        titleStack.Children.Add(CompanionUi.Text(card.Subtitle, 11, false, 0.7));
        Panel titleRow = CompanionUi.Wrap(PanelCards.Icon("\uE8EA", 16), titleStack);
        body.Children.Add(CompanionUi.TwoColumn(titleRow,
            CompanionUi.Text(card.RequestedAt.ToLocalTime().ToString("t"), 11, false, 0.7),
            new GridLength(1, GridUnitType.Star)));
        if (card.ShowsNothingRequested)
            body.Children.Add(CompanionUi.Caption(card.NothingRequestedText));

        // The pool check-box, its caption and the Allow button are created before the sections so
        // that each mode check-box handler can update them.
        var pool = new CheckBox
        {
            Content = L10n.Get("Add to active AutoSwitcher pool"), IsChecked = card.AddToPool,
            Visibility = card.PoolVisible ? Visibility.Visible : Visibility.Collapsed
        };
        var poolCaption = CompanionUi.Caption(card.PoolCaption);
        poolCaption.Visibility = pool.Visibility;
        var allow = CompanionUi.Btn(L10n.Get("Allow"), () => { vm.Allow(card); Queue(); }, CompanionUi.Success, enabled: card.CanAllow);

        // Adds one check-box per mode row under an optional heading; an empty list adds nothing,
        // not even its heading.
        void Section(string? heading, IReadOnlyList<ModeCheckRow> rows)
        {
            if (rows.Count == 0) return;
            if (heading is not null) body.Children.Add(CompanionUi.Text(heading, 11, true, 0.7));
            foreach (ModeCheckRow row in rows)
            {
                var content = new StackPanel();
                content.Children.Add(CompanionUi.Text(row.Name, 12));
                content.Children.Add(CompanionUi.Caption(row.Detail));
                // A mode with no entry in Checked starts from the default value that
                // GetValueOrDefault returns.
                var check = new CheckBox { Content = content, IsChecked = card.Checked.GetValueOrDefault(row.Mode) };
                // Records the new state on the card, then re-reads PoolVisible and CanAllow so the
                // pool controls and Allow follow the selection without a rebuild.
                check.Click += (_, _) =>
                {
                    card.SetChecked(row.Mode, check.IsChecked == true);
                    pool.Visibility = card.PoolVisible ? Visibility.Visible : Visibility.Collapsed;
                    poolCaption.Visibility = pool.Visibility;
                    allow.IsEnabled = card.CanAllow;
                };
                body.Children.Add(check);
            }
        }

        Section(null, card.Requested);
        Section(L10n.Get("Already allowed"), card.AlreadyAllowed);
        Section(L10n.Get("Also available"), card.AlsoAvailable);

        // Pool membership is stored only on the working card; Allow passes that card to the view
        // model.
        pool.Click += (_, _) => card.AddToPool = pool.IsChecked == true;
        body.Children.Add(pool);
        body.Children.Add(poolCaption);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        actions.Children.Add(CompanionUi.Btn(L10n.Get("Deny"), () => { vm.Deny(card); Queue(); }, CompanionUi.Danger));
        actions.Children.Add(allow);
        body.Children.Add(actions);

        return new Border
        {
            Child = body, Padding = new Thickness(12), CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1),
            Background = PanelBrushes.Resolve("TileBrush"), BorderBrush = PanelBrushes.Resolve("TileBorderBrush")
        };
    }
}
