using System.Collections.Concurrent;

namespace PelvaLia.Core.Companion.Link;

/// <summary>
/// Master↔Companion talk-back: the outbound push chain (start → audio → stop),
/// the inbound receive chain, and the shared message log with per-camera
/// bubbles and unread counts.
///
/// Incoming audio is only accepted while nothing is being transmitted, so a
/// Master does not loop its own mic back through its speakers.
/// </summary>
public sealed class WalkieTalkieService
{
    private CompanionCameraManager _manager;
    private IWalkieAudio _audio;
    private readonly object _gate = new();
    private readonly TimeProvider _time;
    private readonly List<WalkieTalkieMessage> _messages = [];
    private readonly Dictionary<Guid, List<WalkieTalkieMessage>> _bubbles = [];
    private readonly Dictionary<Guid, DateTimeOffset> _lastRead = [];
    private readonly HashSet<Guid> _receiving = [];
    private int _maxHistory;
    private int _maxBubblesPerCamera;

    /// <summary>Device being transmitted to, or none (receive-only).</summary>
    public Guid? TransmittingTo { get; private set; }

    /// <summary>Cameras currently playing incoming walkie audio.</summary>
    public IReadOnlySet<Guid> ReceivingFrom
    {
        // Returns a copy, so callers can enumerate it without holding the lock while packets and
        // stops change the set.
        get { lock (_gate) return _receiving.ToHashSet(); }
    }

    /// <summary>Fires when a camera's incoming audio stream starts.</summary>
    public event Action<Guid>? StartedReceiving;

    /// <summary>Fires when a camera's incoming audio stream stops.</summary>
    public event Action<Guid>? StoppedReceiving;

    /// <summary>Fires when a message is appended (outgoing or incoming).</summary>
    public event Action<WalkieTalkieMessage>? MessageAdded;

    /// <summary>Fires after the start packet is sent to the chosen device.</summary>
    public event Action<Guid>? TransmitStarted;

    /// <summary>Fires after the stop packet is sent.</summary>
    public event Action? TransmitStopped;

    /// <summary>Snapshot of the journal.</summary>
    public IReadOnlyList<WalkieTalkieMessage> Messages
    {
        get { lock (_gate) return _messages.ToList(); }
    }

