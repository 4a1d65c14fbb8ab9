using System;
using System.Linq;
using PelvaLia.Core.Localization;
using PelvaLia.Core.ViewModels.SettingsViews;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.Core.ViewModels.Creators;

/// <summary>The commands this panel runs.</summary>
public static class CreatorsCommands
{
    /// <summary>
    /// Runs a slow move on the camera the operator is looking at — and says so when it
    /// cannot instead of going quiet.
    /// </summary>
    /// <remarks>
    /// When the open surface is not a camera's actions there is no single camera to run
    /// on, and the app says so.
    /// </remarks>
    public static bool SlowMoveInFocus(ShellViewModel shell, Ptz.SlowMoveKind kind, string what)
    {
        var studio = shell.Studio;

        Guid? cameraId = null;
        // Drops as many characters as "cameraActions." has (14) and parses the rest, so
        // "cameraActions.<guid>" yields that guid. If the rest is not a Guid, cameraId stays null.
        if (shell.Tray.Current is { Kind: TraySurfaceKind.CameraActions } surface
            && Guid.TryParse(surface.Id["cameraActions.".Length..], out var id)) cameraId = id;

        if (cameraId is not { } camera)
        {
            shell.ShowTransient(L10n.Get("Open a camera's actions first — slow moves run on the camera you have open."), 3);
            return false;
        }

        var name = studio.Settings.CameraDisplayName(camera);
        var ptz = studio.Ptz;
        if (ptz is null || !ptz.HasPtzControls(camera))
        {
            shell.ShowTransient(L10n.Get("%@ has no pan, tilt or zoom control.", name), 3);
            return false;
        }

        // A setting of 0 or below still runs a one-second move, and 5 stays 5.
        var seconds = Math.Max(1, studio.Settings.SlowMoveSeconds);
        // The move is not awaited, so the toast and the true result come before it ends, whatever
        // it does.
        _ = ptz.SlowMoveAsync(camera, kind, seconds);
        // %lld takes a long, hence the cast. The move name is localized here, so the table holds
        // the untranslated text.
        shell.ShowTransient(L10n.Get("%@ — %@ for %llds.", name, L10n.Get(what), (long)seconds), 2);
        return true;
    }

    /// <summary>Wire the creator commands.</summary>
    public static void Register(ShellViewModel shell)
    {
        var studio = shell.Studio;
        var router = shell.Router;
        Func<string, bool> unlocked = PackCatalog.Resolver(id => shell.ModuleUnlocked(id));
        // One slate instance serves every take and slate command, so CanClap and CanHide see what
        // Show and Clap left behind.
        var slate = new SlateTakesViewModel(studio, unlocked);

        // The level is read through a lambda, so the break flow sees the effective level at the
        // moment it runs.
        var breaks = new Sports.SportsGameFlowViewModel(studio, () => shell.Level.Effective, unlocked);

        // Enabled only while a window opener is registered. The ?. still covers it being cleared
        // before the press.
        router.Register("pack.creators.teleprompter", () => TeleprompterHub.OpenWindow?.Invoke(),
            () => unlocked("teleprompter") && TeleprompterHub.OpenWindow is not null);
        void Placement() => CameraPlacementHub.OpenWindow?.Invoke();
        router.Register("pack.creators.commercialBreak", breaks.ToggleBreak,
            () => unlocked("commercialBreak"));
        // The includes commands carry no gate, so they stay available while the pack is locked.
        router.Register("pack.creators.includes", () => shell.Tray.Present(TraySurface.Settings("modules")));
        router.Register("live.cameras.placement", Placement,
            () => unlocked("cameraPlacement") && CameraPlacementHub.OpenWindow is not null);
        router.Register("pack.creators.placementMap", Placement,
            () => unlocked("cameraPlacement") && CameraPlacementHub.OpenWindow is not null);
        router.Register("pack.creators.stageDirection",
            () => shell.Tray.Present(TraySurface.Settings("companionDevices")),
            () => unlocked("stageDirection"));

        // Slow moves on the camera in focus.
        (string Id, Ptz.SlowMoveKind Kind, string What)[] moves =
        [
            ("pack.movie.slowPushIn", Ptz.SlowMoveKind.ZoomIn, "slow push in"),
            ("pack.movie.slowPullOut", Ptz.SlowMoveKind.ZoomOut, "slow pull out"),
            ("pack.movie.slowPanLeft", Ptz.SlowMoveKind.PanLeft, "slow pan left"),
            ("pack.movie.slowPanRight", Ptz.SlowMoveKind.PanRight, "slow pan right"),
            ("pack.movie.slowTiltUp", Ptz.SlowMoveKind.TiltUp, "slow tilt up"),
            ("pack.movie.slowTiltDown", Ptz.SlowMoveKind.TiltDown, "slow tilt down"),
        ];
        // Each iteration gets fresh variables, so every lambda keeps its own move. There is no
        // gate here because SlowMoveInFocus says why a move can't run.
        foreach (var (move_id, kind, what) in moves)
            router.Register(move_id, () => SlowMoveInFocus(shell, kind, what));

        // The cut list as an EDL — the editor conforms the shoot from it.
        router.Register("pack.movie.exportEdl", () => studio.Takes.WriteCutListEdl(),
            () => unlocked("takeReview"));

        // Takes — the shoot's choices.
        router.Register("pack.movie.takeToggle", slate.ToggleTake, () => unlocked("takeReview"));
        router.Register("pack.movie.circleTake", slate.CircleTake, () => unlocked("takeReview"));
        router.Register("pack.movie.supervisorReport", () => slate.WriteReport(), () => unlocked("takeReview"));

        // The slate: show it, run the countdown, take it back off.
        router.Register("pack.movie.showSlate", slate.Show, () => unlocked("cinematicMotion"));
        router.Register("pack.movie.clapSlate", slate.Clap, () => unlocked("cinematicMotion") && slate.CanClap);
        // Hiding is not gated on the unlock, so a shown slate can always be taken off.
        router.Register("pack.movie.hideSlate", slate.Hide, () => slate.CanHide);
        router.Register("pack.movie.includes", () => shell.Tray.Present(TraySurface.Settings("modules")));

        // The presenter overlay's settings, while the pack grants it.
        router.Register("pack.ministry.snapPresenter",
            () => shell.Tray.Present(TraySurface.Settings("snapPresenter")),
            () => unlocked("snapPresenter"));
        router.Register("pack.ministry.includes", () => shell.Tray.Present(TraySurface.Settings("modules")));
    }
}
