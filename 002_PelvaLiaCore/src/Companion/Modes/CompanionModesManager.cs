using PelvaLia.Core.Companion.Master;

namespace PelvaLia.Core.Companion.Modes;

/// <summary>
/// The mode-access brain — stored grants (via the store), pending requests, and
/// the roster's access controls. The master control is wired back by the host
/// after construction.
/// </summary>
public sealed class CompanionModesManager
{
    private readonly ICompanionModeStore _store;
    private readonly ICompanionModuleGate _gate;
    private readonly ICompanionDeviceDirectory _devices;
    private readonly ICompanionSender _sender;
    private readonly ICompanionModesHost _host;
    private readonly TimeProvider _time;

    public CompanionModesManager(
        ICompanionModeStore store,
        ICompanionModuleGate gate,
        ICompanionDeviceDirectory devices,
        ICompanionSender sender,
        ICompanionModesHost host,
        TimeProvider? time = null)
    {
        _store = store;
        _gate = gate;
        _devices = devices;
        _sender = sender;
        _host = host;
        // A null time provider falls back to the system clock, which is where RequestedAt on new
        // requests comes from.
        _time = time ?? TimeProvider.System;
    }

    /// <summary>The master-control collaborator, wired after construction by the host.</summary>
    public IMasterControl? MasterControl { get; set; }

    /// <summary>Invoked with the delta whenever a device's stored modes change.</summary>
    public event Action<CompanionModesChanged>? ModesChanged;

    /// <summary>
    /// Raises <see cref="ModesChanged"/> for a change made outside the
    /// manager's own API.
    /// </summary>
    public void NotifyChanged(
        Guid deviceId,
        IReadOnlySet<CompanionMode> added,
        IReadOnlySet<CompanionMode> removed)
        => ModesChanged?.Invoke(new CompanionModesChanged(deviceId, added, removed));

    /// <summary>Wire failures from sends, observable like every other failure seam.</summary>
    public Action<Exception>? SendFailed { get; set; }

    /// <summary>Requests awaiting the admin's answer, oldest first.</summary>
    public List<PendingModeRequest> PendingModeRequests { get; } = [];

    /// <summary>Devices the roster flags as monitors.</summary>
    public HashSet<Guid> MonitorRoleDeviceIds { get; } = [];

    /// <summary>Each device's current sports role.</summary>
    public Dictionary<Guid, string> SportsRoles { get; } = [];

    /// <summary>The latest sports role each device has asked for.</summary>
    public Dictionary<Guid, string> SportsRoleRequests { get; } = [];

    /// <summary>
    /// This parses the store on every call and returns a new set, so callers may mutate it. It
    /// ignores whether a mode is currently offered; GrantedModes applies that filter.
    /// </summary>
    public HashSet<CompanionMode> StoredModes(Guid deviceId) =>
        CompanionModes.ParseStored(_store.GetStored(deviceId)).ToHashSet();

    /// <summary>
    /// The grant effective *right now* — both what's stored and what the
    /// roster's access controls still offer: switching a module off gates the
    /// capability without deleting the grant, so restoring offers it again.
    /// </summary>
    public HashSet<CompanionMode> GrantedModes(Guid deviceId) =>
        StoredModes(deviceId).Where(m => CompanionModes.IsOffered(m, _gate)).ToHashSet();

    /// <summary>Is <paramref name="mode"/> both stored and currently offered for the device?</summary>
    public bool IsModeGranted(CompanionMode mode, Guid deviceId) =>
        CompanionModes.IsOffered(mode, _gate) && StoredModes(deviceId).Contains(mode);

    /// <summary>The offered modes this device has asked for and not yet been answered.</summary>
    public HashSet<CompanionMode> PendingModes(Guid deviceId)
    {
        // Pending is the queued request's modes plus the host's registration-time modes, with
        // unoffered ones removed. A queued mode whose module is switched off stays in the request
        // and shows as pending again once the module is offered.
        var pending = PendingModeRequests
            .Where(r => r.DeviceId == deviceId)
            .SelectMany(r => r.Modes)
            .ToHashSet();
        pending.UnionWith(_host.PendingRegistrationModes(deviceId));
        pending.RemoveWhere(m => !CompanionModes.IsOffered(m, _gate));
        return pending;
    }

    /// <summary>
    /// Read-only because display is derived from modes. The roster's monitor
    /// flag makes a device monitor-only; otherwise it is monitor-only unless
    /// Camera is granted.
    /// </summary>
    public bool IsMonitorOnlyByModes(Guid deviceId)
        => MonitorRoleDeviceIds.Contains(deviceId)
           || !IsModeGranted(CompanionMode.Camera, deviceId);

