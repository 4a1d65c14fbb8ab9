using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaLia.Core.AutoSwitcher;
using PelvaLia.Core.Control;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Platform;

namespace PelvaLia.Core.ViewModels.AutoSwitcher;

/// <summary>The AI Director's drawer (MEDIA-015): the chat the operator talks to in plain
/// words, the standing instructions, the skills the church has written down, the model, and
/// which session is allowed to drive the program output.</summary>
public sealed class AIDirectorViewModel : IDisposable
{
    private readonly AIDirector _director;
    private readonly ControlSessions _sessions;
    private readonly IDispatcher _dispatcher;

    /// <summary>
    /// Subscribes to the director's Changed event, so Dispose must run to detach this view model
    /// from the director. Skills are loaded once here and again only through ReloadSkills.
    /// </summary>
    public AIDirectorViewModel(AIDirector director, ControlSessions sessions, IDispatcher dispatcher, string skillsFolder)
    {
        _director = director;
        _sessions = sessions;
        _dispatcher = dispatcher;
        SkillsFolder = skillsFolder;
        _director.Changed += OnDirectorChanged;
        ReloadSkills();
    }

    public event Action? Changed;

    /// <summary>
    /// The director's Changed is reposted through the dispatcher, so listeners get it through Post
    /// and not on whatever thread the director raised it from.
    /// </summary>
    private void OnDirectorChanged() => _dispatcher.Post(() => Changed?.Invoke());

    public void Dispose() => _director.Changed -= OnDirectorChanged;

    // Text ----------------------------------------------------------------------------------

    public string Title => L10n.Get("AI Director");
    public string SetupLabel => L10n.Get("Setup");
    public string SetupTooltip =>
        L10n.Get("Model, standing instructions, and skills");

    /// <summary>
    /// With no sessions object this reads as no active session.
    /// </summary>
    public bool HasActiveSession => _sessions?.HasActiveSession ?? false;

    public string SessionLine
    {
        get
        {
            var grant = _sessions?.Grant;
            // An expired grant counts the same as no grant. If a grant exists, _sessions was not
            // null, so the null-forgiving access is sound.
            if (grant is null || grant.IsExpired(_sessions!.Now))
                return _sessions?.IsArmed == true
                    ? L10n.Get("AI Control armed — the next instruction starts a session")
                    : L10n.Get("No session — your first instruction will ask for approval");

            // Clamped at zero and truncated to whole seconds. For example, 5400 s gives "1h 30m
            // left" and 3599 s gives "59m left". Under a minute shows "0m left".
            var remaining = Math.Max(0, (int)grant.Remaining(_sessions.Now).TotalSeconds);
            var hours = remaining / 3600;
            var minutes = (remaining % 3600) / 60;
            var time = hours > 0 ? L10n.Get("%lldh %lldm left", hours, minutes) : L10n.Get("%lldm left", minutes);
            return L10n.Get("Session %@ · on-air %@", time,
                grant.AllowsOnAir ? L10n.Get("allowed") : L10n.Get("blocked"));
        }
    }

    public string EndLabel => L10n.Get("End");

    /// <summary>
    /// Changed is raised directly on the caller's thread, not through the dispatcher. It is raised
    /// even when there are no sessions to end.
    /// </summary>
    public void EndSession()
    {
        _sessions?.EndSessionNow("the operator ended it");
        Changed?.Invoke();
    }

    public static string ModelName(DirectorModel m) => DirectorModelInfo.Display(m);

    public string ModelLabel => L10n.Get("Model");
    public string ModelDisplay => DirectorModelInfo.Display(_director.Model);
    public string ModelNote => L10n.Get(DirectorModelInfo.Note(_director.Model));
    public string ModelChipTooltip =>
        L10n.Get("The model answering. Change it under Setup.");

    public DirectorModel Model
    {
        get => _director.Model;
        set => _director.Model = value;
    }

