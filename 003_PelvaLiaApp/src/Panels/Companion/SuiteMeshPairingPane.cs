/*
 * Builds the Suite Mesh companion pane from a new SuitePairingViewModel on every Rebuild. The pane
 * has a pairing card with an optional code prompt, an ask card when the model allows questions,
 * and a Word On Top card with pairing, security settings and known devices. Queue is subscribed to
 * the mesh's Changed and the studio connection's StateChanged once, on the first Rebuild that gets
 * a view model, and OnDetached removes both. Controls are recreated on each build, so typed text
 * and the last answer are kept in fields and copied into the new controls.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using PelvaLia.App.Panels.Cameras;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Settings;
using PelvaLia.Core.State;
using PelvaLia.Core.Suite;
using PelvaLia.Core.ViewModels.Companion;
using PelvaLia.Core.ViewModels.Shell;
using Windows.System;

namespace PelvaLia.App.Panels.Companion;

/// <summary>The Suite Mesh pairing surface: pairing status, the code prompt, the ask card (current
/// sermon, live scripture, search) and the Word On Top device list with its security settings.</summary>
public sealed class SuiteMeshPairingPane : CompanionPaneBase
{
    public SuiteMeshPairingPane(ShellViewModel shell) : base(shell, scroll: true) { }
    protected override bool NeedsStack => false;

    /// <summary>
    /// True while Queue is subscribed to the mesh and connection events. It keeps repeated Rebuild
    /// calls from adding duplicate handlers, and it lets OnDetached skip unsubscribing when nothing
    /// was added.
    /// </summary>
    private bool _watching;
    /// <summary>
    /// These hold text across rebuilds: the pairing code, the Word On Top code, the search query
    /// and the last answer.
    /// </summary>
    private string _code = "";
    private string _wotCode = "";
    private string _query = "";
    private string _answer = "";

    /// <summary>
    /// Returns null when either the mesh or the suite options are missing. Otherwise it wraps the
    /// hub's current services in a new view model, so each build reads current state.
    /// </summary>
    private SuitePairingViewModel? Vm()
    {
        var mesh = CompanionHub.SuiteMesh;
        var opts = CompanionHub.SuiteOptions;
        return mesh is null || opts is null ? null
            : new SuitePairingViewModel(mesh, CompanionHub.StudioConnect, opts,
                Shell.Studio.Preferences, CompanionHub.TlsStatus);
    }

    protected override void Rebuild()
    {
        var vm = Vm();
        // With no view model, only the no-devices caption is shown and nothing is subscribed, so a
        // later Rebuild can still subscribe.
        if (vm is null)
        {
            Host.Children.Add(CompanionUi.Caption(SuitePairingViewModel.NoDevicesText));
            return;
        }
        if (!_watching)
        {
            // The null-forgiving operator rests on Vm having just returned non-null, which needs
            // SuiteMesh to be set.
            CompanionHub.SuiteMesh!.Changed += Queue;
            if (CompanionHub.StudioConnect is { } sc) sc.StateChanged += Queue;
            _watching = true;
        }
        Host.Children.Add(CompanionUi.Text(SuitePairingViewModel.Title, 15));
        Host.Children.Add(CompanionUi.Caption(SuitePairingViewModel.Intro));

        var tint = PanelBrushes.Static("TintCamerasBrush");
        var panel = new StackPanel { Spacing = 8 };
        if (vm.IsPaired)
        {
            panel.Children.Add(CompanionUi.Text(SuitePairingViewModel.PairedHeader, 11, true, 0.7));
            panel.Children.Add(CompanionUi.Caption(vm.PairedStatus, 12, 0.9));
            panel.Children.Add(CompanionUi.Btn(SuitePairingViewModel.UnpairText, vm.Unpair, CompanionUi.Danger));
        }
        foreach (var step in SuitePairingViewModel.Steps) panel.Children.Add(CompanionUi.Caption(step));
        if (vm.ShowsCodePrompt)
        {
            panel.Children.Add(CompanionUi.Text(SuitePairingViewModel.CodePromptTitle, 12, true));
            panel.Children.Add(CompanionUi.Caption(SuitePairingViewModel.CodePromptMessage, 11, 0.7));
            var field = new TextBox { PlaceholderText = SuitePairingViewModel.CodeFieldPlaceholder, Text = _code,
                MaxWidth = 220, HorizontalAlignment = HorizontalAlignment.Left };
            field.TextChanged += (_, _) => _code = field.Text;
            panel.Children.Add(field);
            // Submit sends the stored code and then clears the field, so the next built prompt
            // starts empty.
            panel.Children.Add(CompanionUi.Wrap(
                CompanionUi.Btn(L10n.Get("Submit"), () => { vm.SubmitCode(_code); _code = ""; },
                    CompanionUi.Link),
                CompanionUi.Btn(L10n.Get("Cancel"), vm.CancelCode)));
        }
        // The outcome caption only appears when the view model has text to report.
        if (vm.OutcomeText.Length > 0) panel.Children.Add(CompanionUi.Caption(vm.OutcomeText));
        Host.Children.Add(PanelCards.Card(L10n.Get("Suite Mesh Pairing"), body: panel, tint: tint));

        if (vm.CanAsk)
        {
            var ask = new StackPanel { Spacing = 8 };
            var answer = CompanionUi.Caption(_answer);
            // Each reply is stored in _answer before it goes into this build's caption, so a later
            // rebuild still shows the last answer.
            async Task RunAsync(SuiteBrainTool tool, string? q = null)
            {
                _answer = await vm.AskAsync(tool, q);
                answer.Text = _answer;
            }
            ask.Children.Add(CompanionUi.Wrap(
                CompanionUi.Btn(SuitePairingViewModel.CurrentSermonText, () => _ = RunAsync(SuiteBrainTool.CurrentSermon)),
                CompanionUi.Btn(SuitePairingViewModel.LiveScriptureText, () => _ = RunAsync(SuiteBrainTool.LiveScripture))));
            var search = new TextBox { PlaceholderText = SuitePairingViewModel.SearchPlaceholder,
                Text = _query, MinWidth = 160 };
            search.TextChanged += (_, _) => _query = search.Text;
            // Pressing Enter in the search box runs the same search as the Search button, using
            // the stored query.
            search.KeyDown += (_, e) =>
            {
                if (e.Key == VirtualKey.Enter) _ = RunAsync(SuiteBrainTool.Search, _query);
            };
            ask.Children.Add(CompanionUi.Wrap(search,
                CompanionUi.Btn(SuitePairingViewModel.SearchText, () => _ = RunAsync(SuiteBrainTool.Search, _query))));
            ask.Children.Add(answer);
            Host.Children.Add(PanelCards.Card(SuitePairingViewModel.AskTitle, body: ask, tint: tint));
        }
        if (vm.WordOnTopAvailable) Host.Children.Add(PanelCards.Card(L10n.Get("Word On Top Devices"),
            body: WordOnTop(vm), tint: tint));
    }

    private UIElement WordOnTop(SuitePairingViewModel vm)
    {
        var box = new StackPanel { Spacing = 8 };
        var field = new TextBox { Header = SuitePairingViewModel.CodeFieldTitle, Text = _wotCode };
        // The Pair button's enabled state comes from CanPair on the stored code, and every
        // keystroke checks it again.
        var pair = CompanionUi.Btn(SuitePairingViewModel.PairText, () => vm.Pair(_wotCode), CompanionUi.Link,
            vm.CanPair(_wotCode));
        field.TextChanged += (_, _) =>
        {
            _wotCode = field.Text;
            pair.IsEnabled = vm.CanPair(_wotCode);
        };
        box.Children.Add(field);
        box.Children.Add(pair);
        if (vm.PairingMessage.Length > 0) box.Children.Add(CompanionUi.Caption(vm.PairingMessage, 12, 0.9));
        box.Children.Add(CompanionUi.Toggle(SuitePairingViewModel.RequireEncryptedTitle, vm.RequireEncrypted,
            on => vm.RequireEncrypted = on));
        var timeout = new NumberBox
        {
            Header = SuitePairingViewModel.HandshakeTimeoutTitle, Minimum = 1,
            Value = vm.HandshakeTimeoutSeconds, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
            MaxWidth = 160, HorizontalAlignment = HorizontalAlignment.Left
        };
        // A NumberBox reports NaN when its text is cleared, so an empty box leaves the saved
        // timeout unchanged.
        timeout.ValueChanged += (_, e) => { if (!double.IsNaN(e.NewValue)) vm.HandshakeTimeoutSeconds = e.NewValue; };
        box.Children.Add(timeout);
        if (vm.SecureStatus.Length > 0) box.Children.Add(CompanionUi.Caption(vm.SecureStatus, 11, 0.85));
        var devices = vm.Devices;
        // The footer is still added after the empty-list caption.
        if (devices.Count == 0) box.Children.Add(CompanionUi.Caption(SuitePairingViewModel.NoDevicesText));
        foreach (var (device, status) in devices)
        {
            var d = device;
            var names = new StackPanel();
            names.Children.Add(CompanionUi.Text(d.Label, 12, true));
            names.Children.Add(CompanionUi.Text(status, 11, false, 0.7));
            // Removing a device calls Queue so the list can be built again without that entry.
            box.Children.Add(CompanionUi.TwoColumn(names,
                CompanionUi.Btn(SuitePairingViewModel.RemoveText, () => { vm.RemoveDevice(d); Queue(); }),
                new GridLength(1, GridUnitType.Star)));
        }
        box.Children.Add(CompanionUi.Caption(SuitePairingViewModel.DevicesFooter));
        return box;
    }

    /// <summary>
    /// Undoes the subscriptions made in Rebuild and clears _watching, so the next Rebuild
    /// subscribes again.
    /// </summary>
    protected override void OnDetached()
    {
        if (!_watching) return;
        CompanionHub.SuiteMesh?.Changed -= Queue;
        if (CompanionHub.StudioConnect is { } sc) sc.StateChanged -= Queue;
        _watching = false;
    }
}
