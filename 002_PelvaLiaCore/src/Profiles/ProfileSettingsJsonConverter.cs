/*
 * Converts ProfileSettings to and from JSON for System.Text.Json. Reading buffers the whole value
 * as a JsonDocument and passes its root to ProfileSettings.FromElement, so the field mapping for
 * reads lives there. Writing builds the object by hand with fixed camelCase keys. Some properties
 * are always written, while optional ones are written only when set. Any entries held in
 * UnknownKeys are written last.
 */
using System;
using PelvaLia.Core.Settings;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace PelvaLia.Core.Profiles;

public sealed class ProfileSettingsJsonConverter : JsonConverter<ProfileSettings> {
    public override ProfileSettings Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) {
        // ParseValue consumes exactly one complete value, however deeply nested, which leaves the
        // reader on that value's last token as a converter must.
        using var doc = JsonDocument.ParseValue(ref reader);
        return ProfileSettings.FromElement(doc.RootElement, null);
    }
    public override void Write(Utf8JsonWriter w, ProfileSettings v, JsonSerializerOptions o) {
        w.WriteStartObject();
        w.WriteString("layoutOption", v.LayoutOption);
        w.WriteString("scenesViewMode", v.ScenesViewMode);
        w.WriteBoolean("pauseWhenInactive", v.PauseWhenInactive);
        w.WriteNumber("crossfadeDuration", v.CrossfadeDuration);
        w.WritePropertyName("sourceGroups");
        // Nested values go through JsonSerializer with the caller's options, so their naming and
        // converters match the surrounding serialization.
        JsonSerializer.Serialize(w, v.SourceGroups, o);
        w.WritePropertyName("controlLevel");
        JsonSerializer.Serialize(w, v.ControlLevel, o);
        w.WriteBoolean("controlLevelLocked", v.ControlLevelLocked);
        // Optional strings that are null are left out rather than written as JSON null.
        if (v.ControlLevelPasscodeHash is not null) w.WriteString("controlLevelPasscodeHash", v.ControlLevelPasscodeHash);
        if (v.DefaultScreenMediaPath is not null) w.WriteString("defaultScreenMediaPath", v.DefaultScreenMediaPath);
        w.WriteString("defaultScreenMediaType", v.DefaultScreenMediaType);
        // The bookmark bytes are stored as a base64 string.
        if (v.DefaultScreenMediaBookmark is not null) w.WriteBase64String("defaultScreenMediaBookmark", v.DefaultScreenMediaBookmark);
        w.WriteBoolean("defaultScreenVideoMuted", v.DefaultScreenVideoMuted);
        w.WriteBoolean("defaultScreenVideoLoop", v.DefaultScreenVideoLoop);
        w.WriteString("defaultTransitionType", v.DefaultTransitionType);
        if (v.DefaultTransitionColor is not null) w.WriteString("defaultTransitionColor", v.DefaultTransitionColor);
        // The pattern unwraps the nullable JsonElement, and WriteTo copies the script JSON
        // verbatim.
        if (v.TeleprompterScript is { } tp) { w.WritePropertyName("teleprompterScript"); tp.WriteTo(w); }
        if (v.PaneLayouts is not null) { w.WritePropertyName("paneLayouts"); JsonSerializer.Serialize(w, v.PaneLayouts, o); }
        if (v.CinematicCardOrder is not null) { w.WritePropertyName("cinematicCardOrder"); JsonSerializer.Serialize(w, v.CinematicCardOrder, o); }
        if (v.MediaLibraryTileSize.HasValue) { w.WritePropertyName("mediaLibraryTileSize"); JsonSerializer.Serialize(w, v.MediaLibraryTileSize, o); }
        if (v.MediaLibraryNewestFirst is { } newestFirst) w.WriteBoolean("mediaLibraryNewestFirst", newestFirst);
        if (v.SoundPads is not null) { w.WritePropertyName("soundPads"); JsonSerializer.Serialize(w, v.SoundPads, o); }
        if (v.CompanionCommandDecks is not null) { w.WritePropertyName("companionCommandDecks"); JsonSerializer.Serialize(w, v.CompanionCommandDecks, o); }
        if (v.CommandDeckPresets is not null) { w.WritePropertyName("commandDeckPresets"); JsonSerializer.Serialize(w, v.CommandDeckPresets, o); }
        // Unrecognized entries are copied verbatim, in dictionary order, after every known
        // property.
        if (v.UnknownKeys is not null)
            foreach (var (k, e) in v.UnknownKeys) { w.WritePropertyName(k); e.WriteTo(w); }
        w.WriteEndObject();
    }
}
