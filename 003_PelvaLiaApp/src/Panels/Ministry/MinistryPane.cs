/*
 * Builds a pane with a banner strip and three cards (Scripture links, the service run sheet and
 * the cue sheet), all backed by one view model made from the shell's studio and a pack resolver
 * built from the shell's module-unlock check. Build clears and refills the pane. It runs once at
 * construction and again, posted to the dispatcher, each time the shell's EntitlementsVersion
 * changes, so enabled states read at build time are refreshed. Exporting the cue sheet goes
 * through a save picker tied to the main window, then hands the chosen path to the view model.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Panels.Recording;
using PelvaLia.App.Panels.Sports;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Platform;
using PelvaLia.Core.ViewModels.Ministry;
using PelvaLia.Core.ViewModels.SettingsViews;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Ministry;

/// <summary>
/// Ministry: the order of service, from Scripture and the cue sheet.
/// </summary>
public sealed class MinistryPane : UserControl
{
    private readonly ShellViewModel _shell;
    private readonly MinistryPaneViewModel _vm;
    private readonly PackPane _pane = new();

    public MinistryPane(ShellViewModel shell)
    {
        _shell = shell;
        // The view model is created once and kept for the pane's lifetime. Rebuilds read its flags
        // again rather than replacing it.
        _vm = new MinistryPaneViewModel(shell.Studio, PackCatalog.Resolver(shell.ModuleUnlocked));
        Content = _pane;
        Build();
        shell.PropertyChanged += OnShell;
        // Unsubscribing on Unloaded stops the shell from calling Build on a pane that has left the
        // tree.
        Unloaded += (_, _) => shell.PropertyChanged -= OnShell;
    }

    private void OnShell(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Every other shell property change is ignored.
        if (e.PropertyName != nameof(ShellViewModel.EntitlementsVersion)) return;
        // Build replaces UI elements, so it is posted to the pane's DispatcherQueue rather than
        // run inline in the event handler.
        RecordingUi.Post(DispatcherQueue, Build);
    }

    private async System.Threading.Tasks.Task ExportAsync()
    {
        // An empty cue sheet gets a message and never opens the picker.
        if (!_vm.CueSheetHasContent)
        {
            SportsUi.Message(Root, _vm.CueSheetEmptyTitle, _vm.CueSheetEmptyMessage);
            return;
        }
        var picker = new Windows.Storage.Pickers.FileSavePicker
        {
            SuggestedFileName = System.IO.Path.GetFileNameWithoutExtension(_vm.CueSheetFileName)
        };
        picker.FileTypeChoices.Add("PDF", new System.Collections.Generic.List<string> { ".pdf" });
        picker.FileTypeChoices.Add("Text", new System.Collections.Generic.List<string> { ".txt" });
        // Desktop WinUI pickers need an owner window handle. With no main window, the picker is
        // shown without one.
        if (App.Main is { } window)
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(window));
        var file = await picker.PickSaveFileAsync();
        if (file is null) return; // Cancelled.
        // A false result shows LastError, or an empty message if it is null.
        if (!_vm.ExportCueSheet(file.Path))
            SportsUi.Message(Root, L10n.Get("Could not save the cue sheet"), _vm.LastError ?? "");
    }

    /// <summary>
    /// This falls back to the main window's root when the pane has no XamlRoot of its own, for
    /// example before it is in the visual tree.
    /// </summary>
    private Microsoft.UI.Xaml.XamlRoot? Root => XamlRoot ?? App.Main?.Content?.XamlRoot;

    private void Build()
    {
        // Clearing first keeps repeated rebuilds from stacking duplicate cards.
        _pane.Clear();
        
        _pane.Strip = SportsUi.Banner(
            _vm.BannerEyebrow,
            _vm.BannerHeadline,
            _vm.BannerAccent,
            null, null, null,
            "BrandAmberBrush");

        var c = _shell.Studio.Preferences;

        var scripture = new CardFrame(c, "ministry.word",
            L10n.Get("Scripture"),
            L10n.Get("Scripture, the Bible layer, the WordOnTap link and SnapPresenter."),
            "\uE82D",
            Links(),
            null,
            "BrandAmberBrush");
        _pane.AddCard(scripture, 1);

        var runSheet = new CardFrame(c, "ministry.runsheet", L10n.Get("Service Run Sheet"),
            L10n.Get("How long each part of the service ran"), "\uE9D5",
            new RunSheetCard(_vm, () => Root), () => _vm.HasSheet ? _vm.TotalLine : "",
            "BrandAmberBrush");
        _pane.AddCard(runSheet, 1);

        var cues = new CardFrame(c, "ministry.cues", L10n.Get("Cue Sheet"),
            L10n.Get("What is on every key"), "\uE8A5",
            CueSheet(), null, "BrandAmberBrush");
        _pane.AddCard(cues, 1);
    }

    private UIElement Links()
    {
        var stack = Kit.VStack(8);

        // The first two commands need Unlocked and the SnapPresenter one needs
        // SnapPresenterUnlocked. Each is routed by its command string.
        var buttons = SportsUi.Flow(
            SportsUi.Pill(L10n.Get("Quick Scripture Entry…"),
                () => _shell.Router.Execute("pack.ministry.quickScripture"),
                enabled: _vm.Unlocked),
            SportsUi.Pill(L10n.Get("Scripture Auto-Display Settings…"),
                () => _shell.Router.Execute("pack.ministry.autoDisplaySettings"),
                enabled: _vm.Unlocked),
            SportsUi.Pill(L10n.Get("SnapPresenter Integration…"),
                () => _shell.Router.Execute("pack.ministry.snapPresenter"),
                enabled: _vm.SnapPresenterUnlocked));
        stack.Children.Add(buttons);

        stack.Children.Add(SportsUi.Pill(L10n.Get("Mark Sermon Clip"),
            () =>
            {
                // A false return means no clip was marked, and the help text is shown as a
                // transient notice.
                if (!_vm.MarkSermonClip()) _shell.ShowTransient(_vm.MarkClipHelp);
            },
            false,
            _vm.MarkClipHelp,
            enabled: _vm.Unlocked && _vm.CanMarkClip));

        return stack;
    }

    private UIElement CueSheet()
    {
        var stack = Kit.VStack(8);
        stack.Children.Add(SportsUi.Flow(
            SportsUi.Pill(L10n.Get("Export Cue Sheet..."), () => _ = ExportAsync(), lit: true),
            SportsUi.Pill(L10n.Get("Copy"), () =>
            {
                // Copy silently does nothing on an empty sheet, whereas Export shows a message.
                if (_vm.CueSheetHasContent)
                    RecordingUi.Copy(_vm.CueSheetText());
            })));
        return stack;
    }

}