    /// <summary>Recomputes monitor-only from the modes and hands it to the host.</summary>
    public void ReevaluateMonitorOnly(Guid deviceId)
        => _host.ApplyMonitorOnly(deviceId, IsMonitorOnlyByModes(deviceId));

    /// <summary>
    /// Replaces the stored set outright — how the People card treats every grant
    /// as a user choice: unticking Camera makes the device a monitor only,
    /// ticking Camera makes it a camera.
    /// </summary>
    /// <returns>The modes revoked by this replacement, whether or not they were offered then.</returns>
    public HashSet<CompanionMode> SetStoredModes(
        ISet<CompanionMode> modes, Guid deviceId, bool announce = true)
    {
        var previous = StoredModes(deviceId);
        // An unchanged set writes nothing and raises no event. When announcing, it still resends
        // state so the phone can resync, and it reports nothing revoked.
        if (previous.SetEquals(modes))
        {
            if (announce) SendModeState(deviceId);
            return [];
        }

        // Stored in Ordered wire-id form, so the same set always persists in the same order.
        _store.Store(deviceId, CompanionModes.Ordered(modes).Select(CompanionModes.WireId).ToList());
        var revoked = previous.Except(modes).ToHashSet();
        var added = modes.Except(previous).ToHashSet();
        // Order of side effects: master cleanup, then sports-role reset, then monitor-only
        // re-evaluation, then the event and the send.
        if (revoked.Contains(CompanionMode.MasterMode)) MasterControl?.OnMasterModeRemoved(deviceId);
        foreach (var mode in revoked)
        {
            // Only a revoked mode whose sports role equals the device's current role resets that
            // role to "camera". Roles tied to modes still granted are left alone.
            if (CompanionModes.SportsRole(mode) is { } revokedRole
                && SportsRoles.TryGetValue(deviceId, out var roleNow)
                && roleNow == revokedRole)
                SportsRoles[deviceId] = "camera";
        }
        // A device the directory no longer knows gets no monitor-only re-evaluation.
        if (_devices.Get(deviceId) is not null) ReevaluateMonitorOnly(deviceId);
        // With announce false, the event and the send are skipped, but the store, master, role and
        // monitor-only changes still happen.
        if (announce)
        {
            ModesChanged?.Invoke(new CompanionModesChanged(deviceId, added, revoked));
            SendModeState(deviceId);
        }
        return revoked;
    }

    /// <summary>Grants <paramref name="modes"/> outright (admin editing directly).</summary>
    public void GrantModes(IEnumerable<CompanionMode> modes, Guid deviceId)
    {
        var set = StoredModes(deviceId);
        set.UnionWith(modes);
        SetStoredModes(set, deviceId);
    }

    /// <summary>Revokes <paramref name="modes"/> (admin editing directly).</summary>
    public void RevokeModes(IEnumerable<CompanionMode> modes, Guid deviceId)
    {
        var set = StoredModes(deviceId);
        set.ExceptWith(modes);
        SetStoredModes(set, deviceId);
    }

    /// <summary>
    /// Drops pending requests and grants for a roster row going away.
    /// <see cref="SetStoredModes"/> already emits the master and monitor-axis
    /// cleanup for revoked grants.
    /// </summary>
    public void ForgetDevice(Guid deviceId)
    {
        // Requests and the host key are cleared before the grant is emptied, so the closing
        // SetStoredModes no longer reports them as pending.
        PendingModeRequests.RemoveAll(r => r.DeviceId == deviceId);
        SportsRoleRequests.Remove(deviceId);
        _host.DeleteDeviceKey(deviceId);
        SetStoredModes(new HashSet<CompanionMode>(), deviceId);
    }

    /// <summary>
    /// Both mode fields, ready for the init and mode-state payloads.
    /// <paramref name="deviceId"/> null (a fresh first-run device) reports
    /// Offered only.
    /// </summary>
    public Dictionary<string, string> ModeOfferPayload(Guid? deviceId) => new()
    {
        ["offered"] = CompanionModes.Wire(CompanionModes.Offered(_gate)),
        ["granted"] = deviceId is { } id ? CompanionModes.Wire(GrantedModes(id)) : "",
    };

