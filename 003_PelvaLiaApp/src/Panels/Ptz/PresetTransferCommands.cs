/*
 * Runs the preset export and import flows for the PTZ panel. Each flow builds a fresh
 * PresetTransferViewModel for the shell's studio and shows a file picker tied to the main window.
 * Messages go through PtzUi dialogs rooted at that window's XamlRoot. Export checks there is
 * something to export, asks where to save, then writes the bytes the view model produces. Import
 * reads the chosen file and gets a preview. It shows the summary and any renames for confirmation,
 * and only then applies the preview and lists skipped items.
 */
using System;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml;
using WinRT.Interop;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using PelvaLia.Core.Localization;
using PelvaLia.Core.ViewModels.Ptz;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Ptz;

/// <summary>
/// The preset export and import commands: a file picker, the file contents, the dialog.
/// The transfer itself is the view model's; this is only the picker and the prompt.
/// </summary>
internal static class PresetTransferCommands
{
    /// <summary>
    /// A new view model is built on every call, so no state carries over from an export to a later
    /// import.
    /// </summary>
    private static PresetTransferViewModel Vm(ShellViewModel shell)
        => new(shell.Studio, PtzHub.OverlayPresets, "PelvaLia for Windows");

    /// <summary>
    /// Takes object so both FileSavePicker and FileOpenPicker can use it. If App.Main is null, the
    /// picker is left unbound.
    /// </summary>
    private static void InitializePicker(object picker)
    {
        // The picker has to be told which window owns it.
        if (App.Main is { } win)
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(win));
    }

    /// <summary>
    /// Null when there is no main window or content yet, and that null goes to PtzUi as is.
    /// </summary>
    private static XamlRoot? Root => App.Main?.Content?.XamlRoot;

    /// <summary>
    /// As async void, the caller cannot await this method or catch its exceptions.
    /// </summary>
    public static async void Export(ShellViewModel shell)
    {
        var vm = Vm(shell);
        if (!vm.HasAnythingToExport)
        {
            await PtzUi.InfoAsync(Root, PresetTransferViewModel.NothingToExportTitle, PresetTransferViewModel.NothingToExportMessage);
            return;
        }

        var picker = new FileSavePicker
        {
            SuggestedFileName = System.IO.Path.GetFileNameWithoutExtension("PelvaLia Presets.snappresets"),
        };
        picker.FileTypeChoices.Add(vm.ExportMessage, new System.Collections.Generic.List<string> { ".snappresets" });
        InitializePicker(picker);

        StorageFile? file = await picker.PickSaveFileAsync();
        // A null file means the picker was cancelled, so nothing is written.
        if (file is null) return;

        try
        {
            byte[]? bytes = vm.Export();
            // A null result from the view model ends the export without writing or showing any
            // message.
            if (bytes is null) return;
            await FileIO.WriteBytesAsync(file, bytes);
            await PtzUi.InfoAsync(Root, PresetTransferViewModel.ExportedTitle, vm.ExportedSummary + "\n" + file.Path);
        }
        catch (Exception ex)
        {
            // A throwing Export call and a failed write both land here, and the exception message
            // becomes the dialog text.
            await PtzUi.InfoAsync(Root, PresetTransferViewModel.ExportFailedTitle, ex.Message);
        }
    }

    public static async void Import(ShellViewModel shell)
    {
        var vm = Vm(shell);
        var picker = new FileOpenPicker();
        picker.FileTypeFilter.Add(".snappresets");
        picker.FileTypeFilter.Add(".json");
        InitializePicker(picker);

        StorageFile? file = await picker.PickSingleFileAsync();
        if (file is null) return;

        byte[] bytes;
        // Unlike export, read failures show a fixed localized message instead of the exception
        // text.
        try { bytes = (await FileIO.ReadBufferAsync(file)).ToArray(); }
        catch (Exception) { await PtzUi.InfoAsync(Root, PresetTransferViewModel.NothingImportedTitle, L10n.Get("The file could not be opened.")); return; }

        ImportPreview preview = vm.Preview(bytes);
        // When the preview is not ready, its problems are shown one per line and Apply is never
        // reached.
        if (!preview.IsReady)
        {
            await PtzUi.InfoAsync(Root, PresetTransferViewModel.NothingImportedTitle, string.Join("\n", preview.Problems));
            return;
        }

        string message = preview.Summary;
        if (preview.Renames.Count > 0)
            message += "\n\n" + PresetTransferViewModel.RenamedNote + "\n" + string.Join("\n", System.Linq.Enumerable.Select(preview.Renames, r => "    " + r.Item1 + "  →  " + r.Item2));
        // Declining here returns before Apply, so the preview is dropped unused.
        if (!await PtzUi.ConfirmAsync(Root, PresetTransferViewModel.ConfirmImportTitle, message, L10n.Get("Import")))
            return;

        ImportResult result = vm.Apply(preview);
        string outcome = result.Summary;
        // The skipped list is appended only when the result reports skipped entries.
        if (result.HasSkipped)
            outcome += "\n\n" + PresetTransferViewModel.SkippedNote + "\n" + string.Join("\n", result.Skipped);
        await PtzUi.InfoAsync(Root, PresetTransferViewModel.ImportFinishedTitle, outcome);
    }
}
