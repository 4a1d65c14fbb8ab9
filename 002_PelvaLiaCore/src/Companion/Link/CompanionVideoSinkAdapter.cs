/*
 * Splits video link events between two targets. Encryption status and the end of a link go to the
 * camera manager, while parameter sets and access units go straight to the decoder. When a link
 * ends, the decoder stops that device's stream before the manager handles the disconnect.
 */
using PelvaLia.Core.Companion.Video;

namespace PelvaLia.Core.Companion.Link;

/// <summary>
/// Adapts a <see cref="CompanionCameraManager"/> and an <see cref="ICompanionVideoDecoder"/>
/// into the <see cref="ICompanionVideoSink"/> contract.
/// </summary>
public sealed class CompanionVideoSinkAdapter : ICompanionVideoSink
{
    readonly CompanionCameraManager manager;
    readonly ICompanionVideoDecoder decoder;

    public CompanionVideoSinkAdapter(CompanionCameraManager manager, ICompanionVideoDecoder decoder)
    {
        this.manager = manager;
        this.decoder = decoder;
    }

    public void VideoLinkEstablished(Guid deviceId, bool encrypted) =>
        manager.NoteVideoLinkEncryption(deviceId, encrypted);

    public void ParameterSetsChanged(CompanionVideoParameterSets sets) =>
        decoder.ParameterSetsChanged(sets);

    public void AccessUnit(CompanionVideoAccessUnit unit) =>
        decoder.Decode(unit);

    public void VideoLinkEnded(Guid deviceId)
    {
        decoder.DeviceStopped(deviceId);
        manager.HandleVideoStreamDisconnected(deviceId);
    }
}
