using Microsoft.UI.Xaml.Input;
using PelvaLia.App.Controls;
using PelvaLia.Core.Creators;
using PelvaLia.Core.State;

namespace PelvaLia.App.Panels.Creators;

/// <summary>Click (or drag) directly on the program picture to add a Highlight spot. Dragging adds the spot and sizes it with that drag; a plain click adds the default-size spot. Attaches once to the program monitor host's SwapChainPanel; the gesture is gated on the Studio's unlock flag and on Highlights being enabled.</summary>
internal static class ProgramHighlightsInput
{
    /// <summary>
    /// This is a Manhattan distance in 0–1 units. On a 1000-DIP-wide panel, a purely horizontal
    /// move of more than 6 DIPs starts a drag.
    /// </summary>
    private const double DragThreshold = 0.006;

    public static void Attach(Studio studio)
    {
        if (ProgramMonitorHost.Current is not { } host) return;

        var panel = host.SwapChainPanel;
        UnitPoint? down = null;
        var dragging = false;                 // false = click (add default-size), true = drag (size the spot)
        bool armed() => studio.ProgramHighlightsUnlocked && studio.Highlights.IsEnabled;
        UnitPoint ToUnit(PointerRoutedEventArgs e)
        {
            var p = e.GetCurrentPoint(panel).Position;               // panel-local DIPs → 0–1
            // Math.Max(1, …) avoids dividing by zero before layout. The clamp keeps captured moves
            // outside the panel on the picture's edge.
            return new UnitPoint(Math.Clamp(p.X / Math.Max(1, panel.ActualWidth), 0, 1), Math.Clamp(p.Y / Math.Max(1, panel.ActualHeight), 0, 1));
        }

        panel.PointerPressed += (_, e) =>
        {
            if (!armed() || !e.GetCurrentPoint(panel).Properties.IsLeftButtonPressed) return;
            down = ToUnit(e);
            dragging = false;
            // Capture keeps moves and the release arriving here even off the panel, so End always
            // runs.
            panel.CapturePointer(e.Pointer);
            e.Handled = true;
        };
        panel.PointerMoved += (_, e) =>
        {
            // Moves without an armed left press are ignored.
            if (down is not { } d) return;
            var p = ToUnit(e);
            if (!dragging && (Math.Abs(p.X - d.X) + Math.Abs(p.Y - d.Y)) > DragThreshold)
            {
                dragging = true;
                studio.Highlights.BeginDrag(d);                      // spot appears at origin while drawing a sized one
            }
            if (dragging) studio.Highlights.UpdateDrag(p);
        };
        void End(PointerRoutedEventArgs e)
        {
            // A release with no armed press adds nothing.
            if (down is not { } d) return;
            if (dragging) studio.Highlights.EndDrag();
            else studio.Highlights.AddSpot(d);
            down = null;
            dragging = false;
            panel.ReleasePointerCapture(e.Pointer);
        }
        panel.PointerReleased += (_, e) => End(e);
        panel.PointerCaptureLost += (_, _) =>                        // e.g., focus lost to an overlay mid-gesture — finalize what's drawn
        {
            if (dragging) studio.Highlights.EndDrag();
            // An interrupted plain click adds no spot; only a drag in progress is kept.
            down = null;
            dragging = false;
        };
    }
}
