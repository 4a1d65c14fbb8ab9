/*
 * Implements the companion-camera control verbs on top of the camera manager, the master-mode
 * controller and the policy store, and returns a ControlResult from each. Most verbs first find a
 * companion through Resolve and fail with unknown_companion when it finds none. Changes go to the
 * manager and are recorded on the call through Note. Capture policies are also persisted in the
 * store, keyed by StableSourceId. Remote settings and zoom are sent to the device, and its later
 * reports carry the outcome. The read-only verbs build JSON from the manager's current state.
 */
using System.Text.Json.Nodes;
using PelvaLia.Core.Companion.Link;
using PelvaLia.Core.Companion.Master;
using PelvaLia.Core.Companion.Policy;

namespace PelvaLia.Core.Control
{
    /// <summary>
    /// Control commands for companion cameras: listing, readiness, grouping,
    /// capture policy, remote settings and zoom.
    /// </summary>
    public sealed class CompanionControlCommands
    {
        private CompanionCameraManager manager;
        private MasterModeController master;
        private ICompanionPolicyStore policies;

        public CompanionControlCommands(CompanionCameraManager manager, MasterModeController master,
                                        ICompanionPolicyStore policies)
        {
            this.manager = manager;
            this.master = master;
            this.policies = policies;
        }

        /// <summary>
        /// Matching runs in order: device id, then exact assigned name, then substring. An exact
        /// "Cam 1" therefore wins over "Cam 10", and among several substring hits the first
        /// registered camera is returned. The id comparison ignores case, so the uppercased ids
        /// that Cameras emits resolve.
        /// </summary>
        public CompanionCameraState Resolve(string needle)
        {
            if (string.IsNullOrEmpty(needle)) return null;
            var cameras = manager.RegisteredCameras;
            return cameras.FirstOrDefault(c => string.Equals(c.DeviceId.ToString(), needle,
                       StringComparison.OrdinalIgnoreCase))
                ?? cameras.FirstOrDefault(c => string.Equals(c.AssignedName, needle,
                       StringComparison.OrdinalIgnoreCase))
                ?? cameras.FirstOrDefault(c => c.AssignedName.Contains(needle,
                       StringComparison.OrdinalIgnoreCase));
        }

        private static ControlResult NoCompanion() =>
            ControlResult.Fail("unknown_companion", "No companion camera matches that.");

        public ControlResult Cameras()
        {
            var arr = new JsonArray();
            // A null BatteryLevel is emitted as -1, so clients should read negative values as
            // unknown.
            foreach (var c in manager.RegisteredCameras)
                arr.Add(new JsonObject
                {
                    ["deviceId"] = c.DeviceId.ToString().ToUpperInvariant(),
                    ["name"] = c.AssignedName,
                    ["isConnected"] = c.IsConnected,
                    ["isReady"] = c.IsReady,
                    ["battery"] = c.BatteryLevel ?? -1
                });
            return ControlResult.Ok(("companions", arr));
        }

        /// <summary>
        /// The master_mode verb. "status" (or no action) reports who holds master mode and which
        /// requests wait; "grant" gives it to the named camera, granting its waiting request when it
        /// has one; "deny" refuses the named camera's waiting request; "revoke" takes it back.
        /// A camera is named as a companion is, or as any studio camera the resolver knows.
        /// </summary>
        public ControlResult MasterMode(ControlCall call, string action, string? camera, Func<string, Guid?> resolveCamera)
        {
            // An empty camera gives no target. Otherwise a companion match is tried first. Failing
            // that, the studio resolver's Guid is matched against StableSourceId, so a studio
            // camera name can reach the companion behind it.
            CompanionCameraState? Target() => camera is not { Length: > 0 } needle ? null
                : Resolve(needle) ?? (resolveCamera(needle) is { } id
                    ? manager.RegisteredCameras.FirstOrDefault(c => c.StableSourceId == id)
                    : null);
            PendingMasterModeRequest? PendingFor(Guid device) =>
                master.PendingRequests.FirstOrDefault(r => r.DeviceId == device);
            // Reports the holder's assigned name while it is still registered, otherwise its
            // uppercased device id, and null when no one holds master mode.
            string? Holder() => master.MasterModeDeviceId is { } d
                ? manager.RegisteredCameras.FirstOrDefault(c => c.DeviceId == d)?.AssignedName ?? d.ToString().ToUpperInvariant()
                : null;

            switch (action)
            {
                case "" or "status":
                    var pending = new JsonArray();
                    foreach (var r in master.PendingRequests)
                        pending.Add(new JsonObject
                        {
                            ["deviceId"] = r.DeviceId.ToString().ToUpperInvariant(),
                            ["camera"] = r.CameraName,
                        });
                    return ControlResult.Ok(("holder", Holder()), ("pending", pending));
                case "grant":
                {
                    if (Target() is not { } target) return NoCompanion();
                    // When the target has a waiting request, it is granted by request id.
                    // Otherwise GrantTo assigns master mode directly, so a camera can be granted
                    // without having asked.
                    if (PendingFor(target.DeviceId) is { } request) master.GrantRequest(request.Id);
                    else master.GrantTo(target.DeviceId);
                    call.Note("Gave master mode to " + target.AssignedName);
                    return ControlResult.Ok(("holder", Holder()));
                }
                case "deny":
                {
                    if (Target() is not { } target) return NoCompanion();
                    // Deny needs a waiting request; a camera that never asked gets no_request
                    // rather than a quiet success.
                    if (PendingFor(target.DeviceId) is not { } request)
                        return ControlResult.Fail("no_request", "That camera has not asked for master mode.");
                    master.RejectRequest(request.Id);
                    call.Note("Refused master mode to " + target.AssignedName);
                    return ControlResult.Ok(("holder", Holder()));
                }
                // Revoke takes no camera, and the reported holder is read after the call.
                case "revoke":
                    master.Revoke();
                    call.Note("Took master mode back");
                    return ControlResult.Ok(("holder", Holder()));
                // Actions match exactly and are case-sensitive, so "Grant" lands here.
                default:
                    return ControlResult.Fail("invalid_params", "action must be status, grant, deny or revoke.");
            }
        }

