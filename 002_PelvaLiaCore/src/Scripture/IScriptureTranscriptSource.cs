namespace PelvaLia.Core.Scripture;

/// <summary>Live speech text for scripture detection: the growing text of the open segment, then its final text.</summary>
public interface IScriptureTranscriptSource
{
    event Action<string>? Progress;
    event Action<string>? Final;
}