    /// <summary>
    /// maxHistory caps the journal (oldest dropped beyond it);
    /// maxBubblesPerCamera caps each camera's bubble list.
    /// </summary>
    public WalkieTalkieService(
        CompanionCameraManager manager,
        IWalkieAudio audio,
        int maxHistory = 1000,
        int maxBubblesPerCamera = 20,
        TimeProvider? time = null)
    {
        _manager = manager;
        _audio = audio;
        _maxHistory = maxHistory;
        _maxBubblesPerCamera = maxBubblesPerCamera;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>Hooks the manager's inbound events.</summary>
    public void Attach()
    {
        _manager.WalkieAudioReceived += (bytes, device) => ReceiveAudio(bytes, device);
        _manager.WalkieStopped += StopReceiving;
    }

    /// <summary>Starts talking to one device (one at a time).</summary>
    public void StartTransmitting(Guid deviceId)
    {
        // The target is set before the start packet goes out, so ReceiveAudio drops inbound
        // packets from this point on.
        lock (_gate) TransmittingTo = deviceId;
        _manager.SendWalkieStart(deviceId);
        TransmitStarted?.Invoke(deviceId);
        MarkRead(deviceId); // your own activity never counts as unread
        AddMessage(WalkieTalkieMessage.Create(
            "Transmitting to Companion " + _manager.Camera(deviceId)?.AssignedName,
            isOutgoing: true, senderName: "You", deviceId, at: _time.GetUtcNow()));
    }

    /// <summary>Sends one captured mic window to the device being talked to.</summary>
    public void SendAudio(ReadOnlySpan<float> samples, uint sampleRate)
    {
        Guid? target;
        lock (_gate) target = TransmittingTo;
        // Audio captured while no transmit is active is dropped, and empty windows are never sent.
        if (target is not { } deviceId) return;
        if (samples.Length > 0)
            _manager.SendWalkieAudio(Audio.WalkiePacket.Encode(sampleRate, samples), deviceId);
    }

    /// <summary>Ends the transmit and frees the selector.</summary>
    public void StopTransmitting()
    {
        Guid? was;
        lock (_gate)
        {
            was = TransmittingTo;
            TransmittingTo = null;
        }
        // A stop packet goes out only if a transmit was active, but TransmitStopped fires either
        // way.
        if (was is { } deviceId)
            _manager.SendWalkieStop(deviceId);
        TransmitStopped?.Invoke();
    }

    /// <summary>Decodes and plays one incoming packet.</summary>
    public void ReceiveAudio(byte[] data, Guid deviceId)
    {
        bool started;
        lock (_gate)
        {
            if (TransmittingTo is not null) return; // half-duplex: never loop our own mic
            // An undecodable packet leaves the receiving set unchanged, so no start event fires
            // for it.
            if (!Audio.WalkiePacket.TryDecode(data, out var sampleRate, out var samples)) return;
            // Add is true only for the first packet of a stream, so StartedReceiving fires once
            // until StopReceiving removes the device.
            started = _receiving.Add(deviceId);
            _audio.Play(deviceId, sampleRate, samples);
        }
        // Raised after the lock is released, so handlers never run while _gate is held.
        if (!started) return;
        // A phone that starts talking leaves an incoming message, which counts as unread.
        var name = _manager.Camera(deviceId)?.AssignedName;
        AddMessage(WalkieTalkieMessage.Create("Companion " + name + " is talking",
            isOutgoing: false, senderName: "Companion " + name, deviceId, at: _time.GetUtcNow()));
        StartedReceiving?.Invoke(deviceId);
    }

    /// <summary>Handles an incoming stop (or a local reset).</summary>
    public void StopReceiving(Guid deviceId)
    {
        lock (_gate)
        {
            // An unknown or already stopped device is ignored, so duplicate stops neither repeat
            // StopPlaying nor the event.
            if (!_receiving.Remove(deviceId)) return;
        }
        _audio.StopPlaying(deviceId);
        StoppedReceiving?.Invoke(deviceId);
    }

    /// <summary>Appends to the journal (capped) and to the sender's bubble list.</summary>
    public void AddMessage(WalkieTalkieMessage message)
    {
        lock (_gate)
        {
            _messages.Add(message);
            // The oldest entries go first: with maxHistory 1000, the 1001st message evicts the
            // first.
            if (_messages.Count > _maxHistory)
                _messages.RemoveRange(0, _messages.Count - _maxHistory);

            // Messages without a camera go to the journal only.
            if (message.CameraId is { } cameraId)
            {
                if (!_bubbles.TryGetValue(cameraId, out var box))
                    _bubbles[cameraId] = box = [];
                box.Add(message);
                // Same oldest-first trim per camera: with the default of 20, the 21st bubble drops
                // the first.
                if (box.Count > _maxBubblesPerCamera)
                    box.RemoveRange(0, box.Count - _maxBubblesPerCamera);
            }
        }
        // Raised outside the lock, like the receive events.
        MessageAdded?.Invoke(message);
    }

    /// <summary>The per-camera bubbles to draw; empty when never talked to.</summary>
    public IReadOnlyList<WalkieTalkieMessage> VisibleBubbles(Guid cameraId)
    {
        lock (_gate)
        {
            return _bubbles.TryGetValue(cameraId, out var box) ? box.ToList() : [];
        }
    }

    /// <summary>
    /// Wipes the whole journal, unread state and all bubbles
    /// (transmitting/receiving state is untouched).
    /// </summary>
    public void ClearMessages()
    {
        lock (_gate)
        {
            _messages.Clear();
            _bubbles.Clear();
            _lastRead.Clear();
        }
    }

    /// <summary>
    /// Removes one camera's bubbles, leaving the shared journal and the
    /// unread state intact.
    /// </summary>
    public void DismissBubbles(Guid cameraId)
    {
        lock (_gate) _bubbles.Remove(cameraId);
    }

    /// <summary>Marks one camera's chat as read (opening it, or sending).</summary>
    public void MarkRead(Guid cameraId)
    {
        // Messages whose Timestamp is at or before this instant no longer count as unread.
        lock (_gate) _lastRead[cameraId] = _time.GetUtcNow();
    }

    /// <summary>
    /// Incoming messages from that camera newer than its last-read marker
    /// (never read = all of them).
    /// </summary>
    public int UnreadCount(Guid cameraId)
    {
        lock (_gate)
        {
            // MinValue makes every incoming message from a camera count when it was never marked
            // read.
            var last = _lastRead.TryGetValue(cameraId, out var read) ? read : DateTimeOffset.MinValue;
            // Only the capped journal is scanned, so messages trimmed by maxHistory stop counting;
            // outgoing ones never count.
            return _messages.Count(m =>
                !m.IsOutgoing && m.CameraId == cameraId && m.Timestamp > last);
        }
    }
}
