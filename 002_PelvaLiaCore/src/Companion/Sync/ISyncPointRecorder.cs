/*
 * Records a labelled sync point with string details against a recording path.
 */
namespace PelvaLia.Core.Companion.Sync;

public interface ISyncPointRecorder
{
    void Record(string label, IReadOnlyDictionary<string, string> detail, string recordingPath);
}
