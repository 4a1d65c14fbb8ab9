/*
 * Builds new Overlay instances with a type, a name, a frame on the 1920x1080 canvas and the fields
 * each kind starts with. Simple kinds go through Base, which sets only type, name and frame and
 * leaves everything else at Overlay's property defaults. Kinds that need more go through New,
 * which runs a configure callback on the Base result. LowerThird and Scripture set their fields
 * directly in an object initializer.
 */
using PelvaLia.Core.Compositing;

namespace PelvaLia.Core.Models;

/// <summary>
/// Overlay preset builders, so a new overlay of any type carries per-type defaults.
/// </summary>
public static class OverlayFactory
{
    public static readonly RectD CanvasFrame = new(0, 0, 1920, 1080);

    /// <summary>
    /// The canvas size is written out here rather than read from CanvasFrame. For example, 0.4 by
    /// 0.4 gives a 768x432 box at (576, 324).
    /// </summary>
    public static RectD Centered(double widthFraction, double heightFraction)
    {
        double w = 1920 * widthFraction, h = 1080 * heightFraction;
        return new RectD((1920 - w) / 2, (1080 - h) / 2, w, h);
    }

    private static Overlay Base(OverlayType type, string name, RectD frame) => new()
    {
        Type = type, Name = name, Frame = frame,
    };

    /// <summary>
    /// The frame matches the lower-third reference box, and the current generation is stamped, so
    /// the 42-point size is taken as already in the current rule and is never rescaled.
    /// </summary>
    public static Overlay LowerThird(string name, string primary = "", string secondary = "", LowerThirdStyle style = LowerThirdStyle.Classic) => new()
    {
        Type = OverlayType.LowerThird, Name = name,
        Frame = new RectD(100, 900, 600, 150),
        PrimaryText = primary, SecondaryText = secondary, LowerThirdStyle = style,
        BackgroundColor = "#000000CC", TextColor = "#FFFFFF", AccentColor = "#007AFFFF",
        FontSize = 42.0, LowerThirdSizeGeneration = Overlay.CurrentLowerThirdSizeGeneration,
    };

    public static Overlay Scripture(string reference) => new()
    {
        Type = OverlayType.Scripture, Name = reference,
        Frame = new RectD(960, 0, 960, 1080),
        ScriptureReference = reference, ScriptureLayoutStyle = "rightHalf",
        BackgroundColor = "#000000CC", TextColor = "#FFFFFF", FontSize = 72.0,
    };

    /// <summary>
    /// configure runs after Base has set type, name and frame, so a callback can still overwrite
    /// any of them.
    /// </summary>
    private static Overlay New(OverlayType type, string name, RectD frame, Action<Overlay> configure)
    {
        var o = Base(type, name, frame);
        configure(o);
        return o;
    }

    public static Overlay Image(string name, string? path = null) =>
        New(OverlayType.Image, name, Centered(0.4, 0.4), o => o.ImagePath = path);

    public static Overlay Video(string name, string? path = null) =>
        New(OverlayType.Video, name, Centered(0.4, 0.4), o => o.VideoPath = path);

    public static Overlay NdiGraphics(string name, Guid? sourceId = null) =>
        New(OverlayType.NdiGraphics, name, CanvasFrame, o => o.NdiSourceId = sourceId);

    /// <summary>
    /// Same box as Centered(0.5, 0.5), written out as 960x540 at (480, 270).
    /// </summary>
    public static Overlay WindowCapture(string name, Guid? sourceId = null) =>
        New(OverlayType.WindowCapture, name, new RectD(480, 270, 960, 540), o => o.WindowSourceId = sourceId);

    public static Overlay AutoSwitcher(string name, IEnumerable<Guid>? pool = null, bool isDefault = false) =>
        New(OverlayType.AutoSwitcher, name, CanvasFrame, o =>
        {
            // Copies the pool into a new list, so later changes to the caller's sequence do not
            // reach the overlay. A null pool gives an empty list.
            o.AutoSwitcherSettings = new AutoSwitcherOverlaySettings { SourcePool = pool?.ToList() ?? [] };
            o.IsDefaultAutoSwitcher = isDefault;
        });

    public static Overlay LiveCaptions() => Base(OverlayType.LiveCaptions, "Live Captions", CanvasFrame);

    /// <summary>
    /// 600x240, centred on the canvas: (1920-600)/2 = 660 and (1080-240)/2 = 420.
    /// </summary>
    public static Overlay ClockTimer(string name = "Countdown") =>
        New(OverlayType.Countdown, name, new RectD(660, 420, 600, 240), o => o.CountdownSettings = new CountdownSettings());

    public static Overlay Slate(string name = "Slate") => Base(OverlayType.Slate, name, Centered(0.7, 0.36));

    /// <summary>
    /// The frame ends at x 1880 and starts at y 40, leaving a 40-pixel margin from the top-right
    /// corner of the canvas.
    /// </summary>
    public static Overlay NetworkLogo(string name = "Network Logo") =>
        New(OverlayType.NetworkLogo, name, new RectD(1652, 40, 228, 128), o => o.NetworkLogoSettings = new NetworkLogoSettings());

    /// <summary>
    /// Full width, with its bottom edge at 960 + 120 = 1080, the canvas bottom.
    /// </summary>
    public static Overlay Ticker(string name = "Ticker") =>
        New(OverlayType.Ticker, name, new RectD(0, 960, 1920, 120), o => o.TickerSettings = new TickerSettings());

    public static Overlay RollingCredits(string name = "Rolling Credits") =>
        New(OverlayType.RollingCredits, name, CanvasFrame, o =>
        {
            o.CreditsEntries = [];
            o.CreditsScrollSpeed = 155;
            o.BackgroundColor = "#000000E6";
            o.TextColor = "#FFFFFF";
            o.CreditsTitleColor = "#BBBBBB";
            o.CreditsNameFontSize = 48;
            o.CreditsTitleFontSize = 28;
            o.CreditsAfterAction = "fadeToBlack";
        });

    public static Overlay DynamicMedia(string name = "SnapPresenter Dynamic Media") =>
        Base(OverlayType.DynamicMedia, name, CanvasFrame);

    public static Overlay DefaultAutoSwitcher() => AutoSwitcher("AutoSwitcher", null, isDefault: true);
}
