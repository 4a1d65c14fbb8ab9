using System.Collections.Generic;
using PelvaLia.Core.Models;
using PelvaLia.Core.Settings;
using System.Text.Json;
namespace PelvaLia.Core.Profiles {
    /// <summary>
    /// Everything a profile needs from the running app, gathered through one
    /// callback so the profile layer pulls instead of the app having to push
    /// into every mutation.
    /// </summary>
    public sealed class ProfileCapture {
        public required List<StudioScene> Scenes { get; set; }
        public required List<Overlay> Overlays { get; set; }
        /// <summary>Live app settings; only the profile-shaped subset is captured from this.</summary>
        public required AppSettings Settings { get; set; }
        public AutoLevels AutoLevels { get; set; } = new();
        public JsonElement? TeleprompterScript { get; set; }
        /// <summary>
        /// Capture copies this into a new dictionary, so later edits to the live one leave the
        /// profile unchanged.
        /// </summary>
        public Dictionary<string, JsonElement> PtzConfigs { get; set; } = [];
        /// <summary>
        /// Null is allowed. Capture stores this list itself rather than a copy.
        /// </summary>
        public List<JsonElement>? ActionSchedule { get; set; }
    }
}
