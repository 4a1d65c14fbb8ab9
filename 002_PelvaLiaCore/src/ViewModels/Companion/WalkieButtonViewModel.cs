using System;
using System.Collections.Generic;
using System.Linq;
using PelvaLia.Core.Companion.Link;

namespace PelvaLia.Core.ViewModels.Companion;

/// <summary>
/// One bubble above the walkie button: an incoming message or one you sent.
/// </summary>
public sealed record WalkieBubble(Guid Id, string Sender, string Text, bool IsOutgoing, string Symbol);

/// <summary>
/// The per-camera PTT button and its messages. Spec §3.
///
/// Lives on the preview canvas (bottom-center, 28 pt scaled with the preview),
/// shows the model. A tap opens the messages popover (reads clear the unread
/// badge); hold-and-release transmits to exactly this camera.
/// </summary>
public sealed class WalkieButtonViewModel
{
    /// <summary>
    /// Bubbles keeps only this many of the newest visible messages.
    /// </summary>
    public const int MaxBubbles = 3;

    /// <summary>
    /// Points at a preview zoom of 1; see Diameter for the floor and the transmit growth.
    /// </summary>
    public const double BaseDiameter = 28;
    public const double MinDiameter = 20;
    public const double TransmitScale = 1.5;

    readonly WalkieTalkieService? _walkie;
    readonly CompanionCameraManager _manager;
    readonly Func<double> _holdSeconds;
    readonly Func<double> _flashSeconds;
    /// <summary>
    /// True only when the last press found a service and a connected camera. Every release clears
    /// it.
    /// </summary>
    bool _armed;

    public WalkieButtonViewModel(
        WalkieTalkieService? walkie,
        CompanionCameraManager manager,
        Guid cameraId,
        Func<double> holdSeconds,
        Func<double> flashSeconds)
    {
        _walkie = walkie;
        _manager = manager;
        CameraId = cameraId;
        _holdSeconds = holdSeconds;
        _flashSeconds = flashSeconds;
    }

    public Guid CameraId { get; }

    public bool IsAvailable => _walkie != null;

    /// <summary>The hold threshold in seconds; 0 transmits the moment the button goes down.</summary>
    public double HoldSeconds => Math.Max(0, _holdSeconds());

    /// <summary>Never 0: a flash that cannot be seen is indistinguishable from no tap registering.</summary>
    public double FlashSeconds => Math.Max(0.05, _flashSeconds());

    /// <summary>
    /// Transmitting outranks receiving when both apply to this camera.
    /// </summary>
    public WalkieState State =>
        _walkie?.TransmittingTo == CameraId ? WalkieState.Transmitting
        : _walkie?.ReceivingFrom.Contains(CameraId) == true ? WalkieState.Receiving
        : WalkieState.Idle;

    /// <summary>SF Symbol name, per state.</summary>
    public string Symbol => State switch
    {
        WalkieState.Transmitting => "hand.raised.fill",
        WalkieState.Receiving    => "speaker.wave.3.fill",
        _                        => "hand.raised",
    };

    public string Tooltip => State switch
    {
        WalkieState.Transmitting => Localization.L10n.Get("Transmitting..."),
        WalkieState.Receiving    => Localization.L10n.Get("Receiving audio"),
        _                        => Localization.L10n.Get("Tap for messages, hold to talk"),
    };

    /// <summary>28 pt times the preview zoom, 1.5x while transmitting.</summary>
    public static double Diameter(double scale, bool transmitting)
    {
        // The floor is applied before the transmit growth. Scale 0.5 gives 14, raised to 20, then
        // 30 while transmitting; scale 2 gives 56, or 84.
        var diameter = Math.Max(MinDiameter, BaseDiameter * scale);
        return transmitting ? diameter * TransmitScale : diameter;
    }

    public int Unread => _walkie?.UnreadCount(CameraId) ?? 0;
    public bool HasUnread => Unread > 0;

    /// <summary>False for a camera configured but not connected; transmitting there always fails.</summary>
    public bool IsDeviceConnected => _manager.Camera(CameraId)?.IsConnected ?? false;

    /// <summary>Press-down.</summary>
    public void Press() => _armed = _walkie != null && IsDeviceConnected;

    /// <summary>Called when the hold-time elapses with the button still down. Returns whether a transmit began.</summary>
    public bool HoldElapsed()
    {
        // An unarmed press never transmits, however long it is held.
        if (!_armed || _walkie == null) return false;
        // A transmit already under way for this camera counts as begun and is not restarted.
        if (State == WalkieState.Transmitting) return true;
        _walkie.StartTransmitting(CameraId);
        return true;
    }

    /// <summary>
    /// Returns what happened, which is exactly what the view has to do next.
    /// </summary>
    public WalkieReleaseResult Release()
    {
        // Captured before clearing so that every release disarms, whatever it returns.
        bool wasArmed = _armed;
        _armed = false;
        if (_walkie == null) return WalkieReleaseResult.Nothing;
        // Stopping takes precedence over whether the press was armed.
        if (State == WalkieState.Transmitting)
        {
            _walkie.StopTransmitting();
            return WalkieReleaseResult.StoppedTransmitting;
        }
        // An armed tap that never reached the hold opens messages, and so does any release on a
        // disconnected camera. Only an unarmed release on a connected camera does nothing.
        if (!wasArmed && IsDeviceConnected) return WalkieReleaseResult.Nothing;
        return WalkieReleaseResult.OpenMessages;
    }

    /// <summary>The last <see cref="MaxBubbles"/>. Opening the popover calls <see cref="MarkRead"/>.</summary>
    public IReadOnlyList<WalkieBubble> Bubbles =>
        (_walkie?.VisibleBubbles(CameraId) ?? Array.Empty<WalkieTalkieMessage>())
            .TakeLast(MaxBubbles)
            .Select(m => new WalkieBubble(m.Id, m.SenderName, m.Text, m.IsOutgoing,
                m.IsOutgoing ? "megaphone.fill" : "speaker.wave.2.fill"))
            .ToList();

    /// <summary>
    /// The service call takes only the camera id, so which bubbles go is up to the service.
    /// </summary>
    public void DismissBubble() => _walkie?.DismissBubbles(CameraId);

    public string PopoverTitle =>
        Localization.L10n.Get("Messages - %@", _manager.Camera(CameraId)?.AssignedName ?? "");
    public static string ClearText => Localization.L10n.Get("Clear");
    public static string NoMessagesText => Localization.L10n.Get("No messages yet");

    /// <summary>For the popover: only this camera's by default.</summary>
    public IReadOnlyList<WalkieTalkieMessage> Messages(bool allCameras = false) =>
        (_walkie?.Messages ?? Array.Empty<WalkieTalkieMessage>())
            .Where(m => allCameras || m.CameraId == CameraId)
            .ToList();

    public void MarkRead() => _walkie?.MarkRead(CameraId);
    /// <summary>
    /// The call takes no camera id, so this is not limited to this camera.
    /// </summary>
    public void ClearMessages() => _walkie?.ClearMessages();
}

/// <summary>What one camera's walkie button shows.</summary>
public enum WalkieState
{
    Idle,
    /// <summary>This studio is talking to the camera.</summary>
    Transmitting,
    /// <summary>The camera's audio is playing here.</summary>
    Receiving,
}

/// <summary>What a release of the walkie button asks the view to do next.</summary>
public enum WalkieReleaseResult
{
    Nothing,
    /// <summary>A transmit ended.</summary>
    StoppedTransmitting,
    /// <summary>A tap: open the messages popover.</summary>
    OpenMessages,
}
