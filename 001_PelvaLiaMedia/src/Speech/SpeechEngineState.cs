namespace PelvaLia.Media.Speech;

/// <summary>The speech engine lifecycle.</summary>
public enum SpeechEngineState
{
    /// <summary>
    /// Idle is zero, so an unset or default state reads as Idle.
    /// </summary>
    Idle,
    Downloading,
    Loading,
    Listening,
    Failed,
}
