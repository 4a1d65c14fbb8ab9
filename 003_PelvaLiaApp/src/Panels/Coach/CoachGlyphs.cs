namespace PelvaLia.App.Panels.Coach;

/// <summary>
/// SF Symbol-name → Fluent Segoe MDL2 glyph codepoint, for the symbol names the
/// shared cross-platform Learn step catalog already uses. One place to extend when a
/// new catalog symbol name appears, `\uE82D` for anything unmapped rather than an
/// empty glyph slot.
/// </summary>
internal static class CoachGlyphs
{
    /// <summary>The Segoe MDL2 Assets glyph for <paramref name="symbol"/>, or a generic
    /// info icon for an unmapped one.</summary>
    public static string For(string symbol) => symbol switch
    {
        "video.fill" or "video" => "\uE714",
        "rectangle.on.rectangle" or "rectangle.stack" or "rectangle.on.rectangle.angled" => "\uE8A9",
        "textformat" => "\uE8D2",
        "music.note" or "waveform" => "\uE9D9",
        "arrow.up.forward.app" or "arrow.up.forward.circle" => "\uE8A7",
        "play.circle" or "play.rectangle" => "\uE768",
        "book" or "book.fill" => "\uE82D",
        "link" => "\uE71B",
        "text.alignleft" => "\uE8E4",
        "film.stack" or "film" => "\uE8B2",
        "arrow.triangle.2.circlepath" or "arrow.triangle.swap" => "\uE8AB",
        "photo.tv" or "photo.on.rectangle" => "\uE91B",
        "move.3d" => "\uE7C2",
        "rectangle.inset.filled" => "\uE7F4",
        "folder.badge.gearshape" => "\uE8B7",
        "checklist" => "\uE9D5",
        "dot.radiowaves.left.and.right" or "antenna.radiowaves.left.and.right" => "\uEC05",
        "square.3.layers.3d" => "\uE81E",
        "iphone.radiowaves.left.and.right" or "iphone" => "\uE8EA",
        "record.circle" => "\uE7C8",
        "magnifyingglass" => "\uE721",
        "command" => "\uE765",
        "square.grid.2x2" => "\uF0E2",
        "clock" => "\uE823",
        "timer" or "stopwatch.fill" => "\uE916",
        "lock.fill" => "\uE72E",
        "person.2.wave.2" or "person.2.badge.gearshape" => "\uE716",
        "macwindow.on.rectangle" or "macwindow" => "\uE737",
        "crown.fill" => "\uE734",
        "bell.badge" => "\uEA8F",
        "wand.and.stars" => "\uE945",
        "exclamationmark.triangle" => "\uE7BA",
        "captions.bubble" => "\uED1E",
        "megaphone.fill" => "\uE789",
        "arrow.right.circle" => "\uEBE7",
        "sportscourt" or "sportscourt.fill" => "\uE805",
        "arrow.counterclockwise.circle.fill" => "\uE7A7",
        "flag.2.crossed.fill" => "\uE7C1",
        "person.text.rectangle.fill" or "person.crop.rectangle" => "\uE77B",
        "pause.rectangle" => "\uE769",
        "speaker.wave.2.fill" => "\uE767",
        "cursorarrow.motionlines" => "\uE7C9",
        "bolt.fill" => "\uE945",
        "map" => "\uE826",
        "doc.text" => "\uE8A5",
        "square.stack.3d.down.right" => "\uE8F1",
        "paintpalette" => "\uE790",
        "viewfinder" => "\uE8B3",
        _ => "\uE82D", // Generic info.
    };
}
