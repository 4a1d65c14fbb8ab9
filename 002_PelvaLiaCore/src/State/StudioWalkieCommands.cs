using System;
using System.Collections.Generic;
using System.Linq;
using PelvaLia.Core.Companion.Link;
using PelvaLia.Core.ViewModels.Audio;

namespace PelvaLia.Core.State;

/// <summary>
/// What the desktop has to do to send a walkie-talkie message at a camera's companion — the
/// <see cref="IWalkieCommands"/> the camera row's talk surface is built on. The conversation itself lives
/// in the service this reads, so the desktop drawer and the companion always show the same one.
/// </summary>
public sealed class StudioWalkieCommands : IWalkieCommands
{
    /// <summary>
    /// Resolved on every call, so each member copes with the service being absent at that moment.
    /// </summary>
    private readonly Func<WalkieTalkieService?> _service;

    public StudioWalkieCommands(Func<WalkieTalkieService?> service) => _service = service;

    /// <inheritdoc />
    public bool IsTransmitting(Guid camera) => _service() is { } walkie && walkie.TransmittingTo == camera;

    /// <inheritdoc />
    public bool IsReceiving(Guid camera) => _service()?.ReceivingFrom.Contains(camera) ?? false;

    /// <inheritdoc />
    public int UnreadCount(Guid camera) => _service()?.UnreadCount(camera) ?? 0;

    /// <inheritdoc />
    public IReadOnlyList<WalkieMessage> Messages(Guid camera) =>
        _service()?.Messages.Where(m => m.CameraId == camera)
            .Select(m => new WalkieMessage(m.IsOutgoing, m.SenderName, m.Text, m.Timestamp.LocalDateTime))
            .ToList() ?? new List<WalkieMessage>();

    /// <inheritdoc />
    public void StartTalking(Guid camera) => _service()?.StartTransmitting(camera);

    /// <inheritdoc />
    public void StopTalking() => _service()?.StopTransmitting();

    /// <inheritdoc />
    public void ClearMessages(Guid? camera)
    {
        // With no service nothing is cleared.
        if (_service() is not { } walkie) return;
        // For one camera the bubbles are dismissed and marked read but the messages stay; a null
        // camera clears every message.
        if (camera is { } id) { walkie.DismissBubbles(id); walkie.MarkRead(id); }
        else walkie.ClearMessages();
    }
}
