namespace PelvaLia.App.Controls;

/// <summary>What the shell asks of the Program monitor's surface: its pixel size (and when it changes), the aspect it
/// fits the picture to, the message shown when no frames are, and a transient toast.</summary>
public interface IProgramMonitorSurface
{
    (int, int) PixelSize { get; }
    event Action<int, int>? PixelSizeChanged;
    double RasterizationScale { get; }
    double AspectRatio { get; set; }
    string EmptyMessage { get; set; }
    void ShowToast(string text);
    void RefreshState();
}
