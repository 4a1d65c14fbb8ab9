/*
 * Renders the Recording card from a RecordingPaneViewModel and routes its buttons back to it. The
 * body is a RecordingUi.Section that calls Build to regenerate every control. Changes to the view
 * model or the level post a Refresh onto the control's dispatcher queue. The main button runs a
 * start flow that can detour through a folder picker. On failure, that flow opens an error dialog
 * that can retry the start.
 */
using System;
using System.Threading.Tasks;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.Core.Localization;
using PelvaLia.Core.ViewModels.Recording;
using PelvaLia.Core.ViewModels.Shell;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace PelvaLia.App.Panels.Recording;

/// <summary>
/// The Recording card: the running duration, the camera recordings, the Record and Pause buttons,
/// the slate toggle and the recording folder.
/// </summary>
public sealed class RecordingCardView : UserControl
{
    private readonly ShellViewModel _shell;
    private readonly RecordingPaneViewModel _vm;
    private readonly RecordingUi.Section _body;

    public RecordingCardView(ShellViewModel shell, RecordingPaneViewModel vm)
    {
        _shell = shell; _vm = vm;
        // Build is passed as a callback, so each Refresh rebuilds the whole card from current
        // view-model state instead of patching single controls.
        _body = new RecordingUi.Section(Build);
        Content = _body;
        var queue = DispatcherQueue;
        Action refresh = () => RecordingUi.Post(queue, _body.Refresh);
        vm.Changed += refresh;
        shell.Level.Changed += refresh;
        // Both subscriptions are dropped on Unloaded, so a removed card stops posting refreshes.
        Unloaded += (_, _) => { vm.Changed -= refresh; shell.Level.Changed -= refresh; };
    }

    public string Summary => _vm.Summary;

    private UIElement Build()
    {
        var stack = Kit.VStack(8);
        if (_vm.IsRecording)
        {
            stack.Children.Add(Kit.Caption(L10n.Get("Recording"), opacity: 0.7));
            var duration = Kit.Label(_vm.DurationText, 30, bold: true);
            duration.FontFamily = (FontFamily)Application.Current.Resources["MonoFont"];
            duration.Foreground = RecordingUi.Brush("LiveBrush");
            stack.Children.Add(duration);
        }

        AddIso(stack);

        // Disabled while the view model is unavailable or still preparing; the accent marks an
        // active recording.
        var record = RecordingUi.Wide(_vm.ActionLabel, OnMain, accent: _vm.IsRecording, enabled: _vm.Available && !_vm.IsPreparing);
        stack.Children.Add(record);

        if (_vm.IsRecording)
            stack.Children.Add(RecordingUi.Wide(_vm.PauseLabel, _vm.PauseOrResume, accent: false));

        if (_vm.ShowSlate)
        {
            var slate = Kit.Toggle(L10n.Get("Slate"), _vm.SlateOn, v => _vm.SlateOn = v,
                L10n.Get("Put a clapper slate at the start of the recording. The same setting as Cinematic > Slate."));
            stack.Children.Add(slate);
            if (_vm.SlateReadout is { } readout) stack.Children.Add(Kit.Mono(readout, 11, opacity: 0.8));
        }

        var folderRow = Kit.HStack(6,
            Kit.Glyph("\uE8B7", 12),
            Kit.Caption(L10n.Get("Folder:"), opacity: 0.7),
            Kit.Label(_vm.FolderName, 11));
        // The reveal button appears only when a folder path is known; an empty path leaves just
        // the name.
        if (_vm.FolderPath.Length > 0)
            folderRow.Children.Add(Kit.IconButton("\uE8A7", L10n.Get("Show in Finder"), () => RecordingUi.Reveal(_vm.FolderPath)));
        stack.Children.Add(folderRow);

        if (_vm.ShowFolderControls)
        {
            stack.Children.Add(Kit.HStack(8,
                Kit.TextButton(L10n.Get("Change Folder…"), () => _ = ChangeFolder(), tip: L10n.Get("Change recording folder")),
                Kit.TextButton(L10n.Get("Recording Settings"),
                    () => _shell.Tray.Present(TraySurface.Settings("recording")), tip: L10n.Get("Open recording settings"))));
        }
        return stack;
    }

    private void AddIso(StackPanel stack)
    {
        // A refusal replaces the camera list entirely: only the warning notice is shown.
        if (_vm.IsoRefusal is { } refusal)
        {
            stack.Children.Add(RecordingUi.Notice("\uE7BA", refusal, "WarningBrush"));
            return;
        }
        var rows = _vm.IsoRows;
        // With no rows the caption is skipped too, so no empty heading is shown.
        if (rows.Count == 0) return;
        stack.Children.Add(Kit.Caption(L10n.Get("Camera Recordings"), opacity: 0.7));
        foreach (var row in rows)
        {
            // Any tone other than the three listed falls to the secondary ink brush; one tint
            // colours both the dot and the state text.
            var tint = row.Tone switch
            {
                IsoRowTone.Success => "SuccessBrush",
                IsoRowTone.Warning => "WarningBrush",
                IsoRowTone.Live => "LiveBrush",
                _ => "InkSecondaryBrush",
            };
            var dot = new Microsoft.UI.Xaml.Shapes.Ellipse { Width = 8, Height = 8, Fill = RecordingUi.Brush(tint), VerticalAlignment = VerticalAlignment.Center };
            var state = Kit.Label(row.StateText, 11);
            state.Foreground = RecordingUi.Brush(tint);
            stack.Children.Add(Kit.HStack(8, dot, Kit.Label(row.Label, 11, bold: true), state));
        }
    }

    /// <summary>
    /// Example: Toggle returns NeedsFolder and the user cancels the picker, so ChangeFolder returns
    /// false, the outcome stays NeedsFolder and no error shows. If a folder is picked, Start runs,
    /// and only a Failed result opens ShowError.
    /// </summary>
    private async void OnMain()
    {
        var outcome = _vm.Toggle();
        if (outcome == RecordingStartOutcome.NeedsFolder && await ChangeFolder())
            outcome = _vm.Start();
        if (outcome == RecordingStartOutcome.Failed) await ShowError();
    }

    private async Task<bool> ChangeFolder()
    {
        var path = await RecordingUi.PickFolder(L10n.Get("Select Location"));
        // A cancelled picker yields null and leaves the folder unchanged; returning false lets
        // callers skip their retry.
        if (path is null) return false;
        _vm.ChooseFolder(path);
        return true;
    }

    private async Task ShowError()
    {
        var message = _vm.LastError ?? L10n.Get("An unknown error occurred");
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = L10n.Get("Recording Error"),
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.WrapWholeWords, MaxWidth = 440 },
        };
        // Disk errors get a three-way choice instead of a plain OK: bypass the check, or pick
        // another folder.
        if (RecordingPaneViewModel.IsDiskError(message))
        {
            dialog.PrimaryButtonText = L10n.Get("Record Anyway");
            dialog.SecondaryButtonText = L10n.Get("Record Elsewhere...");
            dialog.CloseButtonText = L10n.Get("Cancel");
        }
        else
        {
            dialog.CloseButtonText = L10n.Get("OK");
        }
        var result = await dialog.ShowAsync();
        // Record Anyway restarts with skipDiskCheck set. Record Elsewhere restarts only if a new
        // folder was actually chosen. Cancel, OK or dismissing the dialog do nothing.
        if (result == ContentDialogResult.Primary) _vm.Start(skipDiskCheck: true);
        else if (result == ContentDialogResult.Secondary && await ChangeFolder()) _vm.Start();
    }
}
