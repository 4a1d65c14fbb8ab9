/*
 * Takes companion video: per-device link start with an encryption flag and link end, parameter-set
 * changes and access units.
 */
namespace PelvaLia.Core.Companion.Video;

public interface ICompanionVideoSink
{
    void VideoLinkEstablished(Guid deviceId, bool encrypted);
    void ParameterSetsChanged(CompanionVideoParameterSets sets);
    void AccessUnit(CompanionVideoAccessUnit unit);
    void VideoLinkEnded(Guid deviceId);
}
