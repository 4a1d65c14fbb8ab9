/*
 * Builds the file picker and modal dialogs used for profile import, naming, confirmation and
 * notices. Each dialog method takes an optional XamlRoot and returns its "cancelled" value (null,
 * false, or nothing) without showing anything when the root is null. Callers pass the main
 * window's content root, so dialogs cannot open before that window has content.
 */
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage.Pickers;
using WinRT.Interop;
using L10n = PelvaLia.Core.Localization.L10n;

namespace PelvaLia.App.Panels.Profiles;

/// Pickers and dialogs, shared by the catalog page, the tray pane, and the File-menu profile commands.
internal static class ProfileDialogs
{
    /// <summary>
    /// A desktop WinUI picker needs an owner window handle; when App.Main is null the picker is
    /// left unowned.
    /// </summary>
    public static void InitializePicker(object picker)
    {
        if (App.Main is { } w) InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(w));
    }

    /// The .snapprofile file to import, or null.
    public static async Task<string?> PickProfileFile()
    {
        // Both .snapprofile and .json files are offered; the picker returns null when the user
        // cancels.
        var picker = new FileOpenPicker { FileTypeFilter = { ".snapprofile", ".json" } };
        InitializePicker(picker);
        return (await picker.PickSingleFileAsync())?.Path;
    }

    /// A one-text-box name dialog; null on cancel.
    public static async Task<string?> AskName(XamlRoot? root, string title, string? message,
                                               string initial, string primary)
    {
        // With no root the dialog is not shown and the call behaves like a cancel.
        if (root is null) return null;
        var box = new TextBox { Text = initial, PlaceholderText = L10n.Get("Profile name"), MinWidth = 280 };
        var panel = new StackPanel { Spacing = 8 };
        if (message is not null) panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(box);
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = title,
            Content = panel,
            PrimaryButtonText = primary,
            CloseButtonText = L10n.Get("Cancel"),
            DefaultButton = ContentDialogButton.Primary,
        };
        // The Primary button only turns off after the text changes, and whitespace-only text
        // counts as empty.
        box.TextChanged += (_, _) => dialog.IsPrimaryButtonEnabled = box.Text.Trim().Length > 0;
        dialog.Opened += (_, _) => { box.Focus(FocusState.Programmatic); box.SelectAll(); };
        var result = await dialog.ShowAsync();
        // This check is still needed: with initial "" the TextChanged handler never runs, so Save
        // stays enabled, and pressing it returns null here.
        return result == ContentDialogResult.Primary && box.Text.Trim().Length > 0 ? box.Text.Trim() : null;
    }

    public static async Task<bool> Confirm(XamlRoot? root, string title, string message, string primary)
    {
        if (root is null) return false;
        // The Close button is the default, so pressing Enter cancels instead of confirming.
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = title,
            Content = message,
            PrimaryButtonText = primary,
            CloseButtonText = L10n.Get("Cancel"),
            DefaultButton = ContentDialogButton.Close,
        };
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    public static async Task Info(XamlRoot? root, string title, string message)
    {
        if (root is null) return;
        var dialog = new ContentDialog { XamlRoot = root, Title = title, Content = message, CloseButtonText = L10n.Get("OK") };
        await dialog.ShowAsync();
    }
}