        public ControlResult Ready(ControlCall call, string camera, bool ready)
        {
            var c = Resolve(camera);
            if (c is null) return NoCompanion();
            manager.SetReadyStatus(c.DeviceId, ready);
            // The result echoes the requested value rather than re-reading the manager's state.
            return ControlResult.Ok(("camera", c.AssignedName), ("isReady", ready));
        }

        public ControlResult Disconnect(ControlCall call, string camera, bool block)
        {
            var c = Resolve(camera);
            if (c is null) return NoCompanion();
            // The name is read before the disconnect call, so the note and result use it as it
            // stood beforehand.
            var name = c.AssignedName;
            if (block) manager.DisconnectAndBlockCamera(c.DeviceId);
            else manager.DisconnectCamera(c.DeviceId);
            call.Note($"Disconnected companion {name}");
            return ControlResult.Ok(("camera", name), ("blocked", block));
        }

        public ControlResult Group(ControlCall call, string camera, string group, Action<CompanionCameraState, string> reassign)
        {
            var c = Resolve(camera);
            // An unresolved camera fails with bad_params here, not unknown_companion.
            if (c is null || group is null) return ControlResult.Fail("bad_params", "camera and group are required.");
            // The note and result read AssignedName after reassign and the notify call, so they
            // show any name the delegate set.
            reassign(c, group);
            manager.NotifyAssignedNameChanged(c);
            call.Note($"Moved companion {c.AssignedName} to group {group}");
            return ControlResult.Ok(("camera", c.AssignedName), ("group", group));
        }

        // ---- Capture policy (storage, quality, audio, stabilization) ----

        private JsonObject PolicyObject(CompanionCameraState c, CompanionCapturePolicy p)
        {
            // Payload keys are copied after the camera entry, giving the policy payload plus the
            // camera name.
            var o = new JsonObject { ["camera"] = c.AssignedName };
            foreach (var (k, v) in p.ToPayload())
                o[k] = v;
            return o;
        }

        public ControlResult PolicyGet(string camera)
        {
            var c = Resolve(camera);
            if (c is null) return NoCompanion();
            return ControlResult.Ok(PolicyObject(c, policies.Get(c.StableSourceId)));
        }

        public ControlResult PolicySet(ControlCall call, string camera, string storage, string audio,
                                       string stabilization, string quality)
        {
            // An empty camera targets every registered camera, and the result then lists each
            // under "cameras".
            var single = !string.IsNullOrEmpty(camera);
            List<CompanionCameraState> targets;
            if (single)
            {
                var c = Resolve(camera);
                if (c is null) return NoCompanion();
                targets = new List<CompanionCameraState> { c };
            }
            else
            {
                targets = manager.RegisteredCameras.ToList();
                if (targets.Count == 0) return ControlResult.Fail("unknown_companion", "No companion cameras are registered.");
            }

            var written = new JsonArray();
            foreach (var c in targets)
            {
                // Each field is parsed on its own. A value its parser returns null for keeps the
                // stored field, so a call naming only storage changes only storage.
                var policy = policies.Get(c.StableSourceId);
                if (CompanionPolicyNames.ParseStorage(storage) is { } store) policy = policy with { Storage = store };
                if (CompanionPolicyNames.ParseAudio(audio) is { } aud) policy = policy with { Audio = aud };
                if (CompanionPolicyNames.ParseStabilization(stabilization) is { } stab) policy = policy with { Stabilization = stab };
                if (CompanionPolicyNames.ParseQuality(quality) is { } q) policy = policy with { Quality = q };

                // The policy is stored before it is pushed. "pushed" reflects whether the camera
                // was connected at that moment, not a confirmation from the camera.
                policies.Set(c.StableSourceId, policy);
                manager.UpdateCapturePolicy(c.DeviceId, policy);
                var entry = PolicyObject(c, policy);
                entry["pushed"] = c.IsConnected;
                written.Add(entry);
            }
            call.Note($"Updated the capture policy on {string.Join(", ", targets.Select(t => t.AssignedName))}");
            // A single-camera call returns its entry directly. DeepClone is needed because the
            // node already has a parent in "written", and a JsonNode can have only one parent.
            if (single && written.Count > 0) return ControlResult.Ok((JsonObject)written[0]!.DeepClone());
            return ControlResult.Ok(("cameras", written));
        }