    /// <summary>Sends a device its current offered/granted/pending mode state.</summary>
    public void SendModeState(Guid deviceId)
    {
        var device = _devices.Get(deviceId);
        // Disconnected or unknown devices are skipped without a message.
        if (device is not { IsConnected: true }) return;
        var data = ModeOfferPayload(deviceId);
        data["pending"] = CompanionModes.Wire(PendingModes(deviceId));
        Send(deviceId, "companionModeState", data);
    }

    public void SendModeStateToAll()
    {
        foreach (var device in _devices.Devices) SendModeState(device.DeviceId);
    }

    /// <summary>
    /// A phone asked for modes from its permission sheet: already-granted ones
    /// are dropped (the sheet only opens with something new), the rest queued
    /// for the admin.
    /// </summary>
    public void RequestModes(
        IEnumerable<CompanionMode> modes, Guid deviceId, bool asksForControl = false)
    {
        // Only modes that are offered and not yet granted count. If none remain, the phone just
        // gets its state back, with no request, event or operator alert.
        var granted = GrantedModes(deviceId);
        var fresh = CompanionModes.Ordered(modes.Where(
            m => CompanionModes.IsOffered(m, _gate) && !granted.Contains(m)));
        if (fresh.Count == 0)
        {
            SendModeState(deviceId);
            return;
        }
        var request = PendingModeRequests.FirstOrDefault(r => r.DeviceId == deviceId);
        if (request is not null)
        {
            // One outstanding request per device: later asks merge into it, so
            // their control intent rides along rather than being dropped.
            request.Modes = CompanionModes.Ordered(request.Modes.Concat(fresh));
            request.AsksForControl |= asksForControl;
        }
        else
        {
            // RequestedAt is set only when the request is created; merges keep the first time, so
            // the list stays oldest first.
            PendingModeRequests.Add(new PendingModeRequest
            {
                DeviceId = deviceId,
                Modes = fresh,
                RequestedAt = _time.GetUtcNow(),
                AsksForControl = asksForControl,
            });
        }
        // Keep only the latest requested role.
        if (fresh.Select(m => CompanionModes.SportsRole(m)).LastOrDefault(r => r is not null) is { } freshRole)
            SportsRoleRequests[deviceId] = freshRole;
        // Surface the request eagerly (modes changed = offered − granted, now).
        ModesChanged?.Invoke(new CompanionModesChanged(deviceId, NoModes, NoModes));
        SendModeState(deviceId);
        // An unknown device still raises the alert, with an empty name. The alert key is per
        // device, "modes.{deviceId}".
        var name = _devices.Get(deviceId)?.DeviceName ?? "";
        _host.AlertOperator(
            $"modes.{deviceId}",
            "Companion Request",
            asksForControl ? $"{name} is asking for control." : $"{name} is asking for more permissions.");
    }

    /// <summary>
    /// Grants exactly what the admin checked (possibly nothing — "Not Now")
    /// and clears the request. Denying Master Mode of a control request sends a
    /// rejection.
    /// </summary>
    public void AnswerModeRequest(Guid requestId, IEnumerable<CompanionMode> allowing)
    {
        // An unknown or already-answered request id is ignored. The request is removed before
        // granting, so the state sent by GrantModes no longer lists it.
        var index = PendingModeRequests.FindIndex(r => r.Id == requestId);
        if (index < 0) return;
        var request = PendingModeRequests[index];
        PendingModeRequests.RemoveAt(index);
        var deviceId = request.DeviceId;
        // Allowed modes are filtered only by what is offered, not by what the request contained.
        var allowed = allowing.Where(m => CompanionModes.IsOffered(m, _gate)).ToHashSet();
        // The role request is settled when its mode was requested or allowed, but the role is
        // applied only if that mode was allowed. A denied role mode simply drops the role request.
        if (SportsRoleRequests.TryGetValue(deviceId, out var requestedRole)
            && CompanionModes.FromSportsRole(requestedRole) is { } requestedMode
            && (request.Modes.Contains(requestedMode) || allowed.Contains(requestedMode)))
        {
            SportsRoleRequests.Remove(deviceId);
            if (allowed.Contains(requestedMode)) SportsRoles[deviceId] = requestedRole;
        }
        // Nothing allowed means nothing in the store changes, so the state send and an empty
        // change notice are what clear the closed request on both sides.
        if (allowed.Count == 0)
        {
            SendModeState(deviceId);
            ModesChanged?.Invoke(new CompanionModesChanged(deviceId, NoModes, NoModes));
        }
        else
        {
            GrantModes(allowed, deviceId);
        }
        // Control handling applies only to control requests from devices the directory still
        // knows.
        if (request.AsksForControl && _devices.Get(deviceId) is not null)
        {
            if (allowed.Contains(CompanionMode.MasterMode))
                MasterControl?.GiveMasterControl(deviceId);
            else if (request.Modes.Contains(CompanionMode.MasterMode))
                MasterControl?.SendMasterModeRejected(deviceId, "Request denied");
        }
    }

