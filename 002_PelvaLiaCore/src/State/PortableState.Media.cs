// Scripture overlay host bridge.

using PelvaLia.Core.Companion.Master;
using PelvaLia.Core.Models;
using PelvaLia.Core.Platform;
using PelvaLia.Core.Scripture;

namespace PelvaLia.Core.State;

public partial class Studio
{
    /// <summary>
    /// Serves as both the scripture detector host and the callout host, forwarding each call to the
    /// owning Studio. It keeps no state beyond that reference.
    /// </summary>
    private sealed class ScriptureHost : IScriptureDetectorHost, IScriptureCalloutHost
    {
        private Studio studio;
        public ScriptureHost(Studio s) { studio = s; }
        public string GetKjvVerseText(BibleBook book, int chapter, int verse)
        {
            var kjv = studio.Bibles.LoadVerses("KJV");
            // Reloads the KJV table on each call and builds the key as abbreviation, space,
            // chapter, colon, verse: abbreviation "Gen", chapter 1, verse 1 gives "Gen 1:1". A
            // missing verse yields an empty string, not null.
            return kjv.TryGetValue($"{book.Abbreviation} {chapter}:{verse}", out var v) ? v.Text : "";
        }
        public bool PreparePlacedOverlay() => studio.PreparePlacedScriptureOverlay();
        /// <summary>
        /// Visible only when PlacedScriptureOverlay returns a value and that value's second item
        /// reports IsVisible; a null result counts as hidden.
        /// </summary>
        public bool IsPlacedOverlayVisible() => studio.PlacedScriptureOverlay() is { } p && p.Item2.IsVisible;
        public void ShowVerse(ScriptureVerseDisplay verse, double fadeSeconds)
        {
            // Displays the verse first, then announces it as heard scripture.
            studio.ShowScriptureVerse(verse);
            studio.AnnounceHeardScripture(verse);
        }
        public void HideOverlay(double fadeSeconds) { studio.HideScriptureOverlay(); }
        public void SetRecognizedReference(string reference, bool fromCallout, string preview)
        {
            studio.ScriptureRecognizedReference = reference;
        }
        public void SetOnScreenReference(string reference) { studio.ScriptureOnScreenReference = reference; }
        public void SetHeld(bool held) { studio.ScriptureHeld = held; }
        public void SetIndexStatus(string status) { studio.ScriptureIndexStatus = status; }
        public void SetDebugHeardText(string text) => studio.ScriptureDebugHeardText = text;
        /// <summary>
        /// Logged at Info under "Scripture", whereas Log below writes at Debug.
        /// </summary>
        public void HintNoOverlay() { studio.Log.Info("Scripture", "No active scene to place a Scripture overlay in."); }
        public void Log(string message) => studio.Log.Debug("Scripture", message);
        public bool MinistryUnlocked => studio.ModuleUnlocked("ministry");
        public bool CaptionsRunning => studio.CaptionsRunning;
        public bool SnapPresenterOnMesh => studio.SnapPresenterOnMesh;
        public void SetActiveIntegratedReference(string reference) => studio.ScriptureIntegratedReference = reference;
        /// <summary>
        /// Each announcement goes through the optional ScriptureAnnounce delegate with an
        /// event-kind string, and does nothing when no handler is attached.
        /// </summary>
        public void AnnounceDisplayed(System.Guid calloutId, string reference) => studio.ScriptureAnnounce?.Invoke("displayed", calloutId, reference);
        public void AnnounceFaded(System.Guid calloutId, string reference) => studio.ScriptureAnnounce?.Invoke("faded", calloutId, reference);
        /// <summary>
        /// The kind is "clear:" followed by the source, so source "timeout" gives "clear:timeout".
        /// </summary>
        public void ClearPresenter(System.Guid calloutId, string reference, string source) => studio.ScriptureAnnounce?.Invoke("clear:" + source, calloutId, reference);
        public void PresenterCalloutDisplayed(ScriptureAnnouncement callout) => studio.ScriptureAnnounce?.Invoke("presenter", callout.Id, callout.Reference);
    }
}