        // ---- Remote settings ---------------------------------------------
        // A companion reports its own settings catalog; changes are sent
        // asynchronously and confirmed or rejected by its next report.

        public ControlResult Settings(string camera)
        {
            var c = Resolve(camera);
            if (c is null) return NoCompanion();
            var report = c.RemoteSettings;
            // A null report means the companion has sent no settings catalog yet.
            if (report is null)
                return ControlResult.Fail("no_settings",
                    $"{c.AssignedName} has not reported its settings. Its camera app may need updating.");

            var settings = new JsonArray();
            foreach (var s in report.Settings)
            {
                var entry = new JsonObject
                {
                    ["key"] = s.Key,
                    ["label"] = s.Label,
                    ["section"] = s.Section,
                    ["kind"] = KindName(s.Kind),
                    ["value"] = s.Value,
                    ["enabled"] = s.IsEditable
                };
                // Optional fields are added only when the companion reports them, so clients must
                // allow for their absence.
                if (s.Options is { } options)
                {
                    var arr = new JsonArray();
                    foreach (var o in options)
                        arr.Add(new JsonObject { ["value"] = o.Value, ["label"] = o.Label });
                    entry["options"] = arr;
                }
                if (s.Min is { } min) entry["min"] = min;
                if (s.Max is { } max) entry["max"] = max;
                if (s.Step is { } step) entry["step"] = step;
                if (s.Unit is { } unit) entry["unit"] = unit;
                if (s.ManagedBy is { } managedBy) entry["managedBy"] = managedBy;
                if (s.Note is { } note) entry["note"] = note;
                settings.Add(entry);
            }

            var result = new JsonObject
            {
                ["camera"] = c.AssignedName,
                ["isConnected"] = c.IsConnected,
                ["settings"] = settings
            };
            // The rejected key and reason come from the latest report, which is how a failed
            // SetSetting surfaces.
            if (report.RejectedKey is { } rejected) result["rejectedKey"] = rejected;
            if (report.RejectedReason is { } reason) result["rejectedReason"] = reason;
            return ControlResult.Ok(result);
        }

        /// <summary>
        /// Only MultiChoice is spelled out in camelCase. Other kinds lowercase their whole enum
        /// name, which reads as camelCase only for one-word names.
        /// </summary>
        private static string KindName(CompanionRemoteSettingKind kind) =>
            kind == CompanionRemoteSettingKind.MultiChoice ? "multiChoice" : kind.ToString().ToLowerInvariant();

        public ControlResult SetSetting(ControlCall call, string camera, string key, string value)
        {
            var c = Resolve(camera);
            if (c is null) return NoCompanion();
            // Only an empty key is rejected here; the value is forwarded unchanged.
            if (string.IsNullOrEmpty(key)) return ControlResult.Fail("bad_params", "key and value are required.");
            // A disconnected companion fails immediately; nothing is queued for later.
            if (!c.IsConnected)
                return ControlResult.Fail("not_connected", $"{c.AssignedName} is not connected.");

            // "sent" only means the change was handed to the manager; confirmation arrives with
            // the phone's next settings report.
            manager.SetRemoteSetting(c.DeviceId, key, value);
            call.Note($"Sent {key} to {c.AssignedName}");
            return ControlResult.Ok(
                ("camera", c.AssignedName), ("key", key), ("value", value), ("sent", true),
                ("note", "Asynchronous: the phone's next settings report confirms or rejects it. Read companion_settings."));
        }

        // ---- Zoom ---------------------------------------------------------
        // Zoom is its own command rather than a remote setting; the result
        // reports the camera's declared zoom range.

        public ControlResult Zoom(ControlCall call, string camera, double factor, double seconds)
        {
            var c = Resolve(camera);
            if (c is null) return NoCompanion();
            var zoom = c.ZoomState;
            // Zoom needs a reported state that says zoom is supported; a missing state and an
            // unsupported one give the same no_zoom failure.
            if (zoom is null || !zoom.IsSupported)
                return ControlResult.Fail("no_zoom",
                    $"{c.AssignedName} has not reported zoom state, or cannot zoom.");

            // Negative durations clamp to zero, so seconds = -2 gives a duration of 0. The factor
            // is not clamped here.
            var duration = Math.Max(0, seconds);
            var applied = manager.SetZoom(c.StableSourceId, factor, duration);
            // A null from SetZoom is reported as not_connected. Otherwise the returned factor,
            // which may differ from the one requested, is reported alongside the camera's declared
            // min and max.
            if (applied is not { } value)
                return ControlResult.Fail("not_connected", $"{c.AssignedName} is not connected.");

            call.Note($"Zoomed {c.AssignedName} to {value}x");
            return ControlResult.Ok(
                ("camera", c.AssignedName), ("factor", value), ("seconds", duration),
                ("min", zoom.MinFactor), ("max", zoom.MaxFactor));
        }
    }
}
