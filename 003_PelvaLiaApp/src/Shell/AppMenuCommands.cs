using System.Diagnostics;
using PelvaLia.App.Panels.Sports;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Platform;
using PelvaLia.Core.ViewModels.Ministry;

namespace PelvaLia.App.Shell;

/// <summary>
/// The File menu's commands that need the desktop: exporting the cue sheet to a file the operator picks, and
/// printing it through the system's handler for PDF.
/// </summary>
internal static class AppMenuCommands
{
    public static void Register(AppHost host)
    {
        var router = host.Shell.Router;
        router.Register("file.exportCueSheet", () => _ = ExportCueSheetAsync(host));
        router.Register("file.printCueSheet", () => PrintCueSheet(host));
    }

    private static MinistryPaneViewModel CueSheet(AppHost host) => new(host.Studio, host.Shell.ModuleUnlocked);

    private static Microsoft.UI.Xaml.XamlRoot? Root => App.Main?.Content?.XamlRoot;

    private static async Task ExportCueSheetAsync(AppHost host)
    {
        var vm = CueSheet(host);
        // An empty cue sheet gets a message before any picker opens.
        if (!vm.CueSheetHasContent)
        {
            if (Root is { } root) SportsUi.Message(root, vm.CueSheetEmptyTitle, vm.CueSheetEmptyMessage);
            return;
        }
        var picker = new Windows.Storage.Pickers.FileSavePicker
        {
            SuggestedFileName = Path.GetFileNameWithoutExtension(vm.CueSheetFileName),
        };
        picker.FileTypeChoices.Add("PDF", new List<string> { ".pdf" });
        picker.FileTypeChoices.Add("Text", new List<string> { ".txt" });
        // A desktop WinUI picker needs the owner window's handle.
        if (App.Main is { } window)
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(window));
        var file = await picker.PickSaveFileAsync();
        if (file is null) return;
        if (!vm.ExportCueSheet(file.Path) && Root is { } where)
            SportsUi.Message(where, L10n.Get("Could not save the cue sheet"), vm.LastError ?? "");
    }

    /// <summary>Writes the cue sheet as a PDF in the temp folder and hands it to the system's print verb.</summary>
    private static void PrintCueSheet(AppHost host)
    {
        var vm = CueSheet(host);
        if (!vm.CueSheetHasContent)
        {
            if (Root is { } root) SportsUi.Message(root, vm.CueSheetEmptyTitle, vm.CueSheetEmptyMessage);
            return;
        }
        string path = Path.Combine(Path.GetTempPath(), "PelvaLia Cue Sheet.pdf");
        try
        {
            if (!vm.ExportCueSheet(path)) throw new IOException(vm.LastError);
            Process.Start(new ProcessStartInfo(path) { Verb = "print", UseShellExecute = true });
        }
        catch (Exception ex)
        {
            host.Log.Warn("Shell", "The cue sheet could not be printed", ex);
            if (Root is { } where) SportsUi.Message(where, L10n.Get("Could not print the cue sheet"), ex.Message);
        }
    }
}
