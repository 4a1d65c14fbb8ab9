/*
 * Builds an overlay editor: a header strip over a pane of cards chosen from the view model's card
 * list. The constructor creates an OverlayEditorViewModel for the overlay's placement in the
 * scene, sets the strip on the pane, fills the cards and then shows the pane. Each card id's
 * suffix picks a content builder, and any card whose builder returns null is left out. The cards
 * are rebuilt after a scene-override reset and after the lower-third sheet closes, so they show
 * the view model's current state.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Linq;
using System.Threading.Tasks;
using PelvaLia.Core.Models;
using PelvaLia.Core.ViewModels.Overlays;
using PelvaLia.Core.ViewModels.Shell;
using PelvaLia.Core.Localization;
using PelvaLia.App.Panels.Scenes;

namespace PelvaLia.App.Panels.Overlays;

public sealed class OverlayEditorPane : UserControl
{
    private readonly ShellViewModel _shell;
    private readonly OverlayEditorViewModel _vm;
    /// <summary>
    /// Holds the header strip and the cards; BuildCards empties and refills it.
    /// </summary>
    private readonly PackPane _pane = new();

    public OverlayEditorPane(ShellViewModel shell, Overlay overlay, SceneOverlay placement, StudioScene scene)
    {
        _shell = shell;
        _vm = new OverlayEditorViewModel(shell, overlay, placement, scene);
        _pane.Strip = Strip();
        BuildCards();
        Content = _pane;
    }

    /// <summary>Shared overlay header strip (name + per-scene badge + Delete / Done).</summary>
    public static UIElement NameStrip(OverlayEditorViewModel vm, Func<XamlRoot?> root, Action<bool> sceneBadgeChanged)
    {
        var name = Kit.Field(L10n.Get("Name"), vm.Name, v => vm.Name = v, 140);
        // Caps the name field's width so a long name cannot crowd the right-hand buttons.
        name.MaxWidth = 200;
        StackPanel right = Kit.HStack(8);
        // The override badge and the reset button appear only when editing a per-scene placement;
        // after a reset, sceneBadgeChanged is called with true.
        if (vm.IsSceneEdit)
        {
            right.Children.Add(new Border
            {
                Background = Kit.Hex("#FF9F0A", 0x33), CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 2, 6, 2),
                Child = Kit.Mono(L10n.Get("Scene Override"), 11, 1),
            });
            right.Children.Add(Kit.TextButton(L10n.Get("Reset to Default"), () => { vm.ResetToDefault(); sceneBadgeChanged(true); },
                tip: L10n.Get("Clear per-scene overrides and use base overlay settings")));
        }
        Button delete = Kit.IconButton("\uE74D", L10n.Get("Delete this overlay"), async () =>
        {
            OverlayDeletePrompt p = vm.DeletePrompt;
            // Deletion needs both a confirmed dialog and p.CanDelete; when CanDelete is false,
            // confirming does nothing.
            if (await Kit.Confirm(root(), p.Title, p.Message, p.ConfirmLabel, p.CancelLabel, destructive:
                    true) && p.CanDelete)
            {
                vm.Delete();
            }
        }, 12);
        delete.Foreground = Kit.Static("StatusErrorBrush");
        right.Children.Add(delete);
        // An icon-only button with no background; the tooltip supplies its label.
        Button done = new() { Content = Kit.Glyph("\uE73E", 22, Kit.Static("StatusPreviewBrush")), Padding = new Thickness(6), Background = null };
        ToolTipService.SetToolTip(done, L10n.Get("Done"));
        done.Click += (_, _) => vm.Done();
        right.Children.Add(done);
        // Three columns: the name sits in auto column 0, the star column 1 takes the spare width,
        // and the right-hand stack sits in auto column 2.
        var g = new Grid { Padding = new Thickness(12, 8, 12, 8), ColumnSpacing = 8 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.Children.Add(name);
        Grid.SetColumn(right, 2);
        g.Children.Add(right);
        return g;
    }

    /// <summary>
    /// The badge flag is ignored here; any reset rebuilds every card.
    /// </summary>
    private UIElement Strip() => NameStrip(_vm, CurrentRoot, _ => BuildCards());

    private void BuildCards()
    {
        // Clearing first makes a rebuild replace the cards instead of adding to them.
        _pane.Clear();
        var tint = Kit.Static("TintOverlaysBrush");
        foreach (PackCardInfo c in _vm.Cards)
        {
            // "<type>.<card>" ids: the suffix is the content key.
            string card = c.Id[(c.Id.IndexOf('.') + 1)..];
            // For example, "overlay.position" gives "position"; an id with no dot gives IndexOf
            // -1, so the whole id is used.
            UIElement? content = ContentFor(card);
            if (content is not null)
            {
                // Every card starts expanded and uses the span from its card info.
                _pane.AddCard(PackCards.Card(c, content, expanded: true, tint), c.Span);
            }
        }
    }

    private UIElement? ContentFor(string card)
    {
        Overlay o = _vm.Overlay;
        // Unknown keys give null, so that card is skipped; "media" appears only when
        // NetworkLogoSettings is set, and "scheduling" and "look" each build their own
        // ClockTimerEditorViewModel.
        return card switch
        {
            "position" => EditorCards.Position(_vm),
            "transition" => EditorCards.Transition(_vm),
            "effects" => EditorCards.Effects(_vm, _shell),
            "blending" => EditorCards.Blend(_vm),
            "settings" => SettingsCard(o),
            "media" => o.NetworkLogoSettings is not null
                ? TypeCards.NetworkLogoMedia(_vm, new NetworkLogoEditorViewModel(_shell.Studio, o)) : null,
            "scheduling" => ClockCards.Scheduling(
                new ClockTimerEditorViewModel(_shell.Studio, o), _shell.Studio.OverlayEnv.ScheduledBroadcastStartUtc),
            "look" => ClockCards.Look(
                new ClockTimerEditorViewModel(_shell.Studio, o), o, new ShellViewModelAccessor(() => _shell.Studio.Scenes.ToList())),
            "test" => TypeCards.DynamicMediaTest(),
            "details" or "clapper" or "recordingSlate" => SlateCard(card),
            _ => null,
        };
    }

    /// <summary>
    /// Types not listed return null, so their settings card is omitted.
    /// </summary>
    private UIElement? SettingsCard(Overlay o) => o.Type switch
    {
        OverlayType.LowerThird => TypeCards.LowerThird(_vm, OpenLowerThirdSheet),
        OverlayType.Image => TypeCards.Image(_vm, _shell),
        OverlayType.Video => TypeCards.Video(_vm, _shell),
        OverlayType.NdiGraphics => TypeCards.Ndi(_vm),
        OverlayType.WindowCapture => TypeCards.Window(_vm),
        OverlayType.AutoSwitcher => TypeCards.AutoSwitcher(_vm),
        OverlayType.DynamicMedia => TypeCards.DynamicMedia(_vm),
        OverlayType.NetworkLogo => TypeCards.NetworkLogo(
            new NetworkLogoEditorViewModel(_shell.Studio, o)),
        OverlayType.Ticker => TypeCards.Ticker(
            new TickerEditorViewModel(_shell, o)),
        _ => null,
    };

    /// <summary>Production slate plate (details / clapper / recording slate).</summary>
    private UIElement? SlateCard(string card) => SlateCards.Build(card, _shell);

    /// <summary>Opens the lower-third sheet, then rebuilds the cards.</summary>
    private async Task OpenLowerThirdSheet()
    {
        // Uses this pane's XamlRoot, or else the main window's; if neither exists, the sheet is
        // not shown and nothing is rebuilt.
        XamlRoot? root = XamlRoot ?? App.Main?.Content?.XamlRoot;
        if (root is null) return;
        await LowerThirdSheet.Show(root, new LowerThirdSheetViewModel(_shell.Studio, _vm.Overlay));
        // Rebuilding after the sheet closes makes the cards show the changes made in the sheet.
        BuildCards();
    }

    /// <summary>
    /// Passed to NameStrip as a delegate, so the root is looked up when the delete dialog opens,
    /// not when the strip is built.
    /// </summary>
    private XamlRoot? CurrentRoot() => XamlRoot ?? App.Main?.Content?.XamlRoot;
}
