using System.Globalization;
using PelvaLia.Core.Audio;
using PelvaLia.Core.Localization;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.Audio;

/// <summary>
/// One input's voice node, which sits between the input and its gate.
///
/// It is not part of the baseline. It is one person's adjustment laid over it.
///
/// The node is always present, because only the operator decides whether a voice is
/// in use. Nobody assigned is a normal state: nothing is added to the sound.
/// </summary>
public sealed class VoicePersonViewModel
{
    private readonly Studio _studio;
    private readonly AudioRowViewModel _row;

    public VoicePersonViewModel(Studio studio, AudioRowViewModel row)
    {
        _studio = studio;
        _row = row;
    }

    /// <summary>The key the desk keeps this input's voice under — the same key as the settings.</summary>
    public string SourceKey => _row.Kind switch
    {
        AudioRowKind.HardwareInput => "main",
        AudioRowKind.NamedInput => "input:" + _row.Key,
        _ => _row.Key,
    };

    public string RowName => _row.Name;

    // ---- The saved voices -------------------------------------------------

    /// <summary>
    /// The voices saved with the desk, sorted by name, so one can be put onto this input.
    /// </summary>
    public IReadOnlyList<VoiceAdjustment> Voices =>
        VoiceAdjustment.ReadAll(_studio.Settings).Values
            .OrderBy(v => v.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    /// <summary>The voice on this input right now, or null when nobody is set.</summary>
    public VoiceAdjustment? Voice
    {
        get
        {
            // Each read goes back to the settings, so an assignment or deletion made elsewhere
            // shows on the next access without any state cached here.
            if (!_studio.Settings.VoiceBySource.TryGetValue(SourceKey, out string? name)) return null;

            var all = VoiceAdjustment.ReadAll(_studio.Settings);
            // A name still recorded against this source with no saved voice under it, such as
            // after that voice was deleted, reads as nobody set.
            return all.TryGetValue(name.ToUpperInvariant(), out VoiceAdjustment? v) ? v : null;
        }
    }

    /// <summary>
    /// Follows Voice, so it turns false as soon as the assigned name stops matching a saved voice.
    /// </summary>
    public bool IsAssigned => Voice is not null;

    /// <summary>The person's name when set, or the generic "Voice adjustment" when not.</summary>
    public string NodeTitle => Voice?.Name ?? L10n.Get("Voice adjustment");

    /// <summary>Compact-row title — who's on, or just 'Voice' when nobody's set.</summary>
    public string NodeCondensedTitle => Voice?.Name ?? L10n.Get("Voice");

    /// <summary>The summary underneath — how many modifications the person carries.</summary>
    public string NodeDetail => Voice is null ? L10n.Get("none set") : ModsText(Voice.ModificationCount);

    /// <summary>Compact-row summary: "+N" modifications when assigned, "none set" when not.</summary>
    public string NodeCondensedDetail => Voice is null
        ? L10n.Get("none set")
        : ("+" + Voice.ModificationCount.ToString(CultureInfo.InvariantCulture));
    /// <summary>
    /// Only exactly one gets the singular wording; zero falls to the plural form.
    /// </summary>
    private static string ModsText(int n) => n == 1 ? L10n.Get("+1 mod") : L10n.Get("+%lld mods", n);

    public string NodeTooltip => Voice is null
        ? L10n.Get("No voice adjustment profile is set for this input. A voice adjustment is a small set of changes saved under a person's name — a bit more brightness for one speaker, a bit less hiss on an S for another. Click here to save one for somebody, or to put an existing one on this input. The input keeps working perfectly well with nobody assigned.")
        : L10n.Get("%@ is on this input. What you see here is only what THEY change: everything else still follows the input's own baseline, so improving the room later improves them too. Click to adjust their changes.", Voice.Name);

    public string Header => Voice is null
        ? L10n.Get("WHO'S ON %@", _row.Name.ToUpperInvariant())
        : L10n.Get("%@ — ON %@", Voice.Name.ToUpperInvariant(), _row.Name.ToUpperInvariant());

    public string Subline => IsAssigned
        ? L10n.Get("Their adjustment only, laid over the baseline.")
        : L10n.Get("Nobody is assigned to this input yet.");

    // ---- What this person changes ----------------------------------------

    public IReadOnlyList<VoiceAxisLine> Lines
    {
        get
        {
            // Always signed with one decimal: 1.5 reads "+1.5 dB" and -2 reads "-2.0 dB".
            static string Amount(double x) => x.ToString("+0.0;-0.0", CultureInfo.InvariantCulture) + " dB";

            // Only non-zero axes are listed, in a fixed order. A voice with every axis at zero
            // yields an empty list, which is the case NoChangeText covers.
            if (Voice is not VoiceAdjustment v) return Array.Empty<VoiceAxisLine>();

            var rows = new List<VoiceAxisLine>();
            if (v.Brightness != 0) rows.Add(new(L10n.Get("Brightness"), Amount(v.Brightness), L10n.Get("over the baseline")));
            if (v.Depth != 0) rows.Add(new(L10n.Get("Depth"), Amount(v.Depth), L10n.Get("moves the low cut")));
            if (v.Gain != 0) rows.Add(new(L10n.Get("Level"), Amount(v.Gain), L10n.Get("over the baseline")));
            if (v.SibilanceControl != 0) rows.Add(new(L10n.Get("Sibilance"), Amount(v.SibilanceControl), L10n.Get("extra de-essing")));
            if (v.Evenness != 0) rows.Add(new(L10n.Get("Evenness"), Amount(v.Evenness), L10n.Get("more compression")));
            return rows;
        }
    }

    public string NoChangeText => L10n.Get("They change nothing yet — everything follows the baseline. Edit the voice to give them an adjustment.");

    public string FollowNote
    {
        get
        {
            // With nobody assigned the note is empty rather than a sentence about the baseline.
            if (Voice is not VoiceAdjustment v) return "";

            // This is the exact complement of Lines: each axis lands in one list or the other,
            // never both.
            var rest = new List<string>();
            if (v.Brightness == 0) rest.Add(L10n.Get("Brightness"));
            if (v.Depth == 0) rest.Add(L10n.Get("Depth"));
            if (v.Gain == 0) rest.Add(L10n.Get("Level"));
            if (v.SibilanceControl == 0) rest.Add(L10n.Get("Sibilance"));
            if (v.Evenness == 0) rest.Add(L10n.Get("Evenness"));

            // With Depth and Sibilance at zero this reads "Depth and Sibilance follow the
            // baseline…". Three or more names come out as "Depth, Level, and Evenness".
            return rest.Count == 0
                ? L10n.Get("They change every part of the baseline.")
                : L10n.Get("%@ follow the baseline. Change the baseline and they change with it.", JoinList(rest));
        }
    }

    /// <summary>"a, b and c". Drops the comma when there are only two.</summary>
    public static string JoinList(IReadOnlyList<string> items) => items.Count switch
    {
        0 => "",
        1 => items[0],
        2 => $"{items[0]} {L10n.Get("and")} {items[1]}",
        _ => string.Join(", ", items.Take(items.Count - 1)) + ", " + L10n.Get("and") + " " + items[^1],
    };

    public string NoVoicesText => L10n.Get("No voices saved yet. Save one for a person and it can be put on this input, or asked for by name from a song.");

    public string PickLabel => L10n.Get("Put someone on this input:");
    public string SaveLabel => IsAssigned ? L10n.Get("Adjust %@", Voice!.Name) : L10n.Get("Save a voice for someone");
    public string SaveTooltip => IsAssigned
        ? L10n.Get("Open this person's saved changes and adjust them. Anything you do not set here keeps following the input's own baseline, so fixing the room later fixes it for them too.")
        : L10n.Get("A voice is a small set of changes saved under a person's name — a bit more brightness for one speaker, a bit less sibilance for another. Save one here and it goes straight onto this input, so the next time they speak the desk already knows them. A song can also ask for them by name.");
    public string TakeOffTooltip => L10n.Get("Leaves the baseline exactly as it is.");

    /// <summary>
    /// Assignments go by the voice's name, keyed by SourceKey, so every hardware-input row shares
    /// the one "main" assignment.
    /// </summary>
    public void Assign(string name) => _studio.SetVoiceForSource(SourceKey, name);
    public void TakeOff() => _studio.SetVoiceForSource(SourceKey, null);

    public void Save(VoiceAdjustment voice)
    {
        // The first time somebody is saved it is reasonable to assume the operator
        // wants them on this input — they are usually saving a voice with the
        // microphone they are in front of — and the alternative, saving them and
        // then not being able to tell whether it did anything, is worse.
        bool isNew = !VoiceAdjustment.ReadAll(_studio.Settings).ContainsKey(voice.Id);
        // The existence check has to run before this save. Afterwards the voice would always be
        // found, and it would never be put on the input.
        _studio.SaveVoiceAdjustment(voice);
        // Only a first save assigns. Re-saving an existing voice leaves this input's assignment
        // untouched.
        if (isNew) Assign(voice.Name);
    }

    public void Delete(string name) => _studio.DeleteVoiceAdjustment(name);
}
