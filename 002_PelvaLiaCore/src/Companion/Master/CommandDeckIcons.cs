/*
 * A fixed lookup table that pairs each deck icon choice with an SF Symbols name, a human-readable
 * title and a Material Symbols name. Clients can store one choice and render it with either icon
 * set. The class holds no state and has no behavior beyond exposing the list.
 */
namespace PelvaLia.Core.Companion.Master;

public static class CommandDeckIcons
{
    /// <summary>
    /// Each tuple keeps the same meaning across all three fields: the symbol name for one icon set,
    /// a short title for pickers, and the matching symbol name for the other icon set. Read-only
    /// access keeps callers from changing the shared table.
    /// </summary>
    public static readonly IReadOnlyList<(string SFSymbol, string Title, string MaterialSymbol)> All = new[]
    {
        ("video.fill", "Camera", "videocam"),
        ("camera.fill", "Photo", "photo_camera"),
        ("play.rectangle.fill", "Screen", "smart_display"),
        ("play.fill", "Play", "play_arrow"),
        ("pause.fill", "Pause", "pause"),
        ("stop.fill", "Stop", "stop"),
        ("forward.end.fill", "Next", "skip_next"),
        ("backward.end.fill", "Previous", "skip_previous"),
        ("record.circle", "Record", "radio_button_checked"),
        ("dot.radiowaves.left.and.right", "Live", "sensors"),
        ("antenna.radiowaves.left.and.right", "Broadcast", "cell_tower"),
        ("mic.fill", "Microphone", "mic"),
        ("mic.slash.fill", "Muted", "mic_off"),
        ("speaker.wave.2.fill", "Sound", "volume_up"),
        ("speaker.slash.fill", "Silent", "volume_off"),
        ("music.note", "Music", "music_note"),
        ("waveform", "Waveform", "graphic_eq"),
        ("book.fill", "Book", "menu_book"),
        ("text.quote", "Quote", "format_quote"),
        ("textformat", "Text", "text_fields"),
        ("eye.fill", "Show", "visibility"),
        ("eye.slash.fill", "Hide", "visibility_off"),
        ("star.fill", "Star", "star"),
        ("heart.fill", "Heart", "favorite"),
        ("bolt.fill", "Bolt", "bolt"),
        ("flame.fill", "Flame", "local_fire_department"),
        ("lightbulb.fill", "Light", "lightbulb"),
        ("sun.max.fill", "Bright", "light_mode"),
        ("moon.fill", "Dark", "dark_mode"),
        ("person.fill", "Person", "person"),
        ("person.2.fill", "People", "group"),
        ("person.crop.rectangle", "Speaker", "account_box"),
        ("viewfinder", "Frame", "center_focus_strong"),
        ("scope", "Track", "track_changes"),
        ("arrow.triangle.2.circlepath", "Auto", "autorenew"),
        ("arrow.left.arrow.right", "Swap", "swap_horiz"),
        ("rectangle.on.rectangle", "Scene", "filter_none"),
        ("square.3.layers.3d", "Layers", "layers"),
        ("photo.fill", "Image", "image"),
        ("timer", "Timer", "timer"),
        ("clock.fill", "Clock", "schedule"),
        ("bell.fill", "Alert", "notifications"),
        ("hand.raised.fill", "Hand", "front_hand"),
        ("checkmark.circle.fill", "Done", "check_circle"),
        ("xmark.circle.fill", "Cancel", "cancel"),
        ("flag.fill", "Flag", "flag"),
        ("gearshape.fill", "Settings", "settings"),
        ("lock.fill", "Lock", "lock")
    };
}
