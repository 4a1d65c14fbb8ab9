/*
 * Checks LayerConstants, which turns a render layer into the flat float array the layer shader
 * reads. The tests cover the source size after rotation, clipping the layer to the canvas, and the
 * packed layout: crop size, source size and rotation, flags, opacity, privacy-rect count and rect
 * slots. Canvas is one shared empty RenderList, because these cases need a render list but none of
 * its content.
 */
using PelvaLia.Core.Compositing;
using PelvaLia.Media.Compositor;

namespace PelvaLia.Media.Tests;

/// <summary>The per-layer constants the layer shader reads when the program is composed (jobs 7, 8, 10).</summary>
public class LayerConstantsTests
{
    private static readonly RenderList Canvas = new();

    [Fact]
    public void Quarter_turns_swap_the_source_sides_and_half_turns_do_not()
    {
        // A quarter turn of 1920x1080 gives 1080x1920 in either direction, while 180 degrees or no
        // effects keeps the size.
        Assert.Equal((1080.0, 1920.0), LayerConstants.EffectedSize(1920, 1080, new VisualEffectsSpec { Rotation = 90 }));
        Assert.Equal((1080.0, 1920.0), LayerConstants.EffectedSize(1920, 1080, new VisualEffectsSpec { Rotation = -90 }));
        Assert.Equal((1920.0, 1080.0), LayerConstants.EffectedSize(1920, 1080, new VisualEffectsSpec { Rotation = 180 }));
        Assert.Equal((1920.0, 1080.0), LayerConstants.EffectedSize(1920, 1080, null));
    }

    [Fact]
    public void Canvas_bounds_are_clipped_to_the_canvas_and_null_off_it()
    {
        // Each layer has a 1280x720 source, and the frame is clipped against a 1920x1080 canvas.
        RectD? Bounds(RectD frame) => LayerConstants.CanvasBounds(
            LayerGeometry.Build(Canvas, new RenderLayer { ContentKey = "cam", Frame = frame }, 1280, 720), 1920, 1080);

        // A frame of 1600+640 is cut at 1920, leaving a width of 320, and 900+360 is cut at 1080,
        // leaving a height of 180.
        Assert.Equal(new RectD(1600, 900, 320, 180), Bounds(new RectD(1600, 900, 640, 360)));
        // A frame that starts past the right edge, or that has zero width, gives no bounds.
        Assert.Null(Bounds(new RectD(2000, 0, 100, 100)));
        Assert.Null(Bounds(new RectD(0, 0, 0, 100)));
    }

    [Fact]
    public void Pack_sets_the_effect_flags_sizes_and_at_most_eight_privacy_rects()
    {
        var layer = new RenderLayer
        {
            ContentKey = "cam",
            Frame = new RectD(0, 0, 960, 540),
            Opacity = 0.5,
            Effects = new VisualEffectsSpec { Rotation = 90, ReflectHorizontal = true, GreenScreenEnabled = true },
            PrivacyRects = Enumerable.Range(1, 10).Select(i => new RectD(i, i, 10, 10)).ToList(),
        };
        // The 640x480 source turned by 90 degrees is why the crop size reads 480x640.
        var c = LayerConstants.Pack(Canvas, layer, 640, 480, replacement: true, new RectD(0, 0, 960, 540));

        Assert.Equal(LayerConstants.Floats, c.Length);
        // Row 7: the crop's pixel size is taken from the turned source; row 8: the source as delivered.
        Assert.Equal([480f, 640f], c[28..30]);
        Assert.Equal([640f, 480f, 90f], c[32..35]);
        // The flags are stored as a float, so they are read back through int.
        var flags = (LayerConstants.LayerFlags)(int)c[35];
        Assert.Equal(LayerConstants.LayerFlags.ReflectHorizontal | LayerConstants.LayerFlags.GreenScreen
                     | LayerConstants.LayerFlags.Replacement, flags);
        Assert.Equal(0.5f, c[23]);
        // Ten rects are given, but the count is capped at 8.
        Assert.Equal(8f, c[38]);
        // Each rect takes four floats, and the eighth one (8, 8, 10, 10) fills slots 84 to 87, so
        // the rects start at slot 56.
        Assert.Equal([8f, 8f, 10f, 10f], c[84..88]);
        // The slots after the eighth rect stay zero, so rects 9 and 10 are dropped.
        Assert.All(c[88..96], v => Assert.Equal(0f, v));
    }
}
