namespace PelvaLia.Core.Suite;

/// <summary>Where content a paired app pushes lands: text at once, media as begin, chunks and end.</summary>
public interface IPushedContentSink
{
    void HandleText(IReadOnlyDictionary<string, string> payload);
    void HandleMediaBegin(IReadOnlyDictionary<string, string> payload);
    void HandleMediaChunk(IReadOnlyDictionary<string, string> payload);
    void HandleMediaEnd(IReadOnlyDictionary<string, string> payload);
}
