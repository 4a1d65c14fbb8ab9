namespace PelvaLia.Core.Companion.Director;

/// <summary>
/// The teleprompter state the studio mirrors to paired companions.
/// </summary>
public interface IPrompterSource
{
    string ScriptTitle { get; }
    /// <summary>
    /// Read-only to callers, so the script cannot be edited through this interface.
    /// </summary>
    IReadOnlyList<string> Sentences { get; }
    int CurrentSentence { get; }
    string Advance { get; }
    bool IsRunning { get; }
    int PositionGeneration { get; }
    double ReadingFractionInCurrentSentence { get; }
    double GlideSeconds { get; }
    void AnchorToSentence(int index);
}
