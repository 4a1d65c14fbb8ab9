using System;
using System.Collections.Generic;
using PelvaLia.Core.Models;

namespace PelvaLia.Core.Overlays
{
    /// <summary>
    /// Resolved content of a single lower-third line item.
    ///
    /// "image" / "video" background styles collapse into one optional background reference,
    /// solid-colour styles use the stored wire colour strings, everything is a flat field.
    /// </summary>
    public sealed record LowerThirdContent
    {
        public LowerThirdStyle Style { get; init; }
        public string Primary { get; init; } = "Name";
        public string Secondary { get; init; } = "";
        public OverlayColor Background { get; init; } = new(0, 0, 0, 0.8);
        public OverlayColor Text { get; init; } = OverlayColor.White;
        /// <summary>
        /// Same colour as the "#0A84FF" fallback in From: 0x0A/255 ≈ 0.0392, 0x84/255 ≈ 0.5176,
        /// 0xFF/255 = 1.
        /// </summary>
        public OverlayColor Accent { get; init; } = new(0.0392156862745098, 0.5176470588235295, 1, 1);
        public string? FontName { get; init; }
        /// <summary>"regular" | "bold" | "italic" | "boldItalic" — string-typed to keep the
        /// wire-format enum (matching <see cref="Models.Overlay.LowerThirdFontStyle"/>) on the wire
        /// rather than reshaped through our closed enum.</summary>
        public string FontStyle { get; init; } = "regular";
        /// <summary>"solidColor" | "image" | "video".</summary>
        public string BackgroundStyle { get; init; } = "solidColor";
        public string? BackgroundSource { get; init; }
        public string? LogoSource { get; init; }
        public string? Social { get; init; }

        /// <summary>
        /// Any other FontStyle string, including unknown ones, is neither bold nor italic.
        /// </summary>
        public bool Bold => FontStyle is "bold" or "boldItalic";
        public bool Italic => FontStyle is "italic" or "boldItalic";

        public static LowerThirdContent From(
            Overlay o,
            Func<string, string?>? logoPath = null,
            LowerThirdStyle? styleOverride = null)
        {
            var bgStyle = o.LowerThirdBackgroundStyle ?? "solidColor";
            // A non-empty path gets a "poster:" prefix for video, so an image and a video with the
            // same path give different sources and measure keys; an empty path or any other style
            // gives null.
            var backgroundSource = bgStyle switch
            {
                "image" when !string.IsNullOrEmpty(o.LowerThirdBackgroundImagePath) => o.LowerThirdBackgroundImagePath,
                "video" when !string.IsNullOrEmpty(o.LowerThirdBackgroundVideoPath) => "poster:" + o.LowerThirdBackgroundVideoPath,
                _ => null,
            };
            return new LowerThirdContent
            {
                Style = styleOverride ?? o.LowerThirdStyle.GetValueOrDefault(),
                Primary = string.IsNullOrEmpty(o.PrimaryText) ? "Name" : o.PrimaryText,
                Secondary = o.SecondaryText ?? "",
                Background = HexColor.Parse(o.BackgroundColor, new OverlayColor(0, 0, 0, 0.8)),
                Text = HexColor.Parse(o.TextColor, OverlayColor.White),
                Accent = HexColor.Parse(o.AccentColor, "#0A84FF"),
                FontName = o.FontName,
                FontStyle = o.LowerThirdFontStyle ?? "regular",
                BackgroundStyle = bgStyle,
                BackgroundSource = backgroundSource,
                LogoSource = logoPath?.Invoke(o.LowerThirdLogoFileName),
                Social = string.IsNullOrWhiteSpace(o.LowerThirdSocialText) ? null : o.LowerThirdSocialText,
            };
        }

        /// <summary>Cache key for measurement results. Includes every field that affects layout
        /// (style, primary, secondary, font choice + style, background source). BackgroundSource
        /// is opaque so changing the underlying file re-measures.</summary>
        public string MeasureKey()
            => string.Join('\u001f',
                Style,
                Primary,
                Secondary,
                FontName,
                FontStyle,
                BackgroundStyle,
                BackgroundSource,
                LogoSource,
                Social);
    }

    public sealed record LowerThirdPlacement(
        double FontSize,
        double FitFactor,
        double Width,
        double Height,
        IReadOnlyList<DrawItem> Items);
}
