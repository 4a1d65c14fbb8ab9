/*
 * Puts a section built by Build into the card, and Build reads the view model's current state.
 * Each pill asks the view model to load a sheet and then refreshes the section so the new sheet,
 * error or total appears.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Panels.Recording;
using PelvaLia.App.Panels.Sports;
using PelvaLia.Core.Localization;
using PelvaLia.Core.ViewModels.Ministry;

namespace PelvaLia.App.Panels.Ministry;

/// <summary>
/// Loads a run sheet (“Latest Recording” or a picked <c>.txt</c> file), shows it
/// read-only, and the timing total.
/// </summary>
internal sealed class RunSheetCard : UserControl
{
    private readonly MinistryPaneViewModel _vm;
    private readonly Func<XamlRoot> _root;
    private readonly RecordingUi.Section _body;

    public RunSheetCard(MinistryPaneViewModel vm, Func<XamlRoot> root)
    {
        _vm = vm;
        _root = root;
        // Build is the section's builder callback, so after a load the card's content comes from
        // the updated view model.
        _body = new RecordingUi.Section(Build);
        Content = _body;
    }

    private UIElement Build()
    {
        var stack = Kit.VStack(8);
        var pills = SportsUi.Flow(
            SportsUi.Pill(L10n.Get("Latest Recording"),
                () => { _vm.LoadLatest(); _body.Refresh(); }, lit: true),
            SportsUi.Pill(L10n.Get("Choose…"), async () =>
            {
                var picked = await Kit.PickFile(".txt");
                // When the picker returns no file, nothing is loaded or refreshed.
                if (picked != null) { _vm.Load(picked); _body.Refresh(); }
            }));
        stack.Children.Add(pills);
        if (_vm.LastError is { } error)
            stack.Children.Add(RecordingUi.Colored(error, "WarningBrush", 11, wrap: true));
        // Without a sheet, the card stops after the pills and any error.
        if (!_vm.HasSheet) return stack;
        if (_vm.SourceName is { } src)
            stack.Children.Add(Kit.Label(src, 12, bold: true));
        stack.Children.Add(SportsUi.Tile(Kit.Mono(_vm.SheetText, 11)));
        stack.Children.Add(Kit.Label(_vm.TotalLine, 12, bold: true));
        // Copies the sheet text, a blank line, then the total line as one string.
        stack.Children.Add(Kit.TextButton(L10n.Get("Copy"), () =>
            RecordingUi.Copy(_vm.SheetText + "\n\n" + _vm.TotalLine)));
        return stack;
    }
}
