/*
 * Holds the labels and the shared caption vocabulary for a settings screen, reading and writing
 * the vocabulary through Studio's settings. Setting Vocabulary stores the text, calls
 * SettingsChanged, then raises VocabularyChanged with the new text. Nothing else in the class
 * raises the event, and the class raises no property-change notifications.
 */
using System.Collections.Generic;
using PelvaLia.Core.Localization;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.Captions;

/// <summary>Portable VM for Settings → Live Captions. Raises
/// <see cref="VocabularyChanged"/> after the user edits the shared-vocabulary text.</summary>
public sealed class LiveCaptionsGlobalSettingsViewModel
{
    private readonly Studio _studio;

    public LiveCaptionsGlobalSettingsViewModel(Studio studio) => _studio = studio;

    /// <summary>
    /// Subscribers get the new vocabulary text only after it has been written to settings.
    /// </summary>
    public event System.Action<string>? VocabularyChanged;

    public string VocabularyTitle => L10n.Get("Vocabulary");

    public string Explanation =>
        L10n.Get("These recognition hints are used by every Live Captions overlay. " +
                 "Overlay-specific vocabulary is still available in each overlay editor for one-off services, speakers, or scenes.");

    public string VocabularyCaption =>
        L10n.Get("Add church names, pastor names, ministry names, city names, and recurring sermon terms. " +
                 "Use one phrase per line or comma-separated.");

    public string Vocabulary
    {
        get => _studio.Settings.LiveCaptionsGlobalVocabulary;
        set
        {
            _studio.Settings.LiveCaptionsGlobalVocabulary = value;
            // Runs before the event, so handlers that read settings see the new value.
            _studio.SettingsChanged();
            VocabularyChanged?.Invoke(value);
        }
    }

    public string InheritanceTitle => L10n.Get("Inheritance");

    /// <summary>
    /// Returns a new array of localized lines on every read.
    /// </summary>
    public IReadOnlyList<string> InheritanceLines =>
        new[]
        {
            L10n.Get("Global: shared vocabulary and church-wide defaults."),
            L10n.Get("Base overlay: visual style, language, reading speed, behavior, and service-specific vocabulary."),
            L10n.Get("Scene override: frame, placement, visibility, and temporary scene-specific visual adjustments.")
        };
}
