using PelvaLia.Core.Audio;
using PelvaLia.Core.AutoSwitcher;
using PelvaLia.Core.Localization;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.Creators;

/// <summary>What auto-switch does with a person it hears speaking, one
/// opinion per input - not a single on/off, because what someone is doing
/// is not the same question as where a speaker is.</summary>
public sealed class TalkerFollowViewModel
{
    private readonly Studio _studio;
    public TalkerFollowViewModel(Studio studio) => _studio = studio;

    public bool Enabled
    {
        get => _studio.Settings.TalkerFollowEnabled;
        set { _studio.Settings.TalkerFollowEnabled = value; _studio.SettingsChanged(); }
    }

    /// <summary>
    /// Null when there is no audio engine or no selected device, which leaves the input list empty.
    /// </summary>
    private string? Device => _studio.AudioEngine?.SelectedName;

    private NamedInputSet? Set =>
        Device is { } dev ? _studio.NamedInputs(dev) : null;

    public IReadOnlyList<NamedInput> Inputs => Set?.Sorted.ToList() ?? new();

    public string EmptyText => L10n.Get(
        "Talker Follow works with a mixing desk that sends each microphone as its own channel. Name the inputs in the Audio Mixer first.");

    /// <summary>"None" plus one choice per full-line shot and per stage zone
    /// of every camera the machine knows, named the way the dock names them -
    /// "International Speaker", not "zone 5".</summary>
    public IReadOnlyList<TalkerShotChoice> ShotChoices
    {
        get
        {
            // None stays at index 0; ShotOf falls back to that position.
            var list = new List<TalkerShotChoice>
            {
                new(L10n.Get("None"), null),
            };
            foreach (var cam in _studio.Cameras)
            {
                // A null zone means the camera's full frame.
                list.Add(new(cam.DisplayName, new(cam.Id, null)));
                // Without zone names a camera offers only its full frame.
                foreach (var (zone, name) in _studio.StageZoneNames?.Invoke(cam.Id)
                    ?? Array.Empty<(Guid, string)>())
                    list.Add(new($"{cam.DisplayName} › {name}", new(cam.Id, zone)));
            }
            return list;
        }
    }

    /// <summary>Which listed choice is this input's, or the first one - None -
    /// when it has no shot or its shot no longer exists.</summary>
    public TalkerShotChoice ShotOf(NamedInput input) =>
        ShotChoices.FirstOrDefault(c => c.Shot == TalkerShot.Of(input)) ?? ShotChoices[0];

    public static IReadOnlyList<TalkerPriority> Priorities { get; } =
        [TalkerPriority.Follow, TalkerPriority.Prefer, TalkerPriority.Off];

    public static string Title(TalkerPriority p) => p switch
    {
        TalkerPriority.Follow => L10n.Get("Cut to them"),
        TalkerPriority.Prefer => L10n.Get("Prefer their shot"),
        _ => L10n.Get("Ignore"),
    };

    private void Edit(Guid inputId, Action<NamedInput> change)
    {
        // With no device, or an input id that is not in the set, nothing changes and nothing is
        // saved.
        if (Device is not { } device || Set is not { } set) return;
        var input = set.Inputs.FirstOrDefault(i => i.Id == inputId);
        if (input is null) return;
        change(input);
        // The whole set is written back under the device name, then the change is announced.
        _studio.Settings.NamedInputsByDevice[device] = set.ToJson();
        _studio.SettingsChanged();
    }

    /// <summary>
    /// Follow is only a default: an input that already stores a priority, even Off, keeps it.
    /// </summary>
    public void SetShot(Guid inputId, TalkerShot? shot) => Edit(inputId, i =>
    {
        TalkerShot.Set(i, shot);
        // A new shot should do something; picking None leaves that to the
        // person rather than guessing.
        if (shot is not null && i.Extra?.ContainsKey("talkerPriority") != true)
            TalkerShot.SetPriority(i, TalkerPriority.Follow);
    });

    public void SetPriority(Guid inputId, TalkerPriority p) =>
        Edit(inputId, i => TalkerShot.SetPriority(i, p));

    /// <summary>
    /// False whenever Talker Follow is not running.
    /// </summary>
    public bool IsTalking(Guid inputId) => _studio.TalkerFollow?.TalkingInputIds.Contains(inputId) ?? false;

    public string Summary
    {
        get
        {
            if (!Enabled) return L10n.Get("Off");
            // An input whose priority is Off is not counted, even when it has a shot.
            var withShot = Inputs.Count(i => TalkerShot.Of(i) is not null
                && TalkerShot.PriorityOf(i) != TalkerPriority.Off);
            // Someone on air takes precedence over the count.
            var on = _studio.TalkerFollow?.OnAirName;
            if (on is not null) return L10n.Get("Following %@", on);
            return withShot == 0
                ? L10n.Get("Nobody has a shot yet")
                : L10n.Get("%lld people with a shot", (long)withShot);
        }
    }
}

/// <summary>One row of the shot picker: a full frame of this camera, or one
/// of its stage zones - the same list the scene uses, named the way the dock
/// names them.</summary>
public sealed record TalkerShotChoice(string Title, TalkerShot? Shot);
