/*
 * Builds the General settings sections for lower-third text, transitions, media, camera tiles,
 * remembered cameras, field diagnostics and the control API, and registers them with
 * GeneralSettingsHub. Registration happens in a module initializer, and each registered factory
 * wraps one builder in Host. Host gives the builder a shared view model and a rebuild callback.
 * Builders that change which rows exist call rebuild so the whole section is rebuilt from the view
 * model's current values. Control API changes that rebind a listener wait a short delay through
 * Later before rebuilding, so the card reflects the new state.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Panels.Profiles;
using PelvaLia.App.Panels.Recording;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Settings;
using PelvaLia.Core.ViewModels.Shell;
using PelvaLia.Core.ViewModels.SettingsViews;
using PelvaLia.Core.State;

namespace PelvaLia.App.Panels.Settings;

/// <summary>
/// The General hub's sections for whole-program behavior, kept out of the recording code.
/// Each one is a pure content builder, wrapped into a surface the same way the recording
/// sections are.
/// </summary>
internal static class GeneralSections
{
    /// <summary>
    /// Runs when the module initializes, so the sections are registered without any caller; Order
    /// values step by 10 from 210 to 270 and each section carries the ControlLevel it is registered
    /// under.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Init()
    {
        GeneralSettingsHub.Add(new GeneralSettingsHub.Section(
            "lowerThirdText", Order: 210, ControlLevel.More,
            shell => Host(shell, LowerThird)));

        GeneralSettingsHub.Add(new GeneralSettingsHub.Section(
            "transitions", Order: 220, ControlLevel.Basic,
            shell => Host(shell, Transitions)));

        GeneralSettingsHub.Add(new GeneralSettingsHub.Section(
            "media", Order: 230, ControlLevel.Full,
            shell => Host(shell, Media)));

        GeneralSettingsHub.Add(new GeneralSettingsHub.Section(
            "cameraTile", Order: 240, ControlLevel.Basic,
            shell => Host(shell, CameraTile)));

        GeneralSettingsHub.Add(new GeneralSettingsHub.Section(
            "rememberedCameras", Order: 250, ControlLevel.Full,
            shell => Host(shell, Remembered)));

        GeneralSettingsHub.Add(new GeneralSettingsHub.Section(
            "fieldPerformance", Order: 260, ControlLevel.More,
            shell => Host(shell, FieldPerformance)));

        GeneralSettingsHub.Add(new GeneralSettingsHub.Section(
            "controlAPI", Order: 270, ControlLevel.Full,
            shell => Host(shell, ControlApi)));
    }

    /// <summary>
    /// Each call makes a fresh GeneralSectionsViewModel and a stretching ContentControl, so every
    /// hosted section owns its own view model while all of its rebuilds share it.
    /// </summary>
    private static UIElement Host(ShellViewModel shell, Func<ShellViewModel, GeneralSectionsViewModel, Action, UIElement> build)
    {
        var vm = new GeneralSectionsViewModel(shell.Studio);
        var host = new ContentControl { HorizontalContentAlignment = HorizontalAlignment.Stretch };
        // Build passes itself as the rebuild callback, so any builder can throw away its controls
        // and regenerate them from the same view model; state that lives only in a control is lost
        // on rebuild.
        void Build() => host.Content = build(shell, vm, Build);
        Build();
        return host;
    }

    /// <summary>
    /// The combo's items are the first element of each letter preset tuple; the caption text is
    /// read from the view model once, when the section is built.
    /// </summary>
    private static UIElement LowerThird(ShellViewModel shell, GeneralSectionsViewModel vm, Action rebuild) =>
        RecordingUi.Group(L10n.Get("Lower Third Text"),
            Kit.Row(L10n.Get("Letters Arrive"),
                Kit.Combo(GeneralSectionsViewModel.LetterPresets.Select(p => p.Item1).ToList(), vm.LetterStagger,
                    GeneralSectionsViewModel.LetterLabel, v => vm.LetterStagger = v, width: 150)),
            Kit.Caption(vm.LetterCaption));

    private static UIElement Transitions(ShellViewModel shell, GeneralSectionsViewModel vm, Action rebuild)
    {
        // The slider moves over stop indices, not durations: with N stops it runs from 0 to N-1 in
        // steps of 1, and the chosen index picks the value from CrossfadeStops.
        var stops = GeneralSectionsViewModel.CrossfadeStops;
        var duration = Kit.SliderRow(L10n.Get("Crossfade Duration"), 0, stops.Length - 1, 1, vm.CrossfadeIndex,
            v => vm.CrossfadeIndex = (int)Math.Round(v),
            v => GeneralSectionsViewModel.FormatCrossfade(stops[Math.Clamp((int)Math.Round(v), 0, stops.Length - 1)]));

        var picker = Kit.Combo(
            GeneralSectionsViewModel.TransitionGroups.SelectMany(g => g.Types).ToList(),
            vm.DefaultTransition, GeneralSectionsViewModel.TransitionName,
            t =>
            {
                vm.DefaultTransition = t;
                // Rebuilding lets the dip color row appear or disappear, since ShowsDipColor is
                // read only while rows are being built.
                rebuild();
            }, width: 200);

        var rows = new List<UIElement> { duration, Kit.Row(L10n.Get("Default Transition"), picker) };
        if (vm.ShowsDipColor)
        {
            rows.Add(Kit.ColorField(L10n.Get("Dip Color"), vm.DipColor, hex => vm.DipColor = hex));
        }

        return RecordingUi.Group(L10n.Get("Transitions"), rows.ToArray());
    }

    private static UIElement Media(ShellViewModel shell, GeneralSectionsViewModel vm, Action rebuild) =>
        RecordingUi.Group(L10n.Get("Media"),
            Kit.SliderRow(L10n.Get("Video Override Fade Out"), 0.5, 10, 0.5, vm.MediaFadeSeconds,
                v => vm.MediaFadeSeconds = v,
                v => GeneralSectionsViewModel.SecondsText(v, "0.0")),
            Kit.Caption(L10n.Get("Duration of the fade-to-black after a video media override finishes playing")));

    private static UIElement CameraTile(ShellViewModel shell, GeneralSectionsViewModel vm, Action rebuild)
    {
        // Everything under this flag is shown only at Full level.
        bool expert = shell.Level.IsVisible(ControlLevel.Full);
        var rows = new List<UIElement>();

        if (expert)
        {
            rows.Add(Kit.Row(L10n.Get("Quality Chip"),
                Kit.Combo(GeneralSectionsViewModel.ChipMetrics, vm.ChipMetric,
                    GeneralSectionsViewModel.ChipName, m =>
                    {
                        vm.ChipMetric = m;
                        // Rebuilt so the description caption below and the optical-sample rows
                        // follow the newly chosen metric.
                        rebuild();
                    }, width: 200)));
            rows.Add(Kit.Caption(GeneralSectionsViewModel.ChipDescription(vm.ChipMetric)));

            if (vm.ShowsOpticalSample)
            {
                // The range, including its step, comes from the view model, so the slider limits
                // are set in one place.
                var (min, max, step) = GeneralSectionsViewModel.OpticalSampleRange;
                rows.Add(Kit.SliderRow(L10n.Get("Score Each Camera Every"),
                    min, max, step, vm.OpticalSampleSeconds,
                    v => vm.OpticalSampleSeconds = v,
                    v => GeneralSectionsViewModel.SecondsText(v, "0.0")));
                rows.Add(Kit.Caption(L10n.Get("How often each camera's picture is re-scored. Lower reacts faster; higher leaves more of the computer for the show.")));
            }
        }

        rows.Add(Kit.Toggle(L10n.Get("Speed Dial on Camera Previews"), vm.SpeedDial, v =>
        {
            vm.SpeedDial = v;
            // Rebuilt so the slot and timing controls below appear or disappear with the dial.
            rebuild();
        }));
        rows.Add(Kit.Caption(L10n.Get("One button on each preview; your most-used camera actions arc out of it. The set is learned from what you actually run — pin a fixed set from a tile's right-click menu under Speed Dial.")));
        // Slot and timing controls need both the dial enabled and Full level.
        if (vm.SpeedDial && expert)
        {
            // Minimum and Maximum bound the spin buttons and typed values to SpeedDialSlotRange.
            var slots = new NumberBox
            {
                Value = vm.SpeedDialSlots,
                Minimum = GeneralSectionsViewModel.SpeedDialSlotRange.Lo,
                Maximum = GeneralSectionsViewModel.SpeedDialSlotRange.Hi,
                SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline,
                Width = 110
            };
            var slotsLabel = Kit.Label(vm.SpeedDialSlotsLabel, size: 11, opacity: 0.8);
            slots.ValueChanged += (_, e) =>
            {
                // NumberBox reports NaN when its text is cleared or cannot be parsed, so the slot
                // count keeps its last value instead.
                if (!double.IsNaN(e.NewValue))
                {
                    // The cast truncates, so 3.7 stores 3; the label is updated in place rather
                    // than through rebuild, so the NumberBox being edited is not replaced.
                    vm.SpeedDialSlots = (int)e.NewValue;
                    slotsLabel.Text = vm.SpeedDialSlotsLabel;
                }
            };
            rows.Add(Kit.HStack(8, slots, slotsLabel));

            var (openMin, openMax, openStep) = GeneralSectionsViewModel.SpeedDialOpenRange;
            rows.Add(Kit.SliderRow(L10n.Get("Open and Close Speed"), openMin, openMax, openStep, vm.SpeedDialOpenSeconds,
                v => vm.SpeedDialOpenSeconds = v,
                v => GeneralSectionsViewModel.SecondsText(v, "0.00")));

            var (closeMin, closeMax, closeStep) = GeneralSectionsViewModel.SpeedDialCloseRange;
            rows.Add(Kit.SliderRow(L10n.Get("Fold Shut After"), closeMin, closeMax, closeStep, vm.SpeedDialCloseSeconds,
                v => vm.SpeedDialCloseSeconds = v,
                GeneralSectionsViewModel.CloseText));
            rows.Add(Kit.Caption(L10n.Get("How long an open dial waits with the cursor away from it before folding itself shut. At zero it stays open until you click it shut.")));
            rows.Add(Kit.TextButton(L10n.Get("Reset Learned Order"), vm.ResetLearnedOrder,
                tip: L10n.Get("Forgets which actions you use most and drops every pin, so the dial goes back to its default set.")));
        }
        rows.Add(Kit.Toggle(L10n.Get("Click Camera to Override"), vm.ClickToOverride, v => vm.ClickToOverride = v));
        rows.Add(Kit.Caption(L10n.Get("When enabled, clicking a camera tile in the Preview Wall immediately overrides Program Output to that camera. When disabled, clicks only select / open camera settings.")));

        return RecordingUi.Group(L10n.Get("Camera Tile"), rows.ToArray());
    }

    private static UIElement Remembered(ShellViewModel shell, GeneralSectionsViewModel vm, Action rebuild)
    {
        var stops = GeneralSectionsViewModel.MemoryStops;
        return RecordingUi.Group(L10n.Get("Remembered Cameras"),
            Kit.SliderRow(L10n.Get("Remember For"), 0, stops.Length - 1, 1, vm.MemoryIndex,
                v => vm.MemoryIndex = (int)Math.Round(v),
                v => GeneralSectionsViewModel.FormatMemory(stops[Math.Clamp((int)Math.Round(v), 0, stops.Length - 1)])),
            Kit.Caption(L10n.Get("How long a camera may go unseen before Get Ready offers to forget it. A venue that rotates cameras in occasionally wants a longer horizon than a fixed installation.")));
    }

    private static UIElement FieldPerformance(ShellViewModel shell, GeneralSectionsViewModel vm, Action rebuild)
    {
        // Created before the button handlers so the save handler can write its result into this
        // caption and use its XamlRoot for the error dialog.
        TextBlock? status = Kit.Caption("");
        var save = Kit.TextButton(L10n.Get("Save Diagnostic Log…"), async () =>
        {
            var picker = new Windows.Storage.Pickers.FileSavePicker
            {
                SuggestedFileName = System.IO.Path.GetFileNameWithoutExtension(
                    DiagnosticArchive.FileName(DateTime.Now))
            };
            picker.FileTypeChoices.Add(
                L10n.Get("Zip archive"), new System.Collections.Generic.List<string> { ".zip" });
            ProfileDialogs.InitializePicker(picker);
            var file = await picker.PickSaveFileAsync();
            // A null file means the user cancelled the picker, so nothing is exported.
            if (file is null)
            {
                return;
            }

            try
            {
                // The extra log path is null when there are no control sessions, so the archive is
                // built from the studio paths alone.
                string? extra = AppHost.Instance.Services.ControlSessions?.Options.DiagnosticsLogPath;
                // Export runs on a pool thread so the UI stays responsive while files are
                // gathered; the returned count is shown in the status caption.
                var count = await System.Threading.Tasks.Task.Run(
                    () => DiagnosticArchive.Export(shell.Studio.Paths, file.Path, extra));
                status.Text = L10n.Get("Saved %lld files to %@.", count, file.Name);
            }
            catch (Exception ex)
            {
                // Export failures are reported in a dialog; an error raised by the picker itself
                // happens before the try and is not caught here.
                await ProfileDialogs.Info(status.XamlRoot, L10n.Get("Save Diagnostic Log…"),
                    ex.Message);
            }
        });
        var reveal = Kit.TextButton(L10n.Get("Show in File Explorer"), () =>
        {
            string dir = shell.Studio.Paths.LogsDirectory;
            // Explorer is only launched when the logs directory exists; the path is quoted so a
            // directory name with spaces is passed as one argument.
            if (System.IO.Directory.Exists(dir))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{dir}\"")
                {
                    UseShellExecute = true
                });
            }
        });

        return RecordingUi.Group(L10n.Get("Performance In The Field"),
            Kit.Caption(L10n.Get("Gathered on this computer during real services, and kept here. Nothing is sent anywhere.")),
            Kit.HStack(8, save, reveal),
            status,
            Kit.Caption(L10n.Get("PelvaLia always logs errors, memory, and whether it closed normally, so a crash can be traced to the app or to the computer. Save the log and email it to support.")));
    }

    /// <summary>
    /// The shared section view model is unused; this card builds its own
    /// ControlApiSettingsViewModel from the app services on every build, so each rebuild re-reads
    /// port, LAN, panel and key state.
    /// </summary>
    private static UIElement ControlApi(ShellViewModel shell, GeneralSectionsViewModel _, Action rebuild)
    {
        var services = AppHost.Instance.Services;
        var vm = new ControlApiSettingsViewModel(shell.Studio, services.Control, services.ControlSessions);
        if (!vm.IsAvailable)
        {
            return RecordingUi.Group(L10n.Get("Control API"),
                Kit.Caption(L10n.Get("The control API is not running in this session.")));
        }

        var port = new TextBox { Text = vm.PortText, Width = 88 };
        var status = Kit.Caption(vm.StatusLine);
        void Apply()
        {
            // ApplyPort returns an error message, or null on success.
            var error = vm.ApplyPort(port.Text);
            if (error is not null)
            {
                status.Text = error;
                // Errors are drawn with the LiveBrush resource; a successful apply clears that
                // local value so the caption goes back to its default color.
                status.Foreground = RecordingUi.Brush("LiveBrush");
                return;
            }

            status.ClearValue(TextBlock.ForegroundProperty);
            status.Text = L10n.Get("Rebinding…");
            // The rebind itself runs off the UI thread; the card re-reads shortly after.
            Later(rebuild);
        }
        port.KeyDown += (_, e) =>
        {
            // Enter in the port box applies it, the same as the Apply button.
            if (e.Key == Windows.System.VirtualKey.Enter)
            {
                Apply();
            }
        };

        var rows = new List<UIElement>
        {
            Kit.HStack(8, Kit.Label(L10n.Get("Port"), size: 12), port, Kit.TextButton(L10n.Get("Apply"), Apply)),
            status,
            Kit.Caption(ControlApiSettingsViewModel.PortHelp),
            Kit.Toggle(L10n.Get("Allow other computers on this network"), vm.AllowsLan, v =>
            {
                vm.AllowsLan = v;
                // Changing LAN access goes through Later like a port change, while the panel
                // toggle below rebuilds at once.
                Later(rebuild);
            }),
            Kit.Caption(ControlApiSettingsViewModel.LanHelp),
            Kit.Toggle(L10n.Get("Allow a hardware control panel"), vm.PanelEnabled, v =>
            {
                vm.SetPanelEnabled(v);
                rebuild();
            }),
            Kit.Caption(ControlApiSettingsViewModel.PanelHelp),
        };

        // Key rows appear only when the view model has a panel key.
        if (vm.PanelKey is { } key)
        {
            // The revealed flag is captured by the button handler and starts hidden on every
            // rebuild, including after Regenerate.
            bool revealed = false;
            var keyText = Kit.Mono(ControlApiSettingsViewModel.Masked(key), size: 11, opacity: 0.8);
            var copied = Kit.Caption("");
            // Declared before assignment so the Reveal handler can refer to its own button and
            // switch its caption between Reveal and Hide.
            Button reveal = null!;
            reveal = Kit.TextButton(L10n.Get("Reveal"), () =>
            {
                revealed = !revealed;
                keyText.Text = revealed ? key : ControlApiSettingsViewModel.Masked(key);
                // Text selection is turned on only while the full key is shown, so a masked key
                // cannot be selected.
                keyText.IsTextSelectionEnabled = revealed;
                reveal.Content = L10n.Get(revealed ? "Hide" : "Reveal");
            });
            void Copy()
            {
                // The full key is copied even while it is masked on screen.
                var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
                package.SetText(key);
                Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
                copied.Text = L10n.Get("Copied. Paste it into the Stream Deck plugin's settings.");
            }
            var regenerate = Kit.TextButton(L10n.Get("Regenerate"),
                () => { vm.RegeneratePanelKey(); rebuild(); },
                    tip: L10n.Get("Creates a new key. Every panel using the old one stops working immediately."));
            rows.Add(Kit.HStack(8, keyText, reveal, Kit.TextButton(L10n.Get("Copy"), Copy), regenerate));
            rows.Add(copied);
            rows.Add(Kit.Toggle(L10n.Get("Panel can start and stop the broadcast"), vm.PanelAllowsOnAir, v => vm.PanelAllowsOnAir = v));
            rows.Add(Kit.Caption(ControlApiSettingsViewModel.PanelOnAirHelp));
        }

        // On another device, or as a full URL someone can paste on their phone.
        if (vm.LanUrl() is { } lanUrl)
        {
            // Shown only when the view model returns a URL, selectable and wrapped so it can be
            // copied whole.
            var lanText = Kit.Mono(lanUrl, size: 11, opacity: 0.8);
            lanText.IsTextSelectionEnabled = true;
            lanText.TextWrapping = TextWrapping.Wrap;
            rows.Add(lanText);
        }

        return RecordingUi.Group(L10n.Get("Control API"), rows.ToArray());
    }

    /// <summary>
    /// Re-reads the card after a short delay, since the listener rebind finishes
    /// off the UI thread.
    /// </summary>
    private static void Later(Action rebuild)
    {
        // The dispatcher queue is taken now, on the calling thread, because the continuation runs
        // on a pool thread; if the caller has no queue, nothing is rebuilt.
        var queue = DispatcherQueue.GetForCurrentThread();
        // After 400 ms the rebuild is queued back onto the UI thread; the task and the TryEnqueue
        // result are both discarded, so a failed enqueue just skips that refresh.
        _ = System.Threading.Tasks.Task.Delay(400)
            .ContinueWith(_ => queue?.TryEnqueue(() => rebuild()));
    }
}
