/*
 * Builds a small picture of one scene layer. Overlay layers look up their placement in the scene
 * and then the overlay in the studio, and other layers look up the scene source and show a
 * LiveCameraPicture for its camera. A failed lookup gives a grey placeholder with the layer's type
 * glyph. LiveCameraPicture holds a preview surface only while it is loaded.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.Core.ViewModels.Cameras;
using PelvaLia.Core.ViewModels.Scenes;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Scenes;

/// <summary>Composite-style miniature of one layer (what it'll look like on-air).</summary>
internal static class LayerPreview
{
    public static FrameworkElement Build(ShellViewModel shell, SceneBuilderViewModel vm, LayerItem layer, double width, double height)
    {
        if (layer.IsOverlay)
        {
            var placement = vm.Scene.Overlays.FirstOrDefault(o => o.Id == layer.Id);
            var overlay = placement == null ? null : shell.Studio.OverlayById(placement.OverlayId);
            // The factory on SceneHub is used when it is set and returns an element; otherwise, or
            // if it returns null, the generic thumbnail is drawn.
            if (overlay != null) return SceneHub.OverlayPicture?.Invoke(overlay, width, height) ?? Overlays.OverlayThumb.Build(overlay, width, height);
            return Placeholder(layer, width, height);
        }
        var source = vm.Scene.Sources.FirstOrDefault(s => s.Id == layer.Id);
        if (source != null) return new LiveCameraPicture(source.SourceId, layer.TypeGlyph, width, height);
        return Placeholder(layer, width, height);
    }

    private static FrameworkElement Placeholder(LayerItem layer, double width, double height)
    {
        var grid = new Grid { Width = width, Height = height, Background = Cameras.PanelBrushes.Hex("#808080", 64) };
        // Icon size is 40% of the height, kept within 10–24: a height of 40 gives 16, 100 gives
        // 24, and 20 gives 10.
        var icon = Cameras.PanelCards.Icon(layer.TypeGlyph, Math.Clamp(height * 0.4, 10, 24));
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(icon);
        return grid;
    }
}

/// <summary>Live camera picture for preview surfaces.</summary>
internal sealed class LiveCameraPicture : Grid
{
    private readonly Guid _cameraId;
    private IPreviewSurface? _surface;
    private readonly Microsoft.UI.Xaml.Controls.SwapChainPanel _panel = new()
    {
        HorizontalAlignment = HorizontalAlignment.Stretch,
        VerticalAlignment = VerticalAlignment.Stretch,
    };

    public LiveCameraPicture(Guid cameraId, string glyph, double width, double height)
    {
        _cameraId = cameraId;
        Width = width;
        Height = height;
        Background = Cameras.PanelBrushes.Hex("#000000");
        var icon = Cameras.PanelCards.Icon(glyph, Math.Clamp(height * 0.4, 10, 24));
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.VerticalAlignment = VerticalAlignment.Center;
        icon.Opacity = 0.6;
        Children.Add(icon);
        // The panel is added after the icon, so it is layered above the dimmed icon.
        Children.Add(_panel);
        Loaded += (_, _) => Attach();
        Unloaded += (_, _) => Detach();
        // Attach runs on load and again on every size change, while Detach runs on unload.
        SizeChanged += (_, _) => Attach();
    }

    public void Resize(double width, double height)
    {
        // A size within half a pixel of the current one is ignored, so small layout jitter doesn't
        // reassign Width and Height.
        if (Math.Abs(Width - width) < 0.5 && Math.Abs(Height - height) < 0.5) return;
        Width = width;
        Height = height;
    }

    private void Attach()
    {
        // Until layout gives a real size, no surface is created.
        if (ActualWidth < 1 || ActualHeight < 1) return;
        var scale = XamlRoot?.RasterizationScale ?? 1.0;
        _surface ??= Cameras.CameraHub.Previews?.Create(_cameraId);
        // The surface is sized in physical pixels, so a 160×90 picture at scale 1.5 attaches at
        // 240×135. It is created once and reused on each later size change.
        _surface?.Attach(_panel, (int)(ActualWidth * scale), (int)(ActualHeight * scale));
    }

    private void Detach()
    {
        _surface?.Detach(_panel);
        // Clearing the field means the next Loaded creates a new surface from the camera hub.
        _surface = null;
    }
}
