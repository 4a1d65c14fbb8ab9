using System.Security.Cryptography;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaLia.Core.Settings;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.Shell;

/// <summary>
/// The single source of truth for the Control Level. UI that depends on the level reads
/// <see cref="Effective"/>; the saved value lives in the studio settings.
/// </summary>
public sealed partial class ControlLevelService : ObservableObject
{
    private readonly Studio _studio;

    public ControlLevelService(Studio studio) => _studio = studio;

    /// <summary>The level the user chose and that was saved.</summary>
    public ControlLevel Saved => _studio.Settings.ControlLevel;

    /// <summary>Temporary preview level; cleared whenever the saved level is set.</summary>
    [ObservableProperty] private ControlLevel? _peek;

    /// <summary>What the UI should render right now: the higher of <see cref="Saved"/> and <see cref="Peek"/>.</summary>
    public ControlLevel Effective => (ControlLevel)Math.Max((int)Saved, (int)(Peek ?? ControlLevel.Basic));

    /// <summary>True when the effective level is at least <paramref name="minimum"/>.</summary>
    public bool IsVisible(ControlLevel minimum) => Effective >= minimum;

    /// <summary>True while the add-on renders as big buttons.</summary>
    public bool IsBigButtonMode => Effective == ControlLevel.Basic;

    public event Action? Changed;

    /// <summary>True when the lock is on, a passcode is set and the saved level is Basic; only <see cref="TryUnlock"/> lifts it.</summary>
    public bool IsLocked =>
        _studio.Settings.ControlLevelLocked
        && _studio.Settings.ControlLevelPasscodeHash != null
        && Saved == ControlLevel.Basic;

    /// <summary>Sets the saved level and reports the change to the studio.</summary>
    public bool TrySet(ControlLevel level)
    {
        // Only raising is blocked; moving to Basic always succeeds even while locked.
        if (level > ControlLevel.Basic && IsLocked)
            return false;
        _studio.Settings.ControlLevel = level;
        // Clearing the peek keeps a preview from holding Effective above the newly saved level.
        Peek = null;
        _studio.Changed();
        // These are computed from Saved and Peek, so they need explicit notification.
        OnPropertyChanged(nameof(Effective));
        OnPropertyChanged(nameof(IsBigButtonMode));
        Changed?.Invoke();
        return true;
    }

    /// <summary>Steps up the ladder, wrapping at the top.</summary>
    public void Next() => TrySet(Saved == ControlLevel.Full ? ControlLevel.Basic : (ControlLevel)((int)Saved + 1));

    /// <summary>Lower-case hex SHA-256 of the UTF-8 passcode.</summary>
    public static string Hash(string passcode) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(passcode))).ToLowerInvariant();

    public void SetPasscode(string passcode)
    {
        // A null or empty passcode removes the hash, which makes IsLocked false whatever the lock
        // flag says.
        _studio.Settings.ControlLevelPasscodeHash = string.IsNullOrEmpty(passcode) ? null : Hash(passcode);
        _studio.Changed();
    }

    public void SetLocked(bool locked)
    {
        _studio.Settings.ControlLevelLocked = locked;
        _studio.Changed();
        // IsLocked depends on this flag, so listeners are told.
        Changed?.Invoke();
    }

    /// <summary>Clears the lock and moves to More on a matching passcode.</summary>
    public bool TryUnlock(string passcode)
    {
        var expected = _studio.Settings.ControlLevelPasscodeHash;
        // With no passcode stored, unlocking always fails. Both sides are lower-case hex, so an
        // ordinal compare is enough.
        if (expected == null || !string.Equals(expected, Hash(passcode), StringComparison.Ordinal))
            return false;
        // Cleared before TrySet so its lock check lets the move to More through.
        _studio.Settings.ControlLevelLocked = false;
        TrySet(ControlLevel.More);
        return true;
    }

    /// <summary>Saved level → tray window width.</summary>
    public static double WidthFor(ControlLevel level) => level switch
    {
        ControlLevel.Basic => 330,
        ControlLevel.More => 630,
        _ => 930,
    };

    /// <summary>One notch up: below Full the level rises, otherwise the window widens. Returns null at the end.</summary>
    public (ControlLevel Level, double Width)? StepWider(double currentWidth)
    {
        if (Saved < ControlLevel.Full)
        {
            var l = (ControlLevel)((int)Saved + 1);
            // Width never shrinks when stepping up: Basic at 500 goes to More at 630; Basic at 700
            // stays 700.
            return (l, Math.Max(currentWidth, WidthFor(l)));
        }
        // At Full only the width changes, and a null step ends the ladder.
        var w = TrayWidths.StepUp(currentWidth);
        return w is { } wide ? (Saved, wide) : null;
    }

    public (ControlLevel Level, double Width)? StepNarrower(double currentWidth)
    {
        if (Saved > ControlLevel.Basic)
        {
            var l = (ControlLevel)((int)Saved - 1);
            // Width never grows when stepping down: Full at 930 goes to More at 630.
            return (l, Math.Min(currentWidth, WidthFor(l)));
        }
        var w = TrayWidths.StepDown(currentWidth);
        return w is { } narrow ? (Saved, narrow) : null;
    }

    /// <summary>True at the Basic level while the callout has uses left and was not dismissed this session.</summary>
    public bool ShowCallout(bool dismissedThisSession) =>
        Saved == ControlLevel.Basic && !dismissedThisSession && _studio.Settings.ControlLevelCalloutUses < _studio.Settings.ControlLevelCalloutLimit;

    /// <summary>
    /// Effective depends on Peek, so a peek change must also reach Changed listeners.
    /// </summary>
    partial void OnPeekChanged(ControlLevel? value) => Changed?.Invoke();
}
