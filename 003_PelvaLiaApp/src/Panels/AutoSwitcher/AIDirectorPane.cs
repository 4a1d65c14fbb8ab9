/*
 * Shows the AI Director drawer, built from the AppHost services when they exist and otherwise as a
 * one-line notice. The body is a RecordingUi.Section whose Build delegate runs again on Refresh.
 * That happens when the view model raises Changed, posted to this control's dispatcher queue, and
 * after local actions such as sending, picking a model or reloading skills. Text typed into the
 * composer and the key box is held in fields, so a rebuild keeps it. A module initializer
 * registers the drawer and two router routes.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Panels.Recording;
using PelvaLia.App.Shell;
using PelvaLia.Core.AutoSwitcher;
using PelvaLia.Core.Localization;
using PelvaLia.Core.ViewModels.AutoSwitcher;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.AutoSwitcher;

/// <summary>
/// The AI Director drawer over <see cref="AIDirectorViewModel"/>: the key it needs, the session
/// line, the conversation with its composer, and the setup (model, standing instructions, skills).
/// </summary>
public sealed class AIDirectorPane : UserControl
{
    /// <summary>The tray surface this pane is registered under.</summary>
    internal static readonly TraySurface Surface = new(TraySurfaceKind.Panel, "aiDirector");

    /// <summary>
    /// Null when the host services were missing. Build is wired to the body only when this is set,
    /// which is why Build dereferences it with !.
    /// </summary>
    private readonly AIDirectorViewModel? _vm;
    private readonly RecordingUi.Section _body;
    /// <summary>
    /// Each Build makes a fresh composer seeded from this field, so unsent text survives rebuilds.
    /// </summary>
    private string _draft = "";
    /// <summary>
    /// Filled as the password changes and read only when Save is pressed.
    /// </summary>
    private string _keyDraft = "";

    public AIDirectorPane(ShellViewModel shell)
    {
        // The director is made when the studio host starts its control server; before that, or
        // without one, the pane says so.
        if (AppHost.Instance?.Services is not { Director: { } director, ControlSessions: { } sessions })
        {
            Content = new Border { Padding = new Thickness(16),
                Child = Kit.Caption(L10n.Get("The AI Director starts with the studio's control server.")) };
            // Keeps _body assigned on the early-return path; this section is not placed in the
            // content.
            _body = new RecordingUi.Section(() => null);
            return;
        }
        _vm = new AIDirectorViewModel(director, sessions, shell.Studio.Dispatcher, AIDirector.SkillsFolder(shell.Studio.Paths));
        _body = new RecordingUi.Section(Build);
        var stack = Kit.VStack(12, Kit.Label(_vm.Title, 15, bold: true), _body);
        stack.Padding = new Thickness(16);
        Content = RecordingUi.Scroll(stack);

        // The queue is captured here so that each Changed refresh is posted to this control's
        // dispatcher.
        var queue = DispatcherQueue;
        Action onChanged = () => RecordingUi.Post(queue, _body.Refresh);
        _vm.Changed += onChanged;
        // Unload removes the same delegate instance and disposes the view model, so the handler
        // does not outlive the control.
        Unloaded += (_, _) => { _vm.Changed -= onChanged; _vm.Dispose(); };
    }

    private UIElement Build()
    {
        var vm = _vm!;
        var root = Kit.VStack(12);

        if (vm.NeedsApiKey)
        {
            var key = new PasswordBox { PlaceholderText = vm.KeyPlaceholder, Width = 320 };
            key.PasswordChanged += (_, _) => _keyDraft = key.Password;
            root.Children.Add(Kit.HStack(8, key,
                Kit.TextButton(vm.SaveLabel, () => vm.SaveApiKey(_keyDraft), accent: true)));
        }

        // The session and its end button.
        var session = Kit.HStack(8, Kit.Caption(vm.SessionLine, 11, 0.9));
        if (vm.HasActiveSession) session.Children.Add(Kit.TextButton(vm.EndLabel, vm.EndSession));
        root.Children.Add(session);

        // The conversation.
        var transcript = Kit.VStack(6);
        // An empty transcript shows a placeholder line. A turn whose style is none of the three
        // listed is shown in warning colour.
        if (vm.Transcript.Count == 0) transcript.Children.Add(Kit.Caption(vm.EmptyTranscriptText));
        foreach (var turn in vm.Transcript)
            transcript.Children.Add(turn.Style switch
            {
                AIDirectorViewModel.TurnStyle.Operator => Kit.Label(turn.Text, 12, bold: true),
                AIDirectorViewModel.TurnStyle.Director => Kit.Label(turn.Text, 12),
                AIDirectorViewModel.TurnStyle.Action => Kit.Mono(turn.Text),
                _ => RecordingUi.Colored(turn.Text, "WarningBrush"),
            });
        if (vm.IsWorking) transcript.Children.Add(Kit.Caption(vm.WorkingText));
        root.Children.Add(transcript);

        var composer = Kit.Field(vm.ComposerPlaceholder, _draft, t => _draft = t, 320);
        root.Children.Add(Kit.HStack(8, composer, Kit.IconButton("\uE724", vm.SendTooltip, async () =>
        {
            // Only text that passes CanSend is sent. The draft is cleared and the body rebuilt
            // before the await, so the composer is already empty while the reply is pending.
            if (!vm.CanSend(_draft)) return;
            var text = _draft;
            _draft = "";
            _body.Refresh();
            await vm.SendAsync(text);
        })));

        // Setup: the model, the standing instructions and the skills.
        var model = Kit.Row(vm.ModelLabel, Kit.Combo(AIDirectorViewModel.Models, vm.Model, AIDirectorViewModel.ModelName,
            m => { vm.Model = m; _body.Refresh(); }));
        var brief = Kit.Field("", vm.Brief, t => vm.Brief = t, 0, multiline: true);
        var skills = Kit.VStack(4);
        if (vm.Skills.Count == 0) skills.Children.Add(Kit.Caption(vm.NoSkillsText));
        foreach (var skill in vm.Skills)
            skills.Children.Add(Kit.VStack(0, Kit.Label(skill.Name, 12, bold: true), Kit.Caption(skill.Summary, 11)));
        skills.Children.Add(Kit.HStack(8,
            Kit.TextButton(vm.ReloadLabel, () => { vm.ReloadSkills(); _body.Refresh(); }),
            Kit.TextButton(vm.OpenFolderLabel, () =>
            {
                // The folder is created first so that there is a folder to reveal even before any
                // skill exists.
                Directory.CreateDirectory(vm.SkillsFolder);
                RecordingUi.Reveal(vm.SkillsFolder);
            })));
        root.Children.Add(RecordingUi.Group(vm.SetupLabel,
            model, Kit.Caption(vm.ModelNote, 10),
            Kit.Caption(vm.BriefLabel, 11, 0.9), brief,
            Kit.Caption(vm.SkillsLabel, 11, 0.9), skills));
        return root;
    }

    /// <summary>Registers the drawer and the two menu items that open it.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Register()
    {
        // The pane factory receives the shell when the drawer is opened. The two routes wait for
        // ShellSlots because they use shell.Router and shell.Tray.
        TrayPanelRegistry.Register(Surface.Id, shell => new AIDirectorPane(shell), "AI Director");
        ShellSlots.WhenReady(shell =>
        {
            shell.Router.Register("live.autoSwitcher.aiDirector", () => shell.Tray.Present(Surface));
            shell.Router.Register("setup.aiDirector", () => shell.Tray.Present(Surface));
        });
    }
}
