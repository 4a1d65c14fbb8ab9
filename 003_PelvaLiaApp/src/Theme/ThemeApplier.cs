using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using PelvaLia.Core.Settings;
using Windows.UI;

namespace PelvaLia.App.Theme
{
    /// <summary>
    /// Paints a UIStyle's palette onto the Dark/Light/Default theme dictionaries,
    /// writes the shared radius/border values, and follows the system light/dark
    /// setting when the appearance asks for it. Status, link and on-fill inks are
    /// held to a readable contrast against the surfaces they sit on.
    /// </summary>
    public static class ThemeApplier
    {
        /// <summary>
        /// The palette currently painted onto the theme resources.
        /// Defaults to the Original night palette until the first apply.
        /// </summary>
        public static ThemePalette Current { get; private set; } = ThemePalettes.Resolve(UIStyle.Original, false);

        /// <summary>True while the day palette is painted.</summary>
        public static bool IsDay { get; private set; }

        /// <summary>The element theme matching the painted palette.</summary>
        public static ElementTheme ElementTheme => IsDay ? ElementTheme.Light : ElementTheme.Dark;

        /// <summary>Raised after a repaint.</summary>
        public static event Action Changed;

        /// <summary>
        /// Resolves the day/night decision: a two-valued appearance's value
        /// directly, anything else follows the system light/dark setting, read
        /// from the system background color (light = white-ish).
        /// </summary>
        public static bool ResolveDay(ThemeAppearance appearance) => appearance switch
        {
            ThemeAppearance.Dark => false,
            ThemeAppearance.Day => true,
            _ => SystemIsLight(),
        };

        private static bool SystemIsLight()
        {
            try
            {
                var bg = new Windows.UI.ViewManagement.UISettings()
                    .GetColorValue(Windows.UI.ViewManagement.UIColorType.Background);
                // The threshold is a channel sum above 382, about half of 3 × 255. White (765)
                // reads as light and black (0) as dark.
                return bg.R + bg.G + bg.B > 382;
            }
            catch
            {
                // Any failure reading the system color falls back to night.
                return false;
            }
        }

        /// <summary>Paint a style's palette onto the theme dictionaries and the radius/border values.</summary>
        public static void Apply(UIStyle style, ThemeAppearance appearance)
        {
            bool day = ResolveDay(appearance);
            var p = ThemePalettes.Resolve(style, day);
            // Current and IsDay change before the dictionaries are painted, so listeners should
            // wait for Changed.
            Current = p;
            IsDay = day;
            // This fills in for action, link and highlight when the palette leaves them null.
            var accent = SystemAccent();

            // Keys must match the resource names the XAML uses. A key not yet in a theme
            // dictionary is added.
            var entries = new[]
            {
                ("CanvasBrush", C(p.canvas)),
                ("PaneBrush", C(p.pane)),
                ("TileBrush", C(p.tile)),
                ("RaisedBrush", C(p.raised)),
                ("ControlBrush", C(p.control)),
                ("FieldBrush", C(p.field)),
                ("InkBrush", C(p.ink)),
                ("InkSecondaryBrush", C(p.inkSecondary)),
                ("InkTertiaryBrush", C(p.inkTertiary)),
                ("RecessBrush", C(p.recess)),
                ("ActionBrush", p.action is uint a ? C(a) : accent),
                ("OnActionBrush", C(p.onAction)),
                ("LinkBrush", p.link is uint l ? C(l) : accent),
                ("HighlightBrush", p.highlight is uint hi ? C(hi) : accent),
                ("OnHighlightBrush", C(p.onHighlight)),
                ("LiveBrush", C(p.live)),
                ("SuccessBrush", C(p.success)),
                ("WarningBrush", C(p.warning)),
                ("SeparatorBrush", C(p.separator)),
                ("TileBorderBrush", C(p.tileBorder)),
                ("TitleInkBrush", C(p.titleInk ?? p.sectionHeaderInk ?? p.ink)),
                ("SectionHeaderFillBrush", p.sectionHeaderFill is uint sf ? C(sf) : Microsoft.UI.Colors.Transparent),
                ("AccentEdgeBrush", p.accentEdge is uint ae ? C(ae) : Microsoft.UI.Colors.Transparent),
                ("GlowBrush", p.glow is uint g ? C(g) : Microsoft.UI.Colors.Transparent),
                // Not brand — the back-navigation affordance follows the theme's
                // status color (a reading-back verb, not something to click).
                ("BackButtonBrush", C(p.success)),
            };
            // The fills the On* inks sit on, read by name before any entry is adjusted.
            var actionColor = entries.First(e => e.Item1 == "ActionBrush").Item2;
            var highlightColor = entries.First(e => e.Item1 == "HighlightBrush").Item2;

            // The three fixed surfaces the status colors sit over: the canvas made
            // opaque, then the pane and the tile composited over it — each status
            // color gets its minimum nudge that clears all of them, so it stays
            // legible on every pane.
            var surfaces = new[]
            {
                Contrast.Opaque(C(p.canvas), day),
                Contrast.Over(C(p.pane), Contrast.Opaque(C(p.canvas), day)),
                Contrast.Over(C(p.tile), Contrast.Opaque(C(p.canvas), day)),
            };
            // Entries are adjusted in place after the fills were captured. ActionBrush and
            // HighlightBrush pass through unchanged, so the On* inks are measured against the
            // colors actually painted. BackButtonBrush comes from success and ends up with the
            // same result.
            for (int i = 0; i < entries.Length; i++)
            {
                var (key, color) = entries[i];
                entries[i] = key switch
                {
                    "OnActionBrush" => (key, Contrast.BestInk(actionColor, color)),
                    "OnHighlightBrush" => (key, Contrast.BestInk(highlightColor, color)),
                    "SuccessBrush" or "WarningBrush" or "LinkBrush" or "LiveBrush" or "BackButtonBrush" =>
                        (key, Contrast.Readable(color, surfaces)),
                    _ => (key, color),
                };
            }

            // An existing SolidColorBrush has its Color set rather than being replaced, so
            // anything already holding that brush object repaints. Anything else under the key is
            // overwritten with a new brush.
            foreach (var d in ThemeDictionaries())
                foreach (var (key, color) in entries)
                {
                    if (d.TryGetValue(key, out var existing) && existing is SolidColorBrush sb)
                        sb.Color = color;
                    else
                        d[key] = new SolidColorBrush(color);
                }

            // Surfaces are published only after painting. Before the first apply, ForTheme returns
            // colors unchanged.
            Contrast.Surfaces = surfaces;
            // This runs after the theme dictionaries are painted, against the same surfaces as the
            // status inks.
            AdjustSharedInks(surfaces);

            var res = Application.Current.Resources;
            res["TileRadius"] = new CornerRadius(p.tileRadius);
            // Control corners are capped at 40.
            res["ControlRadius"] = new CornerRadius(Math.Min(p.controlRadius, 40));
            res["TileBorderWidth"] = p.tileBorderWidth;

            // Changed is raised last, once all resources agree. Nothing happens when there are no
            // subscribers.
            Changed?.Invoke();
        }