    /// <summary>
    /// The sheet's Deny: refuses these modes without closing the request — the
    /// still-checked ones stay in the same outstanding request so the sheet can
    /// reopen with them; only an empty remainder auto-finishes it.
    /// </summary>
    public void DenyPendingModes(IEnumerable<CompanionMode> modes, Guid deviceId)
    {
        var denied = modes.ToHashSet();
        var request = PendingModeRequests.FirstOrDefault(r => r.DeviceId == deviceId);
        if (request is null)
        {
            SendModeState(deviceId);
            return;
        }
        var remaining = request.Modes.Where(m => !denied.Contains(m)).ToList();
        // Denying every remaining mode closes the request through AnswerModeRequest with nothing
        // allowed. That also sends the master rejection when the request asked for control and
        // held Master Mode.
        if (remaining.Count == 0)
        {
            AnswerModeRequest(request.Id, []);
            return;
        }
        request.Modes = remaining;
        if (SportsRoleRequests.TryGetValue(deviceId, out var deniedRole)
            && CompanionModes.FromSportsRole(deniedRole) is { } deniedMode
            && denied.Contains(deniedMode))
            SportsRoleRequests.Remove(deviceId);
        if (denied.Contains(CompanionMode.MasterMode) && request.AsksForControl
            && _devices.Get(deviceId) is not null)
        {
            // Cleared so that a later answer to this request sends neither a second rejection nor
            // master control.
            request.AsksForControl = false;
            MasterControl?.SendMasterModeRejected(deviceId, "Request denied");
        }
        ModesChanged?.Invoke(new CompanionModesChanged(deviceId, NoModes, NoModes));
        SendModeState(deviceId);
    }

    /// <summary>
    /// Removes <paramref name="modes"/> from a device's outstanding request
    /// because the phone released or reverted them — deliberately sends
    /// nothing.
    /// </summary>
    public void ClearPendingModes(IEnumerable<CompanionMode> modes, Guid deviceId)
    {
        var cleared = modes.ToHashSet();
        var request = PendingModeRequests.FirstOrDefault(r => r.DeviceId == deviceId);
        if (request is null) return;
        var remaining = request.Modes.Where(m => !cleared.Contains(m)).ToList();
        // An emptied request is removed outright, with no event and no send.
        if (remaining.Count == 0) PendingModeRequests.Remove(request);
        else request.Modes = remaining;
    }

    /// <summary>A phone's <c>companionModeRequest</c> — an admission re-ask.</summary>
    public void HandleModeRequest(Guid deviceId, IReadOnlyDictionary<string, string> payload)
        => RequestModes(CompanionModes.Parse(payload.GetValueOrDefault("modes")), deviceId);

    /// <summary>
    /// A phone's <c>companionModeRelease</c> — a revert: the released modes
    /// leave the pending request and the grant.
    /// </summary>
    public void HandleModeRelease(Guid deviceId, IReadOnlyDictionary<string, string> payload)
    {
        // An empty or missing "modes" entry is a no-op.
        var released = CompanionModes.Parse(payload.GetValueOrDefault("modes"));
        if (released.Count == 0) return;
        // Pending is cleared before revoking, so the state sent during the revoke no longer shows
        // the released modes as pending.
        ClearPendingModes(released, deviceId);
        RevokeModes(released, deviceId);
    }

    /// <summary>SetMode: grant (clears any pending) or revoke one mode.</summary>
    public void SetMode(CompanionMode mode, bool allowed, Guid deviceId)
    {
        if (allowed)
        {
            // Pending is cleared first, so the state sent by the grant does not still list this
            // mode as pending.
            ClearPendingModes([mode], deviceId);
            GrantModes([mode], deviceId);
        }
        else
        {
            RevokeModes([mode], deviceId);
        }
    }

    /// <summary>Sends one message to a device, routing wire failures to <see cref="SendFailed"/>.</summary>
    private void Send(Guid deviceId, string type, IReadOnlyDictionary<string, string> payload)
        => CompanionSend.Fire(_sender, deviceId, type, payload, SendFailed);

    /// <summary>The always-empty arguments for a pointless-but-needed change notice.</summary>
    private static readonly IReadOnlySet<CompanionMode> NoModes = new HashSet<CompanionMode>();
}
