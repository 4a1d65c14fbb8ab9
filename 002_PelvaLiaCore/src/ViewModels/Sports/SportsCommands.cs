/*
 * Wires the Sports pack's actions into the shell: three view models share the studio and read the
 * shell's effective level through a function, and each action is registered on the router with an
 * optional check that decides whether it can run. Router ids are "pack.sports." plus a name for
 * menu and shelf entries, "key." for the bare mark keys, and "palette." plus the action name for
 * the palette, so one replay method can sit behind several ids. A dynamic menu lists the saved
 * replays, and most checks ask whether a module is unlocked.
 */
using System;
using System.Linq;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Settings;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.Shell;
using PelvaLia.Core.ViewModels.SettingsViews;

namespace PelvaLia.Core.ViewModels.Sports;

/// <summary>The Sports pack's registrations: replay, break, scoreboard and the saved
/// replays folder; the marks and plays also sit on the palette. The pack's whole
/// contract lives here, so the shell's remapping and menus pick sports actions up.</summary>
public static class SportsCommands
{
    /// <summary>
    /// When revealFolder is null, showReplaysFolder still runs but shows nothing.
    /// </summary>
    public static void Register(ShellViewModel shell, Action<string>? revealFolder = null)
    {
        var studio = shell.Studio;
        var r = shell.Router;
        // Every check below calls unlocked each time it runs, rather than keeping a result from
        // registration.
        var unlocked = PackCatalog.Resolver(id => shell.ModuleUnlocked(id));
        // The level is passed as a function, so each view model reads the effective level at the
        // time of use.
        var replay = new SportsReplayViewModel(studio, () => shell.Level.Effective, unlocked);
        var flow = new SportsGameFlowViewModel(studio, () => shell.Level.Effective, unlocked);
        var board = new SportsScoreboardViewModel(studio, () => shell.Level.Effective);

        // For example, Pack("replayEnd", …) registers "pack.sports.replayEnd".
        void Pack(string id, Action run, Func<bool>? can = null) =>
            r.Register("pack.sports." + id, run, can);
        // The enum is joined by its name, so PaletteAction.MarkEnd becomes "palette.MarkEnd".
        void Palette(PaletteAction a, Action run, Func<bool>? can = null) =>
            r.Register("palette." + a, run, can);
        // This is true only while the sportsReplay module is unlocked.
        var always = () => unlocked("sportsReplay");

        Pack("replayEnd", () => replay.ReplayEndAsync(), always);
        Pack("replayStart", () => replay.ReplayStartAsync(), always);
        Pack("slowMotion", replay.ToggleSlow, always);
        Pack("angles", replay.ToggleAngles, always);
        // Stopping depends only on a replay playing, not on the module check.
        Pack("stopReplay", replay.Stop, () => replay.IsPlaying);
        Pack("photoFinish", () => replay.PhotoFinishAsync(), always);
        Pack("freezeSpotlight", () => replay.FreezeSpotlightAsync(), always);
        Pack("markStart", () => replay.MarkStart(true), always);
        Pack("markStartNoCut", () => replay.MarkStart(false), always);
        Pack("markEnd", replay.MarkEnd, always);
        // The bare [ and ] keys mark as the menu does.
        r.Register("key.markStart", () => replay.MarkStart(true), always);
        r.Register("key.markEnd", replay.MarkEnd, always);
        Pack("showReplaysFolder", () =>
        {
            // The live replay host's folder comes first. The view model's path is used when no
            // host exists, and a null or empty result reveals nothing.
            var folder = studio.SportsReplay?.Host.ReplaysFolder() ?? replay.ReplaysFolderPath;
            if (!string.IsNullOrEmpty(folder)) revealFolder?.Invoke(folder);
        }, always);
        Pack("highlightReel", replay.PlayHighlightReel, () => replay.CanHighlightReel);
        Pack("commercialBreak", () => flow.ToggleBreak(), () => unlocked("commercialBreak"));
        // This entry has no check, so it stays available in every state.
        Pack("includes", () => shell.Tray.Present(TraySurface.Settings("modules")));

        // Saved replays: one entry per saved clip, its camera and detail; choosing one
        // plays it. An empty list shows the summary as a header.
        shell.DynamicMenus.Register("pack.sports.savedReplays", () =>
        {
            // A locked module yields null instead of menu content.
            if (!unlocked("sportsReplay")) return null;
            var saved = replay.Saved;
            if (saved.Count == 0)
            {
                return new DynamicMenuContent(new[] { DynamicMenuItem.Header(replay.SavedSummary) });
            }
            var items = saved.Select(row =>
            {
                var title = row.Camera + " — " + row.Detail;
                // Each item captures its own row, so choosing it plays that clip.
                var action = new Action(() => replay.PlaySaved(row.Replay));
                // Read once, when the menu is built.
                var enabled = replay.CanPlaySaved;
                return new DynamicMenuItem(title, action, Enabled: enabled);
            }).ToList();
            return new DynamicMenuContent(items);
        });

        // The keys and the palette go to what the shelf offers.
        Palette(PaletteAction.ReplayEnd, () => replay.ReplayEndAsync(), always);
        Palette(PaletteAction.ReplayStart, () => replay.ReplayStartAsync(), always);
        Palette(PaletteAction.ToggleReplaySlow, replay.ToggleSlow, always);
        Palette(PaletteAction.ToggleReplayAngles, replay.ToggleAngles, always);
        Palette(PaletteAction.StopReplay, replay.Stop, () => replay.IsPlaying);
        Palette(PaletteAction.MarkStart, () => replay.MarkStart(true), always);
        Palette(PaletteAction.MarkStartWithoutCut, () => replay.MarkStart(false), always);
        Palette(PaletteAction.MarkEnd, replay.MarkEnd, always);
        Palette(PaletteAction.PhotoFinish, () => replay.PhotoFinishAsync(), always);
        Palette(PaletteAction.FreezeSpotlight, () => replay.FreezeSpotlightAsync(), always);
        Palette(PaletteAction.PlayHighlightReel, replay.PlayHighlightReel, () => replay.CanHighlightReel);
        // Sets the scorebug to the opposite of its current state.
        Palette(PaletteAction.ToggleScorebug, () => board.SetScorebug(!board.ScorebugOn),
            () => unlocked("sportsScoreboard"));
        // Offered only while the scoreboard has a pending play.
        Palette(PaletteAction.ReplayScoringPlay, () => board.ReplayScoreAsync(),
            () => board.Pending != null);
        Palette(PaletteAction.ToggleCommercialBreak, () => flow.ToggleBreak(),
            () => unlocked("commercialBreak"));
    }
}
