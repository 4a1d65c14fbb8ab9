using PelvaLia.Core.State;
using PelvaLia.Core.Localization;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaLia.Core.Audio;

namespace PelvaLia.Core.ViewModels.Audio;

/// <summary>Library of short effects shown as tiles. Edits are saved through the Studio's
/// sports-audio settings; tapping a tile drives the pad player.</summary>
public sealed class SoundPadsViewModel : ObservableObject
{
    private readonly Studio _studio;
    private readonly ISoundPadPlayer _player;
    public SoundPadsViewModel(Studio studio, ISoundPadPlayer player) { _studio = studio; _player = player; }

    public SportsAudioSettings Settings => _studio.SportsAudio;
    public IReadOnlyList<SoundPad> VisiblePads => Settings.Pads.Where(p => !p.IsHidden).ToList();
    public string? Error { get; private set; }

    // Grid width derived from the panel, not a column-count control — flows up to 6 across and down to 3.
    public const int MinColumns = 3, MaxColumns = 6;
    public const double TileWidth = 84, Spacing = 8;
    public static int Columns(double innerWidth, double fontScale = 1.0)
    {
        double tile = TileWidth * fontScale;
        // Adding one Spacing to the width accounts for the last tile having no gap after it. For
        // example, 400 wide at scale 1 gives 408 / 92 = 4.43, so 4 columns. Narrow panels still
        // get 3 columns and wide ones stop at 6.
        return Math.Clamp((int)Math.Floor((innerWidth + Spacing) / (tile + Spacing)), MinColumns, MaxColumns);
    }

    public string Summary
    {
        get
        {
            var playing = VisiblePads.Where(p => _player.IsPlaying(p.Key)).Select(p => p.Name).ToList();
            return playing.Count > 0 ? L10n.Get("Playing %@", string.Join(", ", playing)) : L10n.Get("%lld pads ready", VisiblePads.Count);
        }
    }

    public string TileTooltip(SoundPad pad) => _player.IsPlaying(pad.Key) ? L10n.Get("Stop %@", pad.Name) : L10n.Get("Play %@ into the program", pad.Name);

    /// <summary>
    /// Toggle's result replaces Error, and a null result clears it. Summary is raised because the
    /// set of playing pads has changed.
    /// </summary>
    public void Tap(SoundPad pad) { Error = _player.Toggle(pad); OnPropertyChanged(nameof(Error)); OnPropertyChanged(nameof(Summary)); }

    /// <summary>
    /// A blank or all-whitespace title keeps the current name.
    /// </summary>
    public void Rename(SoundPad pad, string title) => Edit(pad, p => p.Name = title.Trim().Length > 0 ? title.Trim() : p.Name);
    public void SetLoop(SoundPad pad, bool loops) => Edit(pad, p => p.Loops = loops);
    public void SetCategory(SoundPad pad, SoundPadCategory c) => Edit(pad, p => p.Category = c);
    public void SetVolume(SoundPad pad, double volume) => Edit(pad, p => p.Volume = Math.Clamp(volume, 0, 1));
    public void Hide(SoundPad pad) => Edit(pad, p => p.IsHidden = true);
    public void Show(SoundPad pad) => Edit(pad, p => p.IsHidden = false);
    public void ResetBuiltIn(SoundPad pad)
    {
        var settings = Settings;
        var index = settings.Pads.FindIndex(p => p.Key == pad.Key);
        // Only built-in pads still in the list are reset. The default replaces the entry in its
        // own slot.
        if (index < 0 || !pad.IsBuiltIn) return;
        settings.Pads[index] = SoundPadLibrary.Reset(pad);
        _studio.SaveSportsAudio(settings);
        OnPropertyChanged(nameof(VisiblePads));
    }
    public SoundPad AddCustom(string title, string path)
    {
        var settings = Settings;
        var pad = new SoundPad { Name = title, Path = path, Category = SoundPadCategory.Custom };
        settings.Pads.Add(pad);
        _studio.SaveSportsAudio(settings);
        OnPropertyChanged(nameof(VisiblePads));
        return pad;
    }

    /// <summary>The file's own stem, cleaned enough to sit on a tile. Falls back to the raw stem when cleaning leaves nothing.</summary>
    public static string SuggestedTitle(string path) { var stem = SoundPadLibrary.StemOf(path); var cleaned = SoundPadLibrary.CleanTitle(stem); return cleaned.Length > 0 ? cleaned : stem; }

