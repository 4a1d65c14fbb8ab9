/*
 * Caption translation types: an async engine that checks availability for a source/target pair,
 * downloads that pair and translates text, plus display modes and recognizer error actions.
 */
namespace PelvaLia.Core.Captions;

public enum CaptionTranslationAvailability
{
    Installed,
    Supported,
    Unsupported,
}

public enum CaptionTranslationDisplay
{
    TranslatedOnly,
    OriginalAndTranslated,
}

public interface ICaptionTranslationEngine
{
    Task<CaptionTranslationAvailability> AvailabilityAsync(string source, string target);
    Task DownloadAsync(string source, string target);
    Task<string> TranslateAsync(string text, string source, string target);
}

public enum RecognizerErrorAction
{
    RecoverableRestart,
    Ignore,
    Report,
}
