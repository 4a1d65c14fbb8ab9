/*
 * Turns free-text camera references from control parameters into studio cameras, and carries the
 * studio, options and settings that command handlers share. Resolve tries a GUID, then a 1-based
 * position, then an exact label or name, then a subject lookup. PtzTargets widens "all"-style
 * phrases to every PTZ-capable camera. ControlContext routes parameter lookups through the
 * resolver and builds the unknown_camera failure.
 */
using System.Text.Json.Nodes;
using PelvaLia.Core.Companion.Link;
using PelvaLia.Core.Companion.Master;
using PelvaLia.Core.Companion.Policy;

namespace PelvaLia.Core.Control
{
    internal static class ControlCameraResolver
    {
        public static ControlCamera Resolve(IStudioCommands studio, string needle)
        {
            if (string.IsNullOrEmpty(needle)) return null;
            // A parsed GUID always yields a camera. Ids not in the ordered list get a placeholder
            // record labelled through CameraLabel.
            if (Guid.TryParse(needle, out var uuid))
                return studio.OrderedCameras().FirstOrDefault(c => c.Id == uuid)
                    ?? new ControlCamera(uuid, studio.CameraLabel(uuid), studio.CameraLabel(uuid), "", 0, false, false, false);

            var lower = needle.ToLowerInvariant().Trim();
            var cameras = studio.OrderedCameras();

            // Positional "camera3" / "cam 2".
            if (int.TryParse(lower.Replace("camera", "").Replace("cam", "").Trim(), out var n)
                && n >= 1 && n <= cameras.Count)
                return cameras[n - 1];

            foreach (var c in cameras)
                if (c.Label.ToLowerInvariant() == lower || c.Name.ToLowerInvariant() == lower) return c;

            if (studio.SubjectCamera(needle) is { } id)
                return cameras.FirstOrDefault(c => c.Id == id)
                    ?? new ControlCamera(id, studio.CameraLabel(id), studio.CameraLabel(id), "", 0, false, false, false);
            return null;
        }

        public static IReadOnlyList<ControlCamera> PtzTargets(IStudioCommands studio, string raw)
        {
            var trimmed = (raw ?? "").ToLowerInvariant().Trim();
            if (trimmed is "all" or "all cameras" or "every camera" or "everything")
                return studio.OrderedCameras().Where(c => c.PtzCapable).ToList();
            return Resolve(studio, raw) is { } c ? new[] { c } : Array.Empty<ControlCamera>();
        }
    }

    internal sealed record ControlCommand(
        ControlGate Gate,
        Func<ControlCall, JsonObject, ControlContext, Task<ControlResult>> Handler);

    internal sealed class ControlContext
    {
        public ControlContext(IStudioCommands studio, ControlServerOptions options, IControlSettings settings)
        {
            Studio = studio;
            Options = options;
            Settings = settings;
        }
        public IStudioCommands Studio { get; }
        public ControlServerOptions Options { get; }
        public IControlSettings Settings { get; }

        public ControlCamera Camera(JsonObject p, string key) => ControlCameraResolver.Resolve(Studio, ControlParams.Str(p, key));
        /// <summary>
        /// Substitutes "nil" for an absent key, so messages built by NoCamera still name something.
        /// </summary>
        public string Raw(JsonObject p, string key) => ControlParams.Str(p, key) ?? "nil";
        public ControlResult NoCamera(JsonObject p, string message) =>
            ControlResult.Fail("unknown_camera", message.Replace("{camera}", Raw(p, "camera")));
    }
}
