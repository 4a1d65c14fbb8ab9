/*
 * Runs an on-demand contrast audit when the command line carries one of the audit switches. A
 * module initializer reads the switches and, through ShellSlots.WhenReady, queues RunAsync for
 * each requested mode on the root's dispatcher at low priority. RunAsync steps through every
 * UIStyle, presents each tray surface and opens each secondary window, and hands each resulting
 * visual tree to Audit. Audit finds each text element's foreground and the composited color behind
 * it through Background, Over and Ratio, and adds findings under 4.5:1 to a shared list while
 * updating counters passed by ref. Report then groups those findings across styles and writes one
 * text file per mode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using PelvaLia.App.Shell;
using PelvaLia.Core.Platform;
using PelvaLia.Core.Settings;
using PelvaLia.Core.ViewModels.Shell;
using Windows.Foundation;

namespace PelvaLia.App.Diagnostics;

/// <summary>
/// Dev-only WCAG contrast audit (launch with `--contrast-audit` for the dark
/// look, `--contrast-audit-day` for the light one,
/// `--contrast-audit-all` for both). Walks every panel, settings page, editor and window through
/// the same presenter the user gets; measures each text element against the
/// opaque composition of what is actually behind it and logs everything under
/// the WCAG AA threshold to contrast-audit-{mode}.txt in the logs directory.
/// </summary>
internal static class ContrastAudit
{
    /// <summary>
    /// Findings are only recorded below Warn; Fail splits them into the report's FAIL band [0, 3)
    /// and WARN band [3, 4.5).
    /// </summary>
    private const double Fail = 3.0;  // under this, text is unreadable at that size
    private const double Warn = 4.5;  // WCAG AA body text

    /// <summary>
    /// As a module initializer this runs when the assembly loads, before any other code in it. With
    /// no audit switch it returns at once, so a normal launch does nothing more here.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        var args = Environment.GetCommandLineArgs();
        bool Has(string a) => args.Contains(a, StringComparer.OrdinalIgnoreCase);
        // The switches are checked in this order, so --contrast-audit-all wins over the other two.
        // Matching ignores case but needs the whole argument, which means --contrast-audit-from=…
        // alone selects no mode.
        var modes = Has("--contrast-audit-all") ? new[] { "dark", "day" }
            : Has("--contrast-audit-day") ? new[] { "day" }
            : Has("--contrast-audit") ? new[] { "dark" }
            : Array.Empty<string>();
        if (modes.Length == 0) return;
        ShellSlots.WhenReady(shell => ShellSlots.Root.DispatcherQueue.TryEnqueue(
            Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, async () =>
            {
                // Modes run one after another, dark before day, and each writes its own report
                // before the next begins.
                foreach (var mode in modes) await RunAsync(shell, mode);
                // The audit switches modes; hand the live app back in Dark.
                shell.Router.Execute("view.appearance.dark");
            }));
    }

    /// <summary>
    /// Fg is the foreground after brush and inherited opacity but before compositing; Bg is the
    /// fully opaque background it was compared with; Text is the possibly shortened label used as a
    /// grouping key.
    /// </summary>
    private sealed record Finding(string Style, string Surface, string Kind, string Text,
        string Path, Windows.UI.Color Fg, Windows.UI.Color Bg, double Ratio);

    private static async Task RunAsync(ShellViewModel shell, string mode)
    {
        // Log may be absent, so every log call uses ?. and the audit still runs and writes its
        // report without it.
        var log = AppHost.Instance?.Log;
        var findings = new List<Finding>();
        int checkedCount = 0, unknownBg = 0;
        // Kept so the finally block can return the app to the style it started in, even if the
        // matrix stops partway.
        var startStyle = shell.Studio.Settings.UiStyle;
        await Task.Delay(4000); // first-run modal and theme apply on load settle
        log?.Info("Audit", $"Contrast audit started ({mode})");
        // The audit restyles the whole app; let the user see it happen.
        shell.Router.Execute(mode == "day" ? "view.appearance.day" : "view.appearance.dark");
        // Any exception from here on ends the whole matrix, but the findings gathered up to that
        // point are still written to the report below.
        try
        {
            // Optional `--contrast-audit-from=<Style>` resumes the matrix at
            // that style (after a crash/restart) instead of starting over.
            string? from = Environment.GetCommandLineArgs()
                .FirstOrDefault(a => a.StartsWith("--contrast-audit-from=", StringComparison.OrdinalIgnoreCase))
                ?.Split('=')[1];
            // SkipWhile drops styles until the first one whose name matches the from value, then
            // audits that style and all after it in enum order. With no from argument nothing is
            // skipped; a value that matches no style skips every style and leaves an empty report.
            var styles = Enum.GetValues<UIStyle>().SkipWhile(st =>
                from != null && !string.Equals(st.ToString(), from, StringComparison.OrdinalIgnoreCase));
            foreach (var style in styles)
            {
                log?.Info("Audit", $"style {style}");
                shell.SetStyle(style);
                await Task.Delay(1200); // theme apply + page load
                // Dismissing first means the main window is measured without an open tray surface
                // covering it.
                shell.Tray.Dismiss();
                await Task.Delay(500);

                Audit(ShellSlots.Root, style.ToString(), "main window", findings, ref checkedCount, ref unknownBg);

                // Each surface replaces the previous one in the tray; only the element named
                // SurfaceArea is walked, so the main window is not counted again for every
                // surface.
                foreach (var (name, surface) in Surfaces(shell))
                {
                    log?.Info("Audit", $"{style} > {name}");
                    // Surfaces whose constructors show their own dialogs (first-run
                    // modal, setup wizard) can throw at platform boundaries in
                    // CI; skip those, the rest of the matrix still gets audited.
                    try { shell.Tray.Present(surface); }
                    catch (Exception ex) { log?.Warn("Audit", $"{style} {name}: could not open ({ex.Message})"); continue; }
                    await Task.Delay(450); // panel load is async
                    // If SurfaceArea isn't in the tree the surface is skipped silently, with no
                    // finding and no counter change.
                    if (Find(ShellSlots.Root, "SurfaceArea") is { } area)
                        Audit(area, style.ToString(), name, findings, ref checkedCount, ref unknownBg);
                }
                shell.Tray.Dismiss();

                foreach (var (name, open) in WindowOpeners(shell))
                {
                    log?.Info("Audit", $"{style} > window {name}");
                    // The snapshot lets the loop below pick out only windows opened by this
                    // action, so windows that were already open are neither audited nor closed.
                    var before = SecondaryWindows.All.ToHashSet();
                    try { open(); }
                    catch (Exception ex) { log?.Warn("Audit", $"{style} {name}: could not open ({ex.Message})"); continue; }
                    await Task.Delay(900); // preview render + data load settle
                    foreach (var w in SecondaryWindows.All.Where(w => !before.Contains(w)))
                    {
                        if (w.Content is { } root) Audit(root, style.ToString(), "window: " + w.Title,
                            findings, ref checkedCount, ref unknownBg);
                        // Closing each new window keeps it from piling up across styles and from
                        // being taken as new on a later pass.
                        w.Close();
                    }
                }

                log?.Info("Audit", $"Contrast audit: {style} done, {findings.Count} findings so far");
            }
        }
        catch (Exception ex) { log?.Error("Audit", "Contrast audit stopped", ex); }
        finally
        {
            shell.SetStyle(startStyle);
            shell.Tray.Dismiss();
        }

        // One file per mode; a second run of the same mode overwrites the earlier report.
        var path = Path.Combine(shell.Studio.Paths.LogsDirectory, $"contrast-audit-{mode}.txt");
        File.WriteAllText(path, Report(findings, checkedCount, unknownBg, mode));
        log?.Info("Audit", $"Contrast audit finished ({mode}): {checkedCount} text elements checked, " +
                           $"{findings.Count(f => f.Ratio < Fail)} below {Fail}:1, report {path}");
    }

    /// <summary>
    /// Lazily yields every tray surface to audit: each PanelType, each registered settings pane,
    /// then fixed surfaces. Editors tied to a scene, overlay or camera appear only when that
    /// collection has at least one item, and only the first item is used.
    /// </summary>
    private static IEnumerable<(string Name, TraySurface Surface)> Surfaces(ShellViewModel shell)
    {
        foreach (PanelType panel in Enum.GetValues<PanelType>())
            yield return ("panel " + panel, TraySurface.Panel(panel));
        foreach (var id in SettingsPaneRegistry.Ids)
            yield return ("settings " + id, TraySurface.Settings(id));

        var studio = shell.Studio;
        if (studio.Scenes.FirstOrDefault() is { } scene)
            yield return ("scene editor", TraySurface.SceneEditor(scene.Id));
        if (studio.Overlays.FirstOrDefault() is { } ov)
            yield return ("overlay editor", TraySurface.OverlayEditor(ov.Id));
        if (studio.Cameras.FirstOrDefault() is { } cam)
        {
            yield return ("camera settings", TraySurface.CameraSettings(cam.Id));
            yield return ("camera actions", TraySurface.CameraActions(cam.Id));
            yield return ("cinematic", TraySurface.Cinematic(cam.Id));
            yield return ("ptz controller", TraySurface.PtzController(cam.Id));
        }
        yield return ("sports", TraySurface.Sports());
        yield return ("ministry", TraySurface.Ministry());
        yield return ("creators", TraySurface.Creators());
        yield return ("help", TraySurface.Help());
        yield return ("about", TraySurface.About());
        yield return ("welcome", TraySurface.WelcomeWhatsNewV3());
        yield return ("learn hub", TraySurface.LearnHub());
        yield return ("coach video", TraySurface.CoachVideo(null));
        yield return ("audio mixer", TraySurface.AudioMixer());
        yield return ("create overlay", TraySurface.CreateOverlay());
        yield return ("profiles", TraySurface.Profiles());
        yield return ("recording archive", TraySurface.RecordingArchive());
        yield return ("take comparison", TraySurface.TakeComparison());
        yield return ("health charts", TraySurface.MetricsCharts());
        yield return ("quick scripture", TraySurface.QuickScripture());
        yield return ("quick lower third", TraySurface.QuickLowerThird());
        yield return ("walkie messages", TraySurface.WalkieMessages());
        yield return ("stale pool review", TraySurface.StalePoolReview());
        yield return ("companion registration", TraySurface.CompanionRegistration());
        yield return ("get ready", TraySurface.GetReadyChecklist());
        yield return ("suite mesh pairing", TraySurface.SuiteMeshPairing());
        yield return ("new camera detected", TraySurface.NewCameraDetected());
    }

    /// <summary>
    /// Each command id gets its own closure; the foreach variable is fresh per iteration, so every
    /// action runs its own id and not the last one.
    /// </summary>
    private static IEnumerable<(string Name, Action Open)> WindowOpeners(ShellViewModel shell)
    {
        foreach (var id in new[] { "window.controlRoom", "file.controlAnotherStudio",
                                   "setup.aiDirector", "live.cameras.addNetwork", "live.cameras.placement" })
            yield return (id, () => shell.Router.Execute(id));
        yield return ("sponsor manager", () => PelvaLia.App.Panels.Sports.SportsWindows.SponsorManager(shell));
        yield return ("team library", () => PelvaLia.App.Panels.Sports.SportsWindows.TeamLibrary(shell));
        yield return ("game archive", () => PelvaLia.App.Panels.Sports.SportsWindows.GameArchive(shell));
        yield return ("scorebug builder", () => PelvaLia.App.Panels.Sports.SportsWindows.ScorebugBuilder(shell));
        yield return ("edit boxes", () => PelvaLia.App.Panels.Sports.SportsWindows.EditBoxes(shell, null));
    }

    /// <summary>Walks the tree; at every text-bearing element measures its
    /// (solid-composited) foreground against the opaque background behind it:
    /// every ancestor panel's fill that covers the element beneath our own
    /// tint, then the window background.</summary>
    private static void Audit(DependencyObject root, string style, string surface,
        List<Finding> findings, ref int checkedCount, ref int unknownBg)
    {
        // Depth-first walk with an explicit stack; pushing children in reverse means they are
        // popped in visual order.
        var stack = new Stack<DependencyObject>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var d = stack.Pop();
            // A collapsed or nearly transparent element is skipped together with its whole
            // subtree, since nothing beneath it is drawn.
            if (d is UIElement ui && (ui.Visibility == Visibility.Collapsed || ui.Opacity <= 0.01)) continue;

            string kind = "", text = "";
            Brush? fore = null;
            if (d is TextBlock tb)
            {
                if (!string.IsNullOrWhiteSpace(tb.Text))
                    (kind, text, fore) = ("text", tb.Text, tb.Foreground);
            }
            else if (d is TextBox box)
            {
                if (!string.IsNullOrWhiteSpace(box.Text))
                    (kind, text, fore) = ("textbox", box.Text, box.Foreground);
            }
            else if (d is FontIcon icon)
            {
                // Icons are labelled by the code point of the glyph's first UTF-16 unit, because
                // the glyph itself is not readable text in a report.
                if (!string.IsNullOrEmpty(icon.Glyph))
                    (kind, text, fore) = ("icon", $"U+{(int)icon.Glyph[0]:X4}", icon.Foreground);
            }

            if (kind.Length > 0)
            {
                // A glow/outline twin would double-report.
                if (d is TextBlock t && IsShadowCopy(t)) continue;

                // Elements with no size or inside a disabled control are not measured, and the
                // walk still goes into their children.
                if (kind.Length > 0 && d is FrameworkElement fe && fe.ActualWidth > 0 && fe.ActualHeight > 0
                    && !InDisabledControl(d))
                {
                    // Solid colors only; layered translucent highlights have
                    // an ambiguous composite.
                    if (fore is SolidColorBrush solid && Background(d) is { } opaque)
                    {
                        checkedCount++;
                        // Effective alpha is brush alpha × brush opacity × the product of all
                        // ancestor opacities. For example, alpha 255 with brush opacity 1 under a
                        // 0.5 panel gives 128.
                        var fg = WithAlpha(solid.Color, solid.Opacity * InheritedOpacity(d));
                        // The foreground is blended over the opaque background first, so a
                        // translucent color is judged by what actually reaches the screen, then
                        // compared with that same background.
                        var ratio = Ratio(Over(fg, opaque), opaque);
                        if (ratio < Warn)
                            findings.Add(new Finding(style, surface, kind,
                                text.Length > 48 ? text.Substring(0, 48) + "…" : text.Replace('\n', ' '),
                                PathOf(d), fg, opaque, ratio));
                    }
                    else unknownBg++;
                    // A FontIcon draws its glyph through an inner text element;
                    // descending would double-report.
                    if (d is TextBlock or FontIcon) continue;
                }
            }

            for (int i = VisualTreeHelper.GetChildrenCount(d) - 1; i >= 0; i--)
                stack.Push(VisualTreeHelper.GetChild(d, i));
        }
    }

    /// <summary>
    /// True when the element itself or any ancestor is a disabled Control; such text is left out of
    /// the measurement.
    /// </summary>
    private static bool InDisabledControl(DependencyObject d)
    {
        for (DependencyObject? cur = d; cur != null; cur = VisualTreeHelper.GetParent(cur))
            if (cur is Control c && !c.IsEnabled) return true;
        return false;
    }

    /// <summary>
    /// Multiplies the opacity of the element and every ancestor; for example 0.8 inside 0.5 gives
    /// 0.4.
    /// </summary>
    private static double InheritedOpacity(DependencyObject d)
    {
        double opacity = 1;
        for (DependencyObject? cur = d; cur != null; cur = VisualTreeHelper.GetParent(cur))
            if (cur is UIElement ui) opacity *= ui.Opacity;
        return opacity;
    }

    /// <summary>Composites, from the element outwards, the fills of earlier
    /// siblings covering its center and of every ancestor, down to the first
    /// opaque layer or the theme's base surface. Null when a fill can't be
    /// resolved to a color (image or other brush).</summary>
    private static Windows.UI.Color? Background(DependencyObject d)
    {
        // Collected from the element outward; each entry is a non-transparent color, and the list
        // ends early at the first fully opaque one.
        var layers = new List<Windows.UI.Color>();
        // The center is in window coordinates; when it can't be found, sibling fills are ignored
        // for this element and only ancestor fills count.
        Point? center = d is UIElement element ? CenterOf(element) : null;
        DependencyObject child = d;
        for (var cur = VisualTreeHelper.GetParent(d); cur != null; cur = VisualTreeHelper.GetParent(cur))
        {
            var fills = new List<Brush?>();
            if (cur is Panel && center is { } pt)
            {
                // Index -1, when the child isn't found, makes the sibling loop below run zero
                // times.
                int count = VisualTreeHelper.GetChildrenCount(cur), index = -1;
                for (int n = 0; n < count; n++)
                {
                    if (ReferenceEquals(VisualTreeHelper.GetChild(cur, n), child)) { index = n; break; }
                }
                // Earlier siblings in a Panel draw beneath this child, so those covering its
                // center sit between it and the parent's own fill; nearest siblings come first.
                for (int o = index - 1; o >= 0; o--)
                {
                    if (VisualTreeHelper.GetChild(cur, o) is FrameworkElement sib && sib.Visibility == Visibility.Visible
                        && sib.Opacity > 0.01 && Covers(sib, pt))
                        fills.Add(sib switch
                        {
                            Microsoft.UI.Xaml.Shapes.Shape shape => shape.Fill,
                            Panel panel => panel.Background,
                            Border border => border.Background,
                            _ => null,
                        });
                }
            }

            // Video preview: treat it as black.
            if (cur is FrameworkElement fe && fe.Name == "Picture")
            {
                // Layers gathered so far, from inner levels, are still composited on top of this
                // black.
                layers.Add(Windows.UI.Color.FromArgb(255, 0, 0, 0));
                break;
            }

            // The ancestor's own background is added after its siblings, because it draws beneath
            // all of its children.
            fills.Add(cur switch
            {
                Panel panel => panel.Background,
                Border border => border.Background,
                ContentPresenter presenter => presenter.Background,
                _ => null,
            });

            bool covered = false;
            foreach (var brush in fills)
            {
                if (brush is null) continue;
                // Gradients are reduced to the plain average of their stops, and acrylic to its
                // fallback color; any other brush type gives null.
                Windows.UI.Color? color = brush switch
                {
                    SolidColorBrush s => WithAlpha(s.Color, s.Opacity),
                    LinearGradientBrush lg when lg.GradientStops.Count > 0 =>
                        Average(lg.GradientStops.Select(g => g.Color), lg.Opacity),
                    RadialGradientBrush rg when rg.GradientStops.Count > 0 =>
                        Average(rg.GradientStops.Select(g => g.Color), rg.Opacity),
                    AcrylicBrush acrylic => acrylic.FallbackColor,
                    _ => null,
                };
                // One fill that can't be turned into a color makes the whole background unknown,
                // because every layer above it depends on it.
                if (color is not { } c) return null;
                // Fully transparent layers change nothing and are dropped; an opaque layer hides
                // everything farther out, so the search stops.
                if (c.A != 0)
                {
                    layers.Add(c);
                    if (c.A == 255) { covered = true; break; }
                }
            }
            if (covered) break;
            child = cur;
        }

        // With no opaque layer found, the first theme surface, or black when that list is empty,
        // is the bottom of the stack.
        var result = PelvaLia.App.Theme.Contrast.Surfaces.Length != 0
            ? PelvaLia.App.Theme.Contrast.Surfaces[0]
            : Windows.UI.Color.FromArgb(255, 0, 0, 0);
        // Blends from the outermost layer inward. For example, a Border at #80FFFFFF inside a Grid
        // at #FF000000 gives black, then white at alpha 128 over it, giving #808080.
        for (int i = layers.Count - 1; i >= 0; i--)
            result = Over(layers[i], result);
        return result;
    }

    private static Point? CenterOf(UIElement e)
    {
        try
        {
            if (e is not FrameworkElement fe) return null;
            // TransformToVisual(null) maps into root coordinates, so this point can be compared
            // with the sibling bounds from Covers.
            return e.TransformToVisual(null).TransformPoint(new Point(fe.ActualWidth / 2, fe.ActualHeight / 2));
        }
        catch
        {
            // Elements that can't be transformed, such as ones not in a live tree, get no center.
            return null;
        }
    }

    private static bool Covers(FrameworkElement e, Point pt)
    {
        try
        {
            // Bounds in the same root coordinates as CenterOf; a transform failure counts as not
            // covering.
            var bounds = e.TransformToVisual(null).TransformBounds(new Rect(0, 0, e.ActualWidth, e.ActualHeight));
            return bounds.Contains(pt);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Our own glow/shadow text copies (same string repeated right
    /// after the original inside one panel) would double-report.</summary>
    private static bool IsShadowCopy(TextBlock tb)
    {
        // Only Panel children are compared, so text inside any other parent is never treated as a
        // copy.
        if (VisualTreeHelper.GetParent(tb) is not Panel parent) return false;
        bool passed = false;
        foreach (UIElement child in parent.Children)
        {
            if (ReferenceEquals(child, tb)) { passed = true; continue; }
            // Matches any later sibling with identical text, not only the one right after it.
            if (passed && child is TextBlock sib && sib.Text == tb.Text) return true;
        }
        return false;
    }

    private static FrameworkElement? Find(DependencyObject root, string name)
    {
        var stack = new Stack<DependencyObject>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var d = stack.Pop();
            // Returns the first match in depth-first order, or null when no element has that name.
            if (d is FrameworkElement f && f.Name == name) return f;
            for (int i = VisualTreeHelper.GetChildrenCount(d) - 1; i >= 0; i--)
                stack.Push(VisualTreeHelper.GetChild(d, i));
        }
        return null;
    }

    private static Windows.UI.Color Average(IEnumerable<Windows.UI.Color> colors, double opacity)
    {
        var list = colors.ToList();
        // Each channel is averaged and then cut to a byte; #FF0000 and #0000FF average to R 127, G
        // 0, B 127 at full alpha.
        var avg = Windows.UI.Color.FromArgb(
            (byte)list.Average(c => c.A), (byte)list.Average(c => c.R),
            (byte)list.Average(c => c.G), (byte)list.Average(c => c.B));
        return WithAlpha(avg, opacity);
    }

    private static Windows.UI.Color WithAlpha(Windows.UI.Color c, double opacity) =>
        Windows.UI.Color.FromArgb((byte)Math.Round(c.A * Math.Clamp(opacity, 0, 1)), c.R, c.G, c.B);

    /// <summary>
    /// Standard source-over onto an opaque color; the result is always opaque. White at alpha 128
    /// over black: a ≈ 0.502, each channel 128, giving #808080.
    /// </summary>
    private static Windows.UI.Color Over(Windows.UI.Color top, Windows.UI.Color under)
    {
        var a = top.A / 255.0;
        byte Mix(byte t, byte u) => (byte)Math.Round(t * a + u * (1 - a));
        return Windows.UI.Color.FromArgb(255, Mix(top.R, under.R), Mix(top.G, under.G), Mix(top.B, under.B));
    }

    /// <summary>
    /// Relative luminance: each channel is linearized with the sRGB curve and then weighted.
    /// #808080 comes out near 0.216, white at 1 and black at 0.
    /// </summary>
    private static double Luminance(Windows.UI.Color c)
    {
        static double Ch(byte v)
        {
            double s = v / 255.0;
            return s <= 0.03928 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4);
        }
        return 0.2126 * Ch(c.R) + 0.7152 * Ch(c.G) + 0.0722 * Ch(c.B);
    }

    private static double Ratio(Windows.UI.Color a, Windows.UI.Color b)
    {
        double la = Luminance(a), lb = Luminance(b);
        // Lighter over darker, each plus 0.05, so the result runs from 1 to 21. White on black
        // gives 1.05 / 0.05 = 21; #808080 on black gives about 0.266 / 0.05 ≈ 5.3.
        return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }

    private static string PathOf(DependencyObject d)
    {
        var parts = new List<string>();
        // Keeps at most six levels, from the element upward, then reverses them so the outermost
        // one comes first.
        for (DependencyObject? cur = d; cur != null && parts.Count < 6; cur = VisualTreeHelper.GetParent(cur))
        {
            var name = cur is FrameworkElement fe && !string.IsNullOrEmpty(fe.Name)
                ? $"{cur.GetType().Name}#{fe.Name}" : cur.GetType().Name;
            parts.Add(name);
        }
        parts.Reverse();
        return string.Join(" > ", parts);
    }

    private static string Hex(Windows.UI.Color c) =>
        $"#{c.R:X2}{c.G:X2}{c.B:X2}" + (c.A < 255 ? $"@{c.A * 100 / 255}%" : "");

    // Groups every style that shows the same element at the same problem, so
    // the report names each offender once instead of once per style.
    private static string Report(List<Finding> findings, int checkedCount, int unknownBg, string mode)
    {
        var b = new StringBuilder();
        b.AppendLine($"PelvaLia contrast audit {DateTime.Now:yyyy-MM-dd HH:mm} — {mode} mode, every UI style");
        b.AppendLine($"Text elements checked: {checkedCount}; skipped (image or unknown background): {unknownBg}");
        b.AppendLine($"FAIL < {Fail}:1, WARN < {Warn}:1 (WCAG). Grouped by surface and element; styles listed per finding.");
        (string Label, double Min, double Max)[] levels =
            { ("FAIL", 0, Fail), ("WARN", Fail, Warn) };
        foreach (var level in levels)
        {
            // Every finding is below Warn, so each one falls in exactly one band. Groups are keyed
            // without the style, so one element failing in many styles becomes one entry, sorted
            // by surface and then by its worst ratio.
            var groups = findings.Where(f => f.Ratio >= level.Min && f.Ratio < level.Max)
                .GroupBy(f => (f.Surface, f.Kind, f.Text, f.Path)).OrderBy(g => g.Key.Surface)
                .ThenBy(g => g.Min(f => f.Ratio)).ToList();
            b.AppendLine();
            b.AppendLine($"==== {level.Label}: {groups.Count} distinct elements ====");
            foreach (var g in groups)
            {
                // The worst finding in a group supplies the printed ratio, colors and style; the
                // styles line lists each distinct style once.
                var worst = g.MinBy(f => f.Ratio)!;
                var styles = g.Select(f => f.Style).Distinct().ToList();
                b.AppendLine($"[{g.Key.Surface}] {g.Key.Kind} \"{g.Key.Text}\"  worst {worst.Ratio:F2}:1 fg {Hex(worst.Fg)} on {Hex(worst.Bg)} ({worst.Style})");
                b.AppendLine($"    styles ({styles.Count}): {string.Join(", ", styles)}");
                b.AppendLine($"    path: {g.Key.Path}");
            }
        }
        return b.ToString();
    }
}
