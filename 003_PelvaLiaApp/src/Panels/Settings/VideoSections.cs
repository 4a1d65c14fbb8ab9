namespace PelvaLia.App.Panels.Settings;

using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.Core.Localization;                         // L10n
using PelvaLia.Core.Settings;                             // ControlLevel
using PelvaLia.Core.ViewModels.Shell;                     // ShellViewModel
using Core.ViewModels.SettingsViews;                        // VideoSectionsViewModel & the data records
using K = Panels.Overlays.Kit;
using Ptz;                                                  // PtzControlSettingsSection
using Recording;                                            // RecordingUi.Group / .Section / .Post

/// <summary>
/// The Video pane's visual sections, composed from the toolkit and hosted by the shared
/// <see cref="VideoSettingsHub"/>: the computer-controlled camera and the generic
/// <see cref="VideoSection"/> renderer for the data-only sections.
///
/// <para>The data lives in <see cref="VideoSectionsViewModel"/>.</para>
/// </summary>
internal static class VideoSections
{
    /// <summary>
    /// Runs once when the assembly loads, so every section is registered with the hub before any
    /// pane can ask for it.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        VideoSettingsHub.Add(new("ptz", 30, ControlLevel.Full,
            shell => new PtzControlSettingsSection(shell)));

        VideoSettingsHub.Add(new("frameIntelligence", 200, ControlLevel.Basic,
            shell => Build(shell, vm => vm.FrameIntelligence())));
        VideoSettingsHub.Add(new("virtualPtz", 210, ControlLevel.Basic,
            shell => Build(shell, vm => vm.VirtualPtz())));

        // Effect timings isn't one section but many. Rebuilt when the user's level changes,
        // because levels decide which sliders a module contributes.
        VideoSettingsHub.Add(new("effectTimings", 220, ControlLevel.Basic,
            shell => EffectTimings(shell)));
    }

    /// <summary>
    /// A new view model per call. The level is passed as a delegate, so each read sees the level
    /// current at that moment, not at construction.
    /// </summary>
    private static VideoSectionsViewModel Vm(ShellViewModel shell) =>
        new(shell.Studio, () => shell.Level.Effective, shell.ModuleUnlocked);

    /// <summary>One generic section, built when its pane opens.</summary>
    private static UIElement Build(ShellViewModel shell, System.Func<VideoSectionsViewModel, VideoSection> pick) =>
        new RecordingUi.Section(() => pick(Vm(shell)) is { } section ? Render(shell, section) : null);

    /// <summary>Effect timings are one tool over everything Video contributes; regrouped when the
    /// user's level changes, since levels decide which sliders a module contributes.</summary>
    private static UIElement EffectTimings(ShellViewModel shell)
    {
        var stack = K.VStack(18);
        void Refresh()
        {
            // Clearing first keeps a rebuild from appending a second copy of every section.
            stack.Children.Clear();
            foreach (var section in Vm(shell).EffectTimings()) stack.Children.Add(Render(shell, section));
        }
        Refresh();
        // The refresh is posted to the stack's own dispatcher queue, so the rebuild runs on the
        // thread that owns the stack whichever thread raised the level change.
        System.Action onLevelChanged = () => RecordingUi.Post(stack.DispatcherQueue, Refresh);
        shell.Level.Changed += onLevelChanged;
        // Unsubscribing on Unloaded keeps the shell's event from holding this stack and rebuilding
        // it after it leaves the tree.
        stack.Unloaded += (_, _) => shell.Level.Changed -= onLevelChanged;
        return stack;
    }

    /// <summary>A section's shape, in our chrome: title, optional intro, then interleaved
    /// captions and level-gated settings.</summary>
    private static UIElement Render(ShellViewModel shell, VideoSection section)
    {
        var stack = K.VStack(8);
        if (section.Intro is not null) stack.Children.Add(K.Caption(section.Intro));

        if (section.Locked && section.Items.Count == 0)
        {
            stack.Children.Add(K.Caption(L10n.Get("This feature is part of a Feature Pack."), 11, 0.8));
            stack.Children.Add(K.TextButton(L10n.Get("Feature Packs"),
                () => shell.Tray.Present(TraySurface.Settings("modules"))));
        }

        // Unrecognised item types become an empty Border, so one unknown row does not stop the
        // rest rendering.
        foreach (var item in section.Items) stack.Children.Add(item switch
        {
            string text                        => K.Caption(text),
            SettingSlider slider               => Slider(slider),
            SettingToggle toggle               => ToggleRow(toggle),
            SettingChoice<AutoFrameResponsiveness> c => Choice(c),
            SettingChoice<int> c               => Choice(c),
            _                                  => new Border(),
        });

        var group = RecordingUi.Group(section.Title, stack);
        // Locked sections with settings stay visible but ignore input. Locked sections without
        // settings must stay hit-testable, or the Feature Packs button above could not be clicked.
        group.IsHitTestVisible = !section.Locked || section.Items.Count == 0;   // locked = visible, not editable
        if (section.Locked) group.Opacity = 0.5;
        return group;
    }

    // ─── row shapes ───

    private static UIElement Slider(SettingSlider s)
    {
        var value = K.Mono(s.Text(s.Value));
        var slider = new Slider { Minimum = s.Min, Maximum = s.Max, StepFrequency = s.Step, Value = s.Value, HorizontalAlignment = HorizontalAlignment.Stretch };
        slider.ValueChanged += (_, e) => { s.Set(e.NewValue); value.Text = s.Text(e.NewValue); };

        Grid header = new() { ColumnSpacing = 8 };
        header.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        header.Children.Add(K.Label(s.Title));
        // The value readout takes the auto-width right column, and the title fills the rest.
        Grid.SetColumn(value, 1); header.Children.Add(value);
        var stack = K.VStack(4, header, slider);
        if (s.Caption.Length > 0) stack.Children.Add(K.Caption(s.Caption));
        return stack;
    }

    private static UIElement ToggleRow(SettingToggle t)
    {
        var toggle = K.Toggle(t.Title, t.Get(), t.Set, t.Help);
        return t.Help is null ? toggle : K.VStack(2, toggle, K.Caption(t.Help));
    }

    private static UIElement Choice<T>(SettingChoice<T> c) where T : notnull
    {
        var stack = K.VStack(4, K.Segmented(c.Items, c.Get(), c.Name, c.Set));
        // Inserted at index 0 so the label sits above the segmented control.
        if (c.Title.Length > 0) stack.Children.Insert(0, K.Label(c.Title));
        if (c.Caption.Length > 0) stack.Children.Add(K.Caption(c.Caption));
        return stack;
    }
}
