using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Windows.AppLifecycle;
using PelvaLia.App.Shell;
using PelvaLia.Core.Control;
using PelvaLia.Core.Localization;

namespace PelvaLia.App.Platform;

/// <summary>
/// The command-line and protocol surface of a shortcut: the verbs a protocol
/// URI or the launch arguments carry, parsed as the command box's grammar.
/// </summary>
internal static class ShortcutActivation
{
    /// <summary>The verbs a launch or a protocol activation carried — none otherwise.</summary>
    public static IReadOnlyList<ShortcutVerb> Verbs(AppActivationArguments? args)
    {
        var data = args?.Data;
        switch (data)
        {
            case Windows.ApplicationModel.Activation.IProtocolActivatedEventArgs protocol when protocol.Uri is { } uri:
                var verb = ShortcutVerbs.FromUri(uri);
                // A URI that yields no verb gives an empty list, which Run ignores.
                return verb is not null ? [verb] : [];
            case Windows.ApplicationModel.Activation.ILaunchActivatedEventArgs launch:
                return ShortcutVerbs.FromArguments(ShortcutVerbs.SplitCommandLine(launch.Arguments));
            default:
                return [];
        }
    }

    private static ShortcutsBridge? _bridge;

    /// <summary>
    /// Runs the given verbs against the running shell — queued behind the
    /// studio's start-up, and through the one shortcuts bridge.
    /// </summary>
    public static void Run(IReadOnlyList<ShortcutVerb> verbs)
    {
        // An empty list returns before queueing anything on shell readiness.
        if (verbs.Count == 0) return;
        ShellSlots.WhenReady(shell => _ = RunAsync(shell, verbs));
    }

    /// <summary>One at a time, in order — two shortcuts opened together must not interleave.</summary>
    private static readonly System.Threading.SemaphoreSlim Gate = new(1, 1);

    private static async Task RunAsync(PelvaLia.Core.ViewModels.Shell.ShellViewModel shell, IReadOnlyList<ShortcutVerb> verbs)
    {
        await Gate.WaitAsync();
        try
        {
            // Waits up to 100 × 100 ms (about 10 s) for the control server. It stops early once
            // Control is set, or when services are gone, since the pattern needs services present
            // with Control null.
            for (var i = 0; i < 100 && AppHost.Instance?.Services is { Control: null }; i++) await Task.Delay(100);
            if (AppHost.Instance?.Services is not { Control: { } control, ControlSessions: { } sessions })
            {
                shell.Studio.Dispatcher.Post(() => shell.ShowTransient(L10n.Get("The control server is not running, so the shortcut could not run.")));
                return;
            }

            // Built once and reused by every later run. Gate ensures only one run can reach this
            // line at a time.
            _bridge ??= new ShortcutsBridge(new DirectorControl(control, sessions));
            foreach (var verb in verbs)
            {
                var result = await _bridge.RunAsync(verb);
                var message = result.Message;
                shell.Studio.Dispatcher.Post(() => shell.ShowTransient(message));
            }
        }
        finally
        {
            // Released in finally so that a throwing verb or bridge does not block every later
            // shortcut.
            Gate.Release();
        }
    }
}