    /// <summary>Fold a sound into the library as a new tile. A blank (or all-whitespace) <paramref name="title"/> means "name it after the file".</summary>
    public SoundPad AddSound(string path, string title) => AddCustom(string.IsNullOrWhiteSpace(title) ? SuggestedTitle(path) : title.Trim(), path);

    /// <summary>Point a tile at a different file, keeping its grid slot, title and settings. Whatever it was playing stops first.</summary>
    public void ChangeSound(SoundPad pad, string path)
    {
        // The pad is stopped before its path changes, so the player is never left sounding the old
        // file.
        if (_player.IsPlaying(pad.Key)) _player.Toggle(pad);
        Edit(pad, p => { p.Path = path; p.Bookmark = null; });
    }

    /// <summary>Whether <see cref="ResetBuiltIn"/> would actually change anything. Custom pads have no default to return to.</summary>
    public static bool CanReset(SoundPad pad)
    {
        if (!pad.IsBuiltIn) return false;
        var fresh = SoundPadLibrary.Reset(pad);
        // IsHidden is not compared, so a hidden built-in with default values still reports nothing
        // to reset.
        return fresh.Name != pad.Name || fresh.Volume != pad.Volume
            || fresh.Loops != pad.Loops || fresh.Path != pad.Path || fresh.Category != pad.Category;
    }

    /// <summary>The short word an Edit window's Category picker shows — kept next to <see cref="SetCategory"/> so the names live in one place rather than the view's code-behind.</summary>
    public static string CategoryName(SoundPadCategory c) => L10n.Get(c switch
    {
        SoundPadCategory.Crowd => "Crowd",
        SoundPadCategory.Applause => "Applause",
        SoundPadCategory.Roar => "Roar",
        SoundPadCategory.Horn => "Horn",
        SoundPadCategory.Call => "Call",
        _ => "Custom",
    });

    public void Remove(SoundPad pad)
    {
        if (pad.IsBuiltIn) return; // built-ins stay, hidden if unwanted
        var settings = Settings;
        settings.Pads.RemoveAll(p => p.Key == pad.Key);
        _studio.SaveSportsAudio(settings);
        OnPropertyChanged(nameof(VisiblePads));
    }

    public void Move(SoundPad pad, int delta)
    {
        var settings = Settings;
        var index = settings.Pads.FindIndex(p => p.Key == pad.Key);
        var target = index + delta;
        // Indexes count every pad, hidden ones included. So a step of 1 can swap with a hidden
        // neighbour and leave the visible grid looking unchanged. An unknown pad or an
        // out-of-range target does nothing.
        if (index < 0 || target < 0 || target >= settings.Pads.Count) return;
        (settings.Pads[index], settings.Pads[target]) = (settings.Pads[target], settings.Pads[index]);
        _studio.SaveSportsAudio(settings);
        OnPropertyChanged(nameof(VisiblePads));
    }

    /// <summary>
    /// Pads are matched by Key, so a stale copy of a pad still edits the stored entry. A key that
    /// is no longer present is silently ignored. Every edit saves the whole sports-audio settings.
    /// </summary>
    private void Edit(SoundPad pad, Action<SoundPad> change)
    {
        var settings = Settings;
        var target = settings.Pads.FirstOrDefault(p => p.Key == pad.Key);
        if (target is null) return;
        change(target);
        _studio.SaveSportsAudio(settings);
        OnPropertyChanged(nameof(VisiblePads));
    }

    public void SetDucking(Action<SportsAudioSettings> change)
    {
        var settings = Settings;
        change(settings);
        // Clamping runs after the caller's change, so any value the caller sets is pulled back
        // into range before saving. For example, a duck depth of -40 dB is saved as -30.
        settings.DuckDepthDB = Math.Clamp(settings.DuckDepthDB, -30, 0);
        settings.ThresholdDB = Math.Clamp(settings.ThresholdDB, -70, -10);
        settings.AttackSeconds = Math.Clamp(settings.AttackSeconds, 0.01, 2);
        settings.HoldSeconds = Math.Clamp(settings.HoldSeconds, 0, 5);
        settings.ReleaseSeconds = Math.Clamp(settings.ReleaseSeconds, 0.05, 6);
        settings.PadResponseSeconds = Math.Clamp(settings.PadResponseSeconds, 0.08, 1);
        _studio.SaveSportsAudio(settings);
        OnPropertyChanged(nameof(Settings));
    }
}
