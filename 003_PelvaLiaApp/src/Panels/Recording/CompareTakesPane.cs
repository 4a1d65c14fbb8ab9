/*
 * Shows a pane that compares two recorded takes and redraws its body whenever the view model
 * changes or a take is picked. The constructor creates the view model, wraps Build in a
 * refreshable section, and subscribes to Changed before starting the rebuild. Build checks states
 * in order: still building, nothing to compare, both picks the same, and finally the verdict,
 * differences and gaps. Each Refresh runs Build again and reads the view model's current state.
 */
using System;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.Core.Localization;
using PelvaLia.Core.ViewModels.Recording;
using PelvaLia.Core.ViewModels.Shell;
using Windows.UI;

namespace PelvaLia.App.Panels.Recording;

/// <summary>Picks two finished takes and compares their captions, listing each difference
/// and what could not be compared, so a retake can be chosen with reasons.</summary>
public sealed class CompareTakesPane : UserControl
{
    private readonly CompareTakesViewModel _vm;
    private readonly RecordingUi.Section _body; // (rebuilt when a pick changes)

    public CompareTakesPane(ShellViewModel shell)
    {
        _vm = new CompareTakesViewModel(shell.Studio);
        _body = new RecordingUi.Section(Build);

        var stack = Kit.VStack(10,
            Kit.Label(_vm.Title, 15, bold: true),
            Kit.Caption(_vm.Subtitle),
            _body);
        stack.Padding = new Thickness(16);
        Content = RecordingUi.Scroll(stack);

        // Rebuild as takes appear and the compare finishes.
        var queue = DispatcherQueue;
        Action onChanged = () => RecordingUi.Post(queue, _body.Refresh);
        _vm.Changed += onChanged;
        // Unsubscribing on Unloaded drops the view model's reference to this pane's handler.
        Unloaded += (_, __) => _vm.Changed -= onChanged;
        // Not awaited, so the constructor returns at once and relies on Changed to show the
        // result.
        _vm.RebuildAsync();
    }

    private UIElement Build()
    {
        var root = Kit.VStack(8);
        // Building is checked first, so neither the pickers nor a stale verdict appear during a
        // rebuild.
        if (_vm.IsBuilding)
        {
            // Shown while the compare is still being built.
            root.Children.Add(new ProgressRing { IsActive = true, Width = 28, Height = 28,
                HorizontalAlignment = HorizontalAlignment.Left });
            return root;
        }

        if (!_vm.CanCompare)
        {
            root.Children.Add(Kit.Label(_vm.EmptyTitle, 13, bold: true));
            root.Children.Add(Kit.Caption(L10n.Get("Record two services, with Live Captions running, and they can be compared here.")));
            return root;
        }

        // The combo items are the indices 0 to Count-1, so three choices give 0, 1 and 2. Each
        // index is shown by its label, and a pick stores the index and then rebuilds.
        root.Children.Add(Kit.Row(L10n.Get("First take"),
            Kit.Combo(Enumerable.Range(0, _vm.Choices.Count).ToList(), _vm.FirstIndex,
                i => _vm.Choices[i].Label, i => { _vm.FirstIndex = i; _body.Refresh(); }, width: 0)));
        root.Children.Add(Kit.Row(L10n.Get("Second take"),
            Kit.Combo(Enumerable.Range(0, _vm.Choices.Count).ToList(), _vm.SecondIndex,
                i => _vm.Choices[i].Label, i => { _vm.SecondIndex = i; _body.Refresh(); }, width: 0)));

        // When both pickers point at the same take, only the prompt is shown, with no verdict or
        // lists.
        if (_vm.SameChoice)
        {
            root.Children.Add(Kit.Caption(_vm.PickTwo));
            return root;
        }

        // A success notice appears only when there are no differences and no gaps.
        root.Children.Add(_vm.Differences.Count == 0 && _vm.Gaps.Count == 0
            ? RecordingUi.Notice("\uE73E", _vm.Verdict, "SuccessBrush")
            : Kit.Label(_vm.Verdict, 12, bold: true));

        foreach (string line in _vm.Differences)
            root.Children.Add(Box(line, "TileBrush", null));

        if (_vm.Gaps.Count > 0)
        {
            var genuine = Kit.VStack(4, Kit.Label(L10n.Get("Not compared"), 11, bold: true));
            foreach (string g in _vm.Gaps) genuine.Children.Add(Kit.Caption(g, opacity: 0.9));
            root.Children.Add(new Border
            {
                Child = genuine, Padding = new Thickness(8), CornerRadius = new CornerRadius(6),
                Background = RecordingUi.Brush("TileBrush"),
                BorderBrush = RecordingUi.Brush("WarningBrush"), BorderThickness = new Thickness(1),
            });
        }
        return root;
    }

    /// <summary>
    /// Draws a caption at full opacity on a rounded, padded tile.
    /// </summary>
    private static Border Box(string text, string brush, string? border) => new()
    {
        Child = Kit.Caption(text, 11, opacity: 1), Padding = new Thickness(8),
        CornerRadius = new CornerRadius(6), Background = RecordingUi.Brush(brush),
    };
}
