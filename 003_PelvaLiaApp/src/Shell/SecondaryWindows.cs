using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using PelvaLia.App.Platform;
using PelvaLia.App.Theme;

namespace PelvaLia.App.Shell;

/// <summary>
/// Every secondary window PelvaLia opens as one named registry. Each window owns its
/// restoration and its title; this class owns the questions none of them can answer by
/// themselves: which windows are open (<see cref="SecondaryWindows.All"/>), and what the list shows.
///
/// <para><b>Stays under the main window, by default.</b> Each registered window is owned by the
/// main window while <see cref="KeepOnBottom"/> is on, and un-owned when it is off.</para>
/// </summary>
public static class SecondaryWindows
{
    private static readonly List<Entry> Windows = new();
    private static IntPtr _main;
    private static bool _keepOnBottom = true;
    public const string KeepOnBottomKey = "keepMainWindowOnBottom";

    /// <summary>One place to flip the behavior; every open window is re-owned at once.</summary>
    public static bool KeepOnBottom
    {
        get => _keepOnBottom;
        set
        {
            _keepOnBottom = value;
            // Walks a snapshot copy, so a window registering or closing while the owners are
            // reapplied cannot break the enumeration.
            foreach (var e in Windows.ToList()) Own(e);
            Changed?.Invoke();
        }
    }

    /// <summary>Every live window.</summary>
    internal static IReadOnlyList<Window> All => Windows.Select(e => e.Window).ToList();

    /// <summary>Windows opened, closed, or restyled — the list changes with each.</summary>
    public static event Action? Changed;

    /// <summary>Wire the rule to the main window and apply it to every window already open.</summary>
    internal static void Attach(IntPtr mainHandle, bool keepOnBottom)
    {
        _main = mainHandle;
        _keepOnBottom = keepOnBottom;
        foreach (var e in Windows.ToList()) Own(e);
    }

    /// <summary>Count one, own it, and keep its theme in step with the app.</summary>
    public static void Register(Window window, Func<string> title)
    {
        var entry = new Entry(window, title, WinRT.Interop.WindowNative.GetWindowHandle(window));
        Windows.Add(entry);
        Own(entry);
        void Retheme()
        {
            if (window.Content is FrameworkElement f) f.RequestedTheme = ThemeApplier.ElementTheme;
        }
        // A theme change can be raised off this window's thread; the restyle is queued onto the
        // window's own dispatcher, the only thread allowed to touch its content.
        void OnThemeChanged() => window.DispatcherQueue.TryEnqueue(Retheme);
        Retheme();
        ThemeApplier.Changed += OnThemeChanged;
        window.Closed += (_, _) =>
        {
            // Unhooks from the static theme event on close; otherwise the closed window would stay
            // referenced and keep being restyled.
            ThemeApplier.Changed -= OnThemeChanged;
            Windows.Remove(entry);
            Changed?.Invoke();
        };
        Changed?.Invoke();
    }

    /// <summary>Everything on screen, each with its title and a way to bring it forward.</summary>
    public static IReadOnlyList<(string Title, Action Activate)> List() =>
        Windows.Select(e => (e.Title(), (Action)(() => e.Window.Activate()))).ToList();

    private static void Own(Entry e)
    {
        // Before Attach supplies the main handle there is nothing to own by; Attach reapplies this
        // to every window registered earlier, so none is missed.
        if (_main == IntPtr.Zero) return;
        // A zero owner un-owns the window, releasing it from staying under the main window.
        NativeMethods.SetWindowOwner(e.Handle, _keepOnBottom ? _main : IntPtr.Zero);
    }

    private sealed record Entry(Window Window, Func<string> Title, IntPtr Handle);
}
