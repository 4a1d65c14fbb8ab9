/*
 * Builds the Quick Scripture tray around its own QuickScriptureViewModel: a text box kept in step
 * with Input by hand, a live section rebuilt whenever Preview changes, and a lists section rebuilt
 * whenever Prepared or Recents change. Typing writes Input, and a view model change writes back to
 * the box only when the texts differ, so the two handlers stop after one round instead of echoing
 * each other. Both sections are built once in the constructor, then rebuilt only from OnChanged.
 * The property-changed handler is detached on Unloaded.
 */
using System.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.Core.Localization;
using PelvaLia.Core.ViewModels.Scripture;
using PelvaLia.Core.ViewModels.Shell;
using Windows.System;

namespace PelvaLia.App.Panels.Scripture;

/// <summary>The Quick Scripture Entry tray: type a reference, pick a suggested book, preview the
/// verse, then Show it now or Prepare it for later; prepared and recent entries load back in.</summary>
public sealed class QuickScripturePane : UserControl
{
    /// <summary>
    /// One view model per pane, created from the shell and the shared scripture service passed in.
    /// </summary>
    private readonly QuickScriptureViewModel _vm;
    private readonly TextBox _input;
    private readonly StackPanel _live = Kit.VStack(8);
    private readonly StackPanel _lists = Kit.VStack(8);

    public QuickScripturePane(ShellViewModel shell, ScriptureService service)
    {
        _vm = new QuickScriptureViewModel(shell, service);
        _input = new TextBox { PlaceholderText = _vm.Placeholder, Text = _vm.Input };
        // The inequality check ends the round trip: when OnChanged sets the box's text,
        // TextChanged fires again, but the text now equals Input, so nothing is written back.
        _input.TextChanged += (_, _) => { if (_input.Text != _vm.Input) _vm.Input = _input.Text; };
        // Enter shows the reference now, Escape closes the tray.
        _input.KeyDown += (_, e) =>
        {
            if (e.Key == VirtualKey.Enter) _vm.ShowNow();
            else if (e.Key == VirtualKey.Escape) _vm.Cancel();
        };
        // The view model holds this handler and so keeps the pane reachable; removing it on
        // Unloaded releases the pane.
        _vm.PropertyChanged += OnChanged;
        Unloaded += (_, _) => _vm.PropertyChanged -= OnChanged;
        // Focus is requested on Loaded, once the box is in the visual tree.
        Loaded += (_, _) => _input.Focus(FocusState.Programmatic);

        // The order of the body is caption, input, live section, then lists; the two sections are
        // filled in place, so this layout is built only once.
        var body = Kit.VStack(10, Kit.Caption(_vm.Caption), _input, _live, _lists);
        body.Padding = new Thickness(16);
        Content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // No change event has fired yet, so both sections are filled here for the first time.
        BuildLive();
        BuildLists();
    }

