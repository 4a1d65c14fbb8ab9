/*
 * Builds the recording settings page from RecordingSettingsViewModel, which receives the studio, a
 * lambda for the effective control level, and a lambda that checks whether the isoRecording module
 * is unlocked. The view model's Changed event queues a full Build, which clears the panel and
 * recreates every section. Some sections depend on the level: rate, quality, codec, HDR, container
 * and vertical file appear only when IsMore, and timecode only when IsFull. Each control writes
 * back to a view model property, and the rebuild then refreshes every derived caption.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.Core.Localization;
using PelvaLia.Core.ViewModels.Recording;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Recording;

/// <summary>
/// Settings › Recording: where recordings go, the program file's resolution, codec, quality and container, its
/// timecode, the feeds recorded separately and the separate audio file. Rebuilt on every change.
/// </summary>
public sealed class RecordingSettingsPane : UserControl
{
    private readonly RecordingSettingsViewModel _vm;
    private readonly StackPanel _body = new() { Spacing = 10, Padding = new Thickness(12) };

    public RecordingSettingsPane(ShellViewModel shell)
    {
        // The view model evaluates both lambdas when it needs them, so level and unlock changes
        // are seen without recreating it.
        _vm = new RecordingSettingsViewModel(shell.Studio, () => shell.Level.Effective,
            () => shell.ModuleUnlocked("isoRecording"));
        Content = new ScrollViewer { Content = _body, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        _vm.Changed += () => DispatcherQueue?.TryEnqueue(Build);
        Build();
    }

    private void Build()
    {
        _body.Children.Clear();

        // Where recordings go.
        _body.Children.Add(Kit.Label(L10n.Get("Location"), 13, bold: true));
        _body.Children.Add(Kit.HStack(8,
            Kit.Mono(_vm.HasDirectory ? _vm.Directory : L10n.Get("No folder chosen"), 11),
            Kit.TextButton(L10n.Get("Change…"), () => _ = ChooseFolderAsync())));
        _body.Children.Add(Kit.Caption(_vm.NewFolderCaption));
        _body.Children.Add(Kit.Caption(_vm.FormatLine));

        // The program file.
        _body.Children.Add(Kit.Divider());
        _body.Children.Add(Kit.Row(L10n.Get("Resolution"), Kit.Combo(RecordingSettingsViewModel.Resolutions, _vm.Resolution,
            RecordingSettingsViewModel.ResolutionName, r => _vm.Resolution = r), 110));
        // The per-hour figure and the resolution caption share one line, joined by a middle dot.
        _body.Children.Add(Kit.Caption(_vm.PerHour + " · " + _vm.ResolutionCaption));
        if (_vm.Is4K) _body.Children.Add(Kit.Caption(_vm.FourKCaption));
        _body.Children.Add(Kit.Caption(_vm.IndividualCaption));

        if (_vm.IsMore)
        {
            _body.Children.Add(Kit.Row(L10n.Get("Rate"), Kit.Combo(RecordingSettingsViewModel.RateControls, _vm.RateControl,
                RecordingSettingsViewModel.RateControlName, r => _vm.RateControl = r), 110));
            // The slider's value text comes from QualityWord and ignores the value passed to it.
            _body.Children.Add(Kit.SliderRow(L10n.Get("Quality"), RecordingSettingsViewModel.QualityMin,
                RecordingSettingsViewModel.QualityMax, RecordingSettingsViewModel.QualityStep, _vm.Quality,
                q => _vm.Quality = q, _ => _vm.QualityWord));
            _body.Children.Add(Kit.Caption(_vm.QualityCaption));
            _body.Children.Add(Kit.Row(L10n.Get("Codec"), Kit.Combo(RecordingSettingsViewModel.Codecs, _vm.Codec,
                _vm.CodecLabel, c => { if (_vm.CanChoose(c)) _vm.Codec = c; else Build(); }), 110));
            _body.Children.Add(Kit.Caption(_vm.CodecCaption));
            _body.Children.Add(Kit.Toggle(_vm.HdrLabel, _vm.Hdr, on => _vm.Hdr = on, _vm.HdrCaption));
            _body.Children.Add(Kit.Row(L10n.Get("Container"), Kit.Combo(RecordingSettingsViewModel.Containers, _vm.Container,
                RecordingSettingsViewModel.ContainerName, c => _vm.Container = c), 110));
            _body.Children.Add(Kit.Caption(_vm.ContainerCaption));
            if (_vm.ShowProResMp4Note) _body.Children.Add(Kit.Caption(_vm.ProResMp4Note));
            _body.Children.Add(Kit.Toggle(L10n.Get("Vertical file"), _vm.VerticalFile, on => _vm.VerticalFile = on, _vm.VerticalCaption));
        }

        // Timecode.
        if (_vm.IsFull)
        {
            _body.Children.Add(Kit.Divider());
            _body.Children.Add(Kit.Row(L10n.Get("Timecode"), Kit.Combo(RecordingSettingsViewModel.TimecodeRates, _vm.TimecodeRate,
                RecordingSettingsViewModel.TimecodeName, r => _vm.TimecodeRate = r), 110));
            // Hours run from 0 to 23 in steps of 1. The slider's double is cast to int, so 7.0 is
            // stored as 7.
            _body.Children.Add(Kit.SliderRow(_vm.StartHourLabel, 0, 23, 1, _vm.StartHour, h => _vm.StartHour = (int)h, h => ((int)h).ToString()));
            _body.Children.Add(Kit.Caption(_vm.TimecodeCaption));
        }

        // Feeds recorded separately.
        _body.Children.Add(Kit.Divider());
        // When the module is locked, the toggle is disabled and its tooltip explains why; when
        // unlocked it has no tooltip.
        var individual = Kit.Toggle(_vm.IndividualLabel, _vm.RecordIndividual, on => _vm.RecordIndividual = on,
            _vm.MovieUnlocked ? null : _vm.IndividualLockedHelp);
        individual.IsEnabled = _vm.MovieUnlocked;
        _body.Children.Add(individual);
        // Feed rows appear only when separate recording is on and the module is unlocked, so a
        // saved true for RecordIndividual stays hidden while locked.
        if (_vm.RecordIndividual && _vm.MovieUnlocked)
        {
            _body.Children.Add(Kit.Caption(_vm.SelectionLabel));
            foreach (var feed in _vm.Feeds)
            {
                // Copied into a local so each check box's lambdas keep their own feed id.
                var id = feed.Id;
                var pick = Kit.Check(feed.Name, _vm.IsSelected(id), on => _vm.SetSelected(id, on));
                pick.IsEnabled = _vm.CanToggle(id);
                var row = Kit.HStack(12, pick);
                // Only companion feeds get the download-later check box.
                if (feed.IsCompanion)
                    row.Children.Add(Kit.Check(L10n.Get("Download later"), _vm.IsDownloadLater(id), on => _vm.SetDownloadLater(id, on)));
                _body.Children.Add(row);
            }
            // The note and the hold-downloads toggle appear only when at least one feed is marked
            // for later download.
            if (_vm.AnyDownloadLater)
            {
                _body.Children.Add(Kit.Caption(_vm.DownloadLaterNote));
                _body.Children.Add(Kit.Toggle(_vm.HoldDownloadsLabel, _vm.HoldDownloads, on => _vm.HoldDownloads = on, _vm.HoldDownloadsCaption));
            }
        }

        // The separate audio file.
        _body.Children.Add(Kit.Divider());
        _body.Children.Add(Kit.Toggle(L10n.Get("Record audio separately"), _vm.SeparateAudio, on => _vm.SeparateAudio = on));
        // The audio format combo appears only while separate audio is on.
        if (_vm.SeparateAudio)
            _body.Children.Add(Kit.Row(L10n.Get("Format"), Kit.Combo(RecordingSettingsViewModel.AudioFormats, _vm.AudioFormat,
                RecordingSettingsViewModel.AudioFormatName, f => _vm.AudioFormat = f), 110));
    }

    private async System.Threading.Tasks.Task ChooseFolderAsync()
    {
        // A cancelled pick returns null and leaves the directory unchanged.
        if (await RecordingUi.PickFolder(L10n.Get("Select Location")) is { } path) _vm.ChooseDirectory(path);
    }
}
