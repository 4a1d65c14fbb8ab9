/*
 * Builds one slate card, chosen by name, on top of a new SlateOverlayViewModel made from the
 * shell's Studio and ModuleUnlocked. When the module is locked, the result is a caption alone and
 * no controls are made. Otherwise a ContentControl hosts the card, and every vm.Changed event
 * replaces its content with a freshly built card. Row pairs a label with a text field whose edits
 * go back to the view model through a setter, and the clapper card sets button enablement from the
 * view model's flags at build time.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.Core.Localization;
using PelvaLia.Core.ViewModels.Overlays;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Overlays;

/// <summary>
/// The slate form, as cards.
/// </summary>
internal static class SlateCards
{
    /// <summary>One card: "details", "clapper" or "recording".</summary>
    public static UIElement Build(string card, ShellViewModel shell)
    {
        // Each call makes its own view model, so separately built cards don't share this instance.
        SlateOverlayViewModel vm = new(shell.Studio, shell.ModuleUnlocked);
        if (!vm.IsUnlocked)
        {
            return Kit.Caption(L10n.Get("Part of the Movie Pack."));
        }

        ContentControl host = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch };

        void Refresh()
        {
            // Any name other than "details" or "clapper", including "recording", falls to the
            // Recording card.
            host.Content = card switch
            {
                "details" => Details(vm),
                "clapper" => Clapper(vm),
                _ => Recording(vm),
            };
        }
        // The handler is subscribed before the first Refresh, and each event rebuilds the whole
        // card, so every displayed value is read again from vm.
        vm.Changed += Refresh;
        Refresh();
        return host;
    }

    /// <summary>A label followed by the one hosted control: slate, in miniature.</summary>
    static Grid Row(string label, string prompt, string value, Action<string> set)
    {
        Grid grid = new() { ColumnSpacing = 8 };
        // The label column is Auto with an 80-pixel floor. Labels under 80 pixels line up across
        // rows, and a longer label widens only its own grid.
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto, MinWidth = 80 });
        // The star column gives the text box all the remaining width.
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        grid.Children.Add(Kit.Label(label, 11, false, 0.8));
        // The label stays in column 0 by default, and only the field is moved to column 1.
        TextBox box = Kit.Field(prompt, value, set);
        Grid.SetColumn(box, 1);
        grid.Children.Add(box);
        return grid;
    }

    /// <summary>The details card.</summary>
    static UIElement Details(SlateOverlayViewModel vm)
        => Kit.VStack(
            8,
            Row(L10n.Get("Production"), SlateOverlayViewModel.ProductionPrompt, vm.Production, t => vm.Production = t),
            Row(L10n.Get("Scene"), SlateOverlayViewModel.ScenePrompt, vm.Scene, t => vm.Scene = t),
            Row(L10n.Get("Roll"), SlateOverlayViewModel.RollPrompt, vm.Roll, t => vm.Roll = t),
            Row(L10n.Get("Note"), SlateOverlayViewModel.NotePrompt, vm.Note, t => vm.Note = t),
            Kit.Caption(vm.TakeText));

    /// <summary>The clapper card: the headline, then show, clap and hide.</summary>
    static UIElement Clapper(SlateOverlayViewModel vm)
    {
        // Show is the accent button, and its label and tooltip come from the view model.
        Button show = Kit.TextButton(vm.ShowLabel, vm.Show, accent: true, tip: vm.ShowHelp);
        // Disabled rather than hidden.
        Button clap = Kit.TextButton(L10n.Get("Clap"), vm.Clap, tip: vm.ClapHelp);
        // CanClap is read once per build, and the next Changed-driven rebuild recomputes it.
        clap.IsEnabled = vm.CanClap;
        Button hide = Kit.TextButton(L10n.Get("Hide"), vm.Hide);
        // CanHide follows the same rule, being read at build time and recomputed on rebuild.
        hide.IsEnabled = vm.CanHide;

        // The card's order is the headline in monospace, then the three buttons in a row, then the
        // caption.
        return Kit.VStack(
            8,
            Kit.Mono(vm.Headline, 13),
            Kit.HStack(8, show, clap, hide),
            Kit.Caption(vm.ClapperCaption));
    }

    /// <summary>The recording card: when a slate is shown on its own.</summary>
    static UIElement Recording(SlateOverlayViewModel vm)
        => Kit.VStack(
            8,
            Kit.Toggle(L10n.Get("Slate each recording"), vm.SlateEachRecording, on => vm.SlateEachRecording = on, tip: null),
            Kit.Toggle(L10n.Get("Slate each Take Review take"), vm.SlateEachTake, on => vm.SlateEachTake = on, tip: null),
            Kit.Toggle(L10n.Get("Upside-down tail slate"), vm.TailSlate, on => vm.TailSlate = on, tip: null),
            Kit.Caption(vm.RecordingCaption));
}