    private void OnChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A picked suggestion or a loaded entry writes Input from the view model; the box follows.
        if (_input.Text != _vm.Input)
        {
            _input.Text = _vm.Input;
            // Puts the caret after the loaded text so typing carries on from the end.
            _input.SelectionStart = _input.Text.Length;
        }
        // Preview is raised by every input and version change; the lists change only on their own.
        if (e.PropertyName == nameof(QuickScriptureViewModel.Preview)) BuildLive();
        else if (e.PropertyName is nameof(QuickScriptureViewModel.Prepared) or nameof(QuickScriptureViewModel.Recents)) BuildLists();
    }

    /// <summary>The parts that follow the typed text: error, suggestions, preview and actions.</summary>
    private void BuildLive()
    {
        // Rebuilt from scratch on each Preview change, in this order: error, suggestion buttons,
        // parsed reference with its preview, then the action row.
        _live.Children.Clear();
        if (_vm.IsError)
        {
            var error = Kit.Caption(_vm.ErrorText, 11, 1);
            error.Foreground = Kit.Static("WarningBrush");
            _live.Children.Add(error);
        }
        if (_vm.Suggestions.Count > 0)
        {
            var flow = new WrapFlow { HorizontalSpacing = 6, VerticalSpacing = 6 };
            // Each suggestion button captures its own book, because the foreach variable is new on
            // every pass.
            foreach (var book in _vm.Suggestions)
                flow.Children.Add(Kit.TextButton(book.Name, () => _vm.PickSuggestion(book)));
            _live.Children.Add(flow);
        }
        // An empty ParsedReference shows neither the reference nor the preview.
        if (_vm.ParsedReference.Length > 0)
        {
            _live.Children.Add(Kit.Label(_vm.ParsedReference, 13, bold: true));
            var preview = Kit.Caption(_vm.Preview, 12, 0.85);
            preview.TextWrapping = TextWrapping.Wrap;
            _live.Children.Add(preview);
        }
        // Show is always present but disabled unless CanShow; Prepare, when shown, follows the
        // same CanShow, and Cancel is always enabled.
        var show = Kit.TextButton(_vm.DisplayLabel, () => _vm.ShowNow(), accent: true, tip: _vm.ShowNowHelp);
        show.IsEnabled = _vm.CanShow;
        var actions = Kit.HStack(8, show);
        if (_vm.ShowsPrepare)
        {
            var prepare = Kit.TextButton(L10n.Get("Prepare"), () => _vm.Prepare(), tip: _vm.PrepareHelp);
            prepare.IsEnabled = _vm.CanShow;
            actions.Children.Add(prepare);
        }
        actions.Children.Add(Kit.TextButton(L10n.Get("Cancel"), _vm.Cancel));
        _live.Children.Add(actions);
    }

    /// <summary>Version, display target, prepared entries and recents.</summary>
    private void BuildLists()
    {
        // The version combo is always the first row; the display target, prepared and recent parts
        // each appear only when their flag or count allows.
        _lists.Children.Clear();
        _lists.Children.Add(Kit.Row(L10n.Get("Version"),
            Kit.Combo(_vm.Versions, _vm.Version, v => v, v => _vm.Version = v, 120)));
        if (_vm.ShowsDisplayTarget)
        {
            var targets = _vm.DisplayTargets;
            // FirstOrDefault passes null as the selected target when DisplaySceneId matches none
            // of the targets.
            _lists.Children.Add(Kit.Row(L10n.Get("Show"),
                Kit.Combo(targets, targets.FirstOrDefault(t => t.Id == _vm.DisplaySceneId), t => t.Label,
                    t => _vm.DisplaySceneId = t.Id, 200)));
        }
        if (_vm.ShowsPrepared)
        {
            _lists.Children.Add(Kit.Label(L10n.Get("Prepared"), 12, bold: true));
            // Each prepared entry gets a button that loads it and an icon button that removes it
            // by its Id.
            foreach (var r in _vm.Prepared)
                _lists.Children.Add(Kit.HStack(6,
                    Kit.TextButton($"{r.DisplayReference} {r.Version}", () => _vm.Load(r)),
                    Kit.IconButton("\uE711", L10n.Get("Remove"), () => _vm.RemovePrepared(r.Id))));
        }
        // The recents heading and flow appear only when there is at least one recent, and Clear
        // Recents also needs ShowsRecentClear.
        if (_vm.Recents.Count > 0)
        {
            _lists.Children.Add(Kit.Label(L10n.Get("Recent"), 12, bold: true));
            var flow = new WrapFlow { HorizontalSpacing = 6, VerticalSpacing = 6 };
            foreach (var r in _vm.Recents)
                flow.Children.Add(Kit.TextButton($"{r.DisplayReference} {r.Version}", () => _vm.Load(r)));
            _lists.Children.Add(flow);
            if (_vm.ShowsRecentClear) _lists.Children.Add(Kit.TextButton(L10n.Get("Clear Recents"), _vm.ClearRecents));
        }
    }
}
