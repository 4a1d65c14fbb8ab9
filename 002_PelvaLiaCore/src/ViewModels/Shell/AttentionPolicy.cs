using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Settings;

namespace PelvaLia.Core.ViewModels.Shell;

/// <summary>What should happen, if anything, when the app wants the person back.</summary>
public sealed record AttentionDecision(TaskbarFlash Flash, bool Notify);

public static class AttentionPolicy
{
    /// <summary>Nothing while the app is in front or not capturing. Otherwise the
    /// taskbar flashes, once for a setting and persistently for anything else, when
    /// flashing is enabled, and a notification follows when notifications are on.</summary>
    public static AttentionDecision Decide(AttentionKind kind, bool appIsForeground,
        bool isCapturing, AppSettings settings)
    {
        // Being in front, or not capturing, overrides every setting. There is no flash and no
        // notification.
        if (appIsForeground || !isCapturing) return new(TaskbarFlash.None, false);
        // Flashing and notifying are decided independently. With flashing off, a notification can
        // still be sent.
        return new(!settings.AttentionBounceDock ? TaskbarFlash.None
                : kind == AttentionKind.Setting ? TaskbarFlash.Once : TaskbarFlash.Persistent,
            settings.AttentionNotifications);
    }

    /// <summary>One tag per key, so a newer notification replaces the stale one
    /// rather than stacking.</summary>
    public static string NotificationTag(string key) => "attention." + key;

    /// <summary>A single flash, never a notification, while capturing in the
    /// background with flashing enabled.</summary>
    public static AttentionDecision GetReadyNeedsAttention(bool appIsForeground,
        bool isCapturing, AppSettings settings) => !appIsForeground && isCapturing && settings.AttentionBounceDock
            ? new(TaskbarFlash.Once, false) : new(TaskbarFlash.None, false);
}


/// <summary>The Basic/Expert Fix It card: next problem steps through the list, fix
/// runs the way of fixing it, details opens the problem's own surface.</summary>
public sealed class BasicFixItViewModel : IDisposable
{
    private readonly ShellViewModel _shell;
    private readonly Func<BasicProblemInputs> _read;
    private string? _currentId;
    private TraySurface? _peekSurface;

    public BasicFixItViewModel(ShellViewModel shell, Func<BasicProblemInputs>? read = null)
    {
        _shell = shell;
        _read = read ?? (() => BasicProblems.Read(shell.Studio));
        // Dispose removes this handler.
        shell.Tray.PropertyChanged += OnTrayChanged;
    }

    /// <summary>Fires whenever the list or the current problem changes.</summary>
    public event Action? Changed;

    public IReadOnlyList<BasicProblem> Problems { get; private set; } = Array.Empty<BasicProblem>();
    public int Count => Problems.Count;
    /// <summary>
    /// When the pinned id is no longer listed, the first problem becomes current.
    /// </summary>
    public BasicProblem? Current => Problems.FirstOrDefault(p => p.Id == _currentId) ?? Problems.FirstOrDefault();
    /// <summary>Position within <see cref="Problems"/>, for "2 of 3" when there is more than one.</summary>
    public int Index => Current is { } c ? Problems.ToList().IndexOf(c) : 0;

    /// <summary>The card is only shown in big-button mode, and only when there are
    /// problems to show.</summary>
    public bool Visible => _shell.Level.IsBigButtonMode && Problems.Count > 0;

    public string Counter => L10n.Get("%lld of %lld", Index + 1, Count);
    public bool ShowsCounter => Count > 1;

    /// <summary>True when the current problem has a surface of its own to open:
    /// drives the Details button's visibility.</summary>
    public bool HasDetails => Current?.Details is not null;

    public void Refresh()
    {
        Problems = BasicProblems.List(_read());
        // Pins the current problem, so a refresh stays on it while it is still listed. Otherwise
        // it falls back to the first.
        _currentId = Current?.Id;
        Changed?.Invoke();
    }

    public void Next()
    {
        if (Problems.Count == 0) return;
        // Wraps around. With 3 problems, Next from index 2 goes to index 0.
        _currentId = Problems[(Index + 1) % Problems.Count].Id;
        Changed?.Invoke();
    }

    /// <summary>The fix for the current problem: its registered command when it
    /// has one, else its details.</summary>
    public void Fix()
    {
        var action = Current?.FixCommand;
        // A command the router does not know falls back to details. With no details either, Fix
        // does nothing.
        if (action is not null && _shell.Router.IsRegistered(action))
        {
            _shell.Router.Execute(action);
            return;
        }

        ShowDetails();
    }

    public void ShowDetails()
    {
        if (Current?.Details is not { } surface) return;
        // The surface is recorded before it is presented, so the tray's change for this surface is
        // recognised as this peek and does not close it.
        _peekSurface = surface;
        // The Full level holds only for this peek. OnTrayChanged sets it back to null.
        _shell.Level.Peek = ControlLevel.Full;
        _shell.Tray.Present(surface);
    }

    /// <summary>Close the peek once the surface it opened is gone again: anything else
    /// would open that same view for good.</summary>
    private void OnTrayChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only changes of the tray's current surface matter, and only while a peek is open.
        if (e.PropertyName != "Current" || _peekSurface is null) return;
        if (_shell.Tray.Current == _peekSurface) return;
        _peekSurface = null;
        _shell.Level.Peek = null;
    }

    /// <summary>
    /// Without this, the tray's event keeps a reference to this view model.
    /// </summary>
    public void Dispose() => _shell.Tray.PropertyChanged -= OnTrayChanged;
}
