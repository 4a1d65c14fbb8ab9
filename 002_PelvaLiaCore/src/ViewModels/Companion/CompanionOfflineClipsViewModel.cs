using PelvaLia.Core.Companion.Link;
using PelvaLia.Core.Companion.Policy;
using PelvaLia.Core.Control;
using PelvaLia.Core.Localization;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelvaLia.Core.ViewModels.Companion;

public sealed record OfflineClipRow(
    Guid DeviceId,
    string Camera,
    string FileName,
    double DurationSeconds,
    DateTime Timestamp);

/// <summary>
/// The Studio-side list of footage the cameras shot on their own.
/// Where that footage lands is the camera's storage policy's business —
/// a high-resolution file the Studio downloads later, or nothing at all
/// when the recording on the Studio is the whole project. This list is
/// the bookkeeping either way.
/// </summary>
public sealed class CompanionOfflineClipsViewModel : IDisposable
{
    private readonly CompanionCameraManager _manager;
    private readonly ICompanionPolicyStore _policy;
    private readonly int _limit;
    private readonly List<OfflineClipRow> _clips = [];
    private readonly object _gate = new();

    public CompanionOfflineClipsViewModel(
        CompanionCameraManager manager,
        ICompanionPolicyStore policy,
        int limit = 50)
    {
        _manager = manager;
        _policy = policy;
        _limit = limit;
        // Dispose removes this handler, so a disposed list stops collecting clips.
        manager.OfflineVideoReceived += OnClip;
    }

    public event Action? Changed;

    private void OnClip(
        byte[] data,
        string fileName,
        double duration,
        DateTime timestamp,
        Guid deviceId,
        CompanionOfflineClipTiming timing) =>
        Add(deviceId, fileName, duration, timestamp);

    public void Add(Guid deviceId, string fileName, double duration, DateTime timestamp)
    {
        lock (_gate)
        {
            _clips.Add(new OfflineClipRow(
                deviceId,
                _manager.Camera(deviceId)?.AssignedName ?? "",
                fileName,
                duration,
                timestamp));
            // Clips are appended in arrival order, so trimming from the front drops the oldest.
            // With the default limit of 50, the 51st clip removes the first.
            if (_clips.Count > _limit)
                _clips.RemoveRange(0, _clips.Count - _limit);
        }
        // Raised after the lock is released, so handlers never run while _gate is held.
        Changed?.Invoke();
    }

    /// <summary>Newest first, for the device's page.</summary>
    public IReadOnlyList<OfflineClipRow> For(Guid deviceId)
    {
        lock (_gate)
        {
            // Reversing arrival order puts the newest first. The copy keeps later additions from
            // showing up in a list already handed out.
            return _clips.Where(c => c.DeviceId == deviceId).Reverse().ToList();
        }
    }

    /// <summary>
    /// Whether this camera's clips end up as files on disk the Studio
    /// can later collect — which is what decides how the page words
    /// itself.
    /// </summary>
    public bool FeedsDownloadLater(Guid deviceId) =>
        CompanionPolicyNames.RecordsLocally(_policy.Get(deviceId).Storage);

    /// <summary>One line of the per-device status caption.</summary>
    public string StatusText(Guid deviceId)
    {
        var storage = _policy.Get(deviceId).Storage;
        // The checks run in this order because the ISO wording applies only to cameras that keep a
        // file at all.
        if (!CompanionPolicyNames.RecordsLocally(storage))
            return L10n.Get(
                "This camera keeps no file; the Studio's recording is the only copy.");
        if (!CompanionPolicyNames.ReplacesStudioIsoRecording(storage))
            return L10n.Get(
                "The camera keeps a high-resolution file until you ask for it.");
        return L10n.Get(
            "The Studio collects this camera's high-resolution file after the shoot and skips its own ISO file.");
    }

    public void Dispose() =>
        _manager.OfflineVideoReceived -= OnClip;
}
