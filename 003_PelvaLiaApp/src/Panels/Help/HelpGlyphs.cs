/*
 * Translates SF Symbol names used by the help galleries into Segoe Fluent Icons glyph strings with
 * a single switch expression. Several names share one glyph, and any name not listed, null
 * included, gets the fallback.
 */
namespace PelvaLia.App.Panels.Help;

/// <summary>SF Symbol name → Segoe Fluent Icons glyph, for the help media
/// galleries. Symbols with no good glyph fall back to a generic help glyph.</summary>
internal static class HelpGlyphs
{
    public static string For(string sf) => sf switch
    {
        "star.fill" => "\uE735",
        "video.fill" => "\uE714",
        "keyboard.fill" => "\uE765",
        "wrench.fill" or "wrench.and.screwdriver.fill" => "\uE90F",
        "gearshape.fill" => "\uE713",
        "record.circle" => "\uE7C8",
        "antenna.radiowaves.left.and.right" or "dot.radiowaves.left.and.right" => "\uEC05",
        "speaker.wave.3.fill" => "\uE767",
        "book.fill" => "\uE736",
        "photo.fill" => "\uE91B",
        "iphone" => "\uE8EA",
        "network" => "\uE968",
        "wand.and.rays" or "wand.and.stars" or "sparkles" => "\uE945",
        "captions.bubble.fill" => "\uED1E",
        "chart.xyaxis.line" or "waveform.path.ecg" => "\uE9D9",
        "checklist" => "\uE9D5",
        "command" => "\uE765",
        "creditcard" => "\uE8C7",
        "crown.fill" => "\uE734",
        "curlybraces" => "\uE943",
        "display.2" => "\uE7F4",
        "lifepreserver.fill" or "questionmark.bubble.fill" => "\uE897",
        "music.note.list" => "\uE8D6",
        "puzzlepiece.extension.fill" => "\uEA86",
        "rectangle.stack.fill" or "square.stack.3d.up" or "square.3.layers.3d"
            or "rectangle.stack" or "square.stack.3d.up.fill" => "\uE81E",
        "rectangle.portrait" or "rectangle.portrait.on.rectangle.portrait"
            or "list.bullet.rectangle.portrait" => "\uE8A9",
        "text.alignleft" or "text.line.last.and.arrowtriangle.forward" => "\uE8E4",
        "waveform.and.mic" => "\uE720",
        "bell.badge" => "\uEA8F",
        "arrow.triangle.2.circlepath" or "arrow.counterclockwise.circle" => "\uE72C",
        "arrow.left.arrow.right.square" or "bolt.horizontal.circle" => "\uE8AB",
        "camera.badge.ellipsis" or "camera.metering.center.weighted" => "\uE722",
        "person.crop.rectangle.stack" or "person.crop.rectangle.badge.plus" => "\uE77B",
        "macwindow.on.rectangle" => "\uE737",
        "sportscourt" => "\uE805",
        _ => "\uE897",
    };
}