        /// <summary>
        /// The ORIGINAL color of every Status*/Brand*/Tint* brush, captured the
        /// first time AdjustSharedInks reads it: the theme re-applies on every
        /// day/night flip, and measuring a brush it already adjusted would walk
        /// the shift outward instead of converging — readable stays readable on
        /// each repaint, but never grows more adjusted than the original color
        /// forces it to be.
        /// </summary>
        private static readonly Dictionary<string, Color> SharedInkOriginals = new();

        /// <summary>
        /// Holds every Status*/Brand*/Tint* shared ink to
        /// <see cref="Contrast.Text"/> against each of the given surfaces,
        /// always starting from the ink's original color — see
        /// <see cref="SharedInkOriginals"/>.
        /// </summary>
        private static void AdjustSharedInks(Color[] backgrounds)
        {
            // Live brushes across every resource dictionary reachable from the
            // application, by key name only — this catches the shared
            // Status/Brand/Tint inks defined outside the painted set.
            var dicts = new List<ResourceDictionary>();
            // This walks the root and its merged dictionaries depth-first; theme dictionaries are
            // not entered here. A dictionary merged twice is listed twice, which is harmless
            // because each pass starts from the stored original.
            void Collect(ResourceDictionary d)
            {
                dicts.Add(d);
                foreach (var m in d.MergedDictionaries) Collect(m);
            }
            Collect(Application.Current.Resources);
            // Materialize before adjusting: assigning .Color on a brush while the
            // query below is still enumerating is brittle.
            foreach (var (key, brush) in dicts
                .SelectMany(d => d.Where(kv => kv.Key is string)
                    .Select(kv => (key: (string)kv.Key, brush: kv.Value as SolidColorBrush)))
                .Where(kv => kv.brush != null && kv.key.EndsWith("Brush", StringComparison.Ordinal)
                    && (kv.key.StartsWith("Status", StringComparison.Ordinal)
                        || kv.key.StartsWith("Brand", StringComparison.Ordinal)
                        || kv.key.StartsWith("Tint", StringComparison.Ordinal)))
                .ToList())
            {
                // Originals are keyed by name only. A key present in several dictionaries is
                // rebuilt from whichever brush was read first.
                if (!SharedInkOriginals.TryGetValue(key, out var original))
                    SharedInkOriginals[key] = original = brush.Color;
                // The result is always derived from the original, so night followed by day yields
                // the same color as day alone.
                brush.Color = Contrast.Readable(original, backgrounds);
            }
        }

        /// <summary>The Dark, Light and Default theme dictionaries, anywhere in the
        /// merged tree, that carry the painted key set (they hold InkBrush).</summary>
        private static IEnumerable<ResourceDictionary> ThemeDictionaries()
        {
            // Dictionaries are deduplicated so one reached along two merge paths is returned once.
            var seen = new List<ResourceDictionary>();
            void Walk(ResourceDictionary d)
            {
                // Only theme dictionaries that already hold InkBrush count, so unrelated ones are
                // left alone.
                foreach (string key in new[] { "Dark", "Light", "Default" })
                    if (d.ThemeDictionaries.TryGetValue(key, out var v) && v is ResourceDictionary rd
                        && rd.ContainsKey("InkBrush") && !seen.Contains(rd))
                        seen.Add(rd);
                foreach (var m in d.MergedDictionaries) Walk(m);
            }
            Walk(Application.Current.Resources);
            return seen;
        }

        /// <summary>
        /// A fixed color is used when SystemAccentColor is missing or is not a Color.
        /// </summary>
        private static Color SystemAccent() =>
            Application.Current.Resources.TryGetValue("SystemAccentColor", out var v) && v is Color c
                ? c
                : Color.FromArgb(255, 0, 122, 255);

        /// <summary>
        /// This unpacks 0xAARRGGBB, and the byte casts keep the low 8 bits. Example: 0xFF3366CC
        /// gives A 255, R 0x33, G 0x66, B 0xCC.
        /// </summary>
        private static Color C(uint argb) =>
            Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
    }
}