    public string BriefLabel => L10n.Get("Standing instructions — the director follows these on every request");

    public string Brief
    {
        get => _director.Brief;
        set => _director.Brief = value;
    }

    public string SkillsLabel => L10n.Get("Skills — what this church has written down for the director");
    public string ReloadLabel => L10n.Get("Reload");
    public string OpenFolderLabel => L10n.Get("Open Folder");
    public string NoSkillsText => L10n.Get(
        "No skills yet. Drop a markdown file in the folder — first “# Heading” is its name, the next line is the description the director sees.");
    public string SkillsFolder { get; }

    public IReadOnlyList<DirectorSkill> Skills => _director.Skills;

    public void ReloadSkills() => _director.ReloadSkills(SkillsFolder);

    /// <summary>One row of the conversation — the operator's words, the director's readback,
    /// and the log of what it did (MEDIA-016). Deliberately plain strings: the page templates
    /// them, no conversion machinery, no colours chosen in code.</summary>
    public sealed record TurnRow(Guid Id, TurnStyle Style, string Text);
    public enum TurnStyle { Operator, Director, Action, Failure }

    /// <summary>
    /// A new list is built on every read. Any speaker other than the three named ones shows as
    /// Failure.
    /// </summary>
    public IReadOnlyList<TurnRow> Transcript => _director.Transcript
        .Select(t => new TurnRow(
            t.Id,
            t.Speaker switch
            {
                DirectorSpeaker.Operator => TurnStyle.Operator,
                DirectorSpeaker.Director => TurnStyle.Director,
                DirectorSpeaker.Action => TurnStyle.Action,
                _ => TurnStyle.Failure,
            },
            t.Text))
        .ToList();

    public string EmptyTranscriptText => L10n.Get(
        "Tell the director what you want. It can see every camera, the AutoSwitcher, and what is on the program output — and it will ask before doing anything you have not allowed.");

    public string WorkingText => L10n.Get("Directing…");
    public bool IsWorking => _director.IsWorking;

    /// <summary>The text of the latest turn the operator did not write, if there is one.</summary>
    public static string? LatestReply(AIDirector director) =>
        director.Transcript.LastOrDefault(t => t.Speaker != DirectorSpeaker.Operator)?.Text;

    /// <summary>“Needs your API key” (AI-012) — until there is one, the drawer asks for it
    /// before offering to do anything.</summary>
    public bool NeedsApiKey => !_director.HasApiKey;

    public string KeyPlaceholder => L10n.Get("Anthropic API key (stored in your Windows credential vault)");

    public string SaveLabel => L10n.Get("Save");

    /// <summary>
    /// Whitespace-only drafts are refused. The draft must not be null.
    /// </summary>
    public static bool CanSaveKey(string draft) => draft.Trim().Length > 0;

    /// <summary>
    /// The trimmed key is stored. A blank draft returns without raising Changed.
    /// </summary>
    public void SaveApiKey(string draft)
    {
        if (!CanSaveKey(draft)) return;
        _director.ApiKey = draft.Trim();
        Changed?.Invoke();
    }

    public string ComposerPlaceholder => L10n.Get("Tell the director…");
    public string SendTooltip => L10n.Get("Send this instruction to the director");

    /// <summary>Send is disabled while a run is in flight, and on blank text — no inert button.</summary>
    public bool CanSend(string draft) => draft.Trim().Length > 0 && !_director.IsWorking;

    /// <summary>
    /// The check uses the trimmed text, but the untrimmed draft is what gets sent. When sending is
    /// not allowed, this returns a completed task, so callers can always await it.
    /// </summary>
    public Task SendAsync(string draft)
        => CanSend(draft) ? _director.InstructAsync(draft) : Task.CompletedTask;

    public static IReadOnlyList<DirectorModel> Models { get; } =
    [
        DirectorModel.Opus5, DirectorModel.Sonnet5, DirectorModel.Haiku45,
    ];
}
