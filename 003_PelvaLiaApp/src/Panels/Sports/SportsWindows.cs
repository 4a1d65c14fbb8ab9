using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using PelvaLia.Core.ViewModels.Shell;
using Windows.Graphics;
using WinRT.Interop;
using Grid = Microsoft.UI.Xaml.Controls.Grid;

namespace PelvaLia.App.Panels.Sports;

/// <summary>The sports module's floating editors.</summary>
internal static class SportsWindows
{
    /// <summary>
    /// One window per key; the entry lives only until that window closes.
    /// </summary>
    private static readonly Dictionary<string, Window> Open = new();

    /// <summary>Wired by the pack so this project stays free of MainWindow's
    /// many sub-editor windows.</summary>
    public static Action<ShellViewModel, Action> EditBoxes { get; set; } = (_, _) => { };
    /// <summary>
    /// These hooks default to no-ops, so calling one before the pack wires it does nothing.
    /// </summary>
    public static Action<ShellViewModel> SponsorManager { get; set; } = _ => { };
    public static Action<ShellViewModel> TeamLibrary { get; set; } = _ => { };
    public static Action<ShellViewModel> GameArchive { get; set; } = _ => { };
    public static Action<ShellViewModel> ScorebugBuilder { get; set; } = _ => { };

    /// <summary>A one-off window whose content already sits on the field
    /// backdrop; coming back while one is open just raises it.</summary>
    public static Window Show(string key, string title, (int W, int H) size, Func<UIElement> content)
    {
        // The title, size and content arguments are ignored here, and the content factory is not
        // run.
        if (Open.TryGetValue(key, out var existing)) { existing.Activate(); return existing; }
        var window = new Window
        {
            Title = title,
            // Built by the caller, on the canvas backdrop.
            Content = new Grid
            {
                Background = (Brush)Application.Current.Resources["CanvasBrush"],
                Children = { content() },
            },
        };
        window.AppWindow.Resize(new SizeInt32(size.W, size.H));
        // Dropping the key on close lets the next Show build a fresh window.
        window.Closed += (_, _) => Open.Remove(key);
        Open[key] = window;
        PelvaLia.App.Shell.SecondaryWindows.Register(window, () => window.Title);
        window.Activate();
        return window;
    }

    /// <summary>Lets the user pick files to import, returning their paths.</summary>
    public static async Task<IReadOnlyList<string>> PickFiles(params string[] extensions)
    {
        var picker = new Windows.Storage.Pickers.FileOpenPicker();
        // A desktop picker must be tied to a window handle before it is shown; without App.Main
        // this step is skipped.
        if (App.Main is { } w) InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(w));
        // Entries take the dotted form, such as ".png".
        foreach (var ext in extensions) picker.FileTypeFilter.Add(ext);
        // A cancelled pick returns an empty list.
        var files = await picker.PickMultipleFilesAsync();
        return files.Select(f => f.Path).ToList();
    }
}
