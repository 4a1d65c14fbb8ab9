/*
 * Shows the settings page that lists feature packs with their license state, plus buttons to
 * refresh the license or buy one. Each time the license service raises Changed, the page clears
 * its stack panel and builds every control again, posted through the control's dispatcher queue.
 * Each pack becomes a three-column tile: a glyph, text, and then either an "active" mark or a buy
 * button. The message from the last manual refresh is kept in a field, so it still shows after
 * rebuilds that Changed triggers.
 */
using System;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Panels.Recording;
using PelvaLia.Core.Licensing;
using PelvaLia.Core.ViewModels.SettingsViews;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Settings;

/// <summary>
/// The Standalone settings route — migration notes §4.4.5, the reference's
/// <c>FeaturePacksSettingsView</c>. Deliberately rebuilt on every license change
/// rather than edited in place: add/remove a freely mutable list and there is never a
/// stale control to repaint.
/// </summary>
public sealed class FeaturePacksSettingsPane : UserControl
{
    private readonly Core.ViewModels.Shell.ShellViewModel _shell;
    private readonly LicenseService _license;
    private readonly FeaturePacksViewModel _vm;
    private readonly StackPanel _body;
    /// <summary>
    /// Holds the text from the most recent Refresh click. It stays null until the first click, and
    /// Rebuild shows it only when it is not empty.
    /// </summary>
    private string? _message;

    public FeaturePacksSettingsPane(Core.ViewModels.Shell.ShellViewModel shell)
    {
        _shell = shell;
        _license = AppHost.Instance.License;
        _vm = new FeaturePacksViewModel(_license);
        _body = Kit.VStack(12);
        _body.Padding = new Thickness(16);
        Content = RecordingUi.Scroll(_body);

        // Builds once in the constructor, so the page has content before the first license change
        // arrives.
        Rebuild();

        var queue = DispatcherQueue;
        // Changed can be raised off the UI thread, so the rebuild is posted to the queue captured
        // from this control.
        void OnChanged() => RecordingUi.Post(queue, Rebuild);
        _license.Changed += OnChanged;
        // Removes the handler on unload so the long-lived license service does not keep rebuilding
        // this page.
        Unloaded += (_, _) => _license.Changed -= OnChanged;
    }

    /// <summary>
    /// Rebuilt from scratch on every call, so no control can keep an outdated state.
    /// </summary>
    private void Rebuild()
    {
        _body.Children.Clear();
        _body.Children.Add(Kit.Label(_vm.SectionTitle, 13, bold: true));
        _body.Children.Add(Kit.Divider());
        _body.Children.Add(Kit.Caption(_vm.Caption));
        foreach (PackRow row in _vm.Rows())
        {
            _body.Children.Add(Row(row));
        }
        StackPanel actions = Kit.HStack(8,
            Kit.TextButton(Core.Localization.L10n.Get("Refresh"), async () =>
            {
                // Uses the result's message when there is one. If the result or its message is
                // null, it falls back to the service's RefreshMessage.
                LicenseRefreshResult? result = await _license.RefreshNowAsync();
                _message = result?.Message ?? _license.RefreshMessage;
                Rebuild();
            }),
            Kit.TextButton(Core.Localization.L10n.Get("Buy a License"), () =>
                RecordingUi.OpenUrl(_vm.StoreUrl.ToString())));
        actions.Margin = new Thickness(0, 8, 0, 0);
        _body.Children.Add(actions);
        if (!string.IsNullOrEmpty(_message))
        {
            _body.Children.Add(Kit.Caption(_message));
        }
        _body.Children.Add(Kit.Caption(_vm.FooterText));
        _body.Children.Add(Kit.HStack(12,
            Link(Core.Localization.L10n.Get("Terms of Use"), _vm.TermsUrl),
            Link(Core.Localization.L10n.Get("Privacy Policy"), _vm.PrivacyUrl)));
    }

    /// <summary>
    /// The hyperlink opens the address itself through NavigateUri, so it needs no click handler.
    /// </summary>
    private static HyperlinkButton Link(string text, Uri uri) => new()
    {
        Content = Kit.Label(text, 11),
        NavigateUri = uri,
        Padding = new Thickness(0),
    };

    /// <summary>
    /// Columns are auto, star and auto, so the text takes all the width that the glyph and the
    /// trailing control leave over.
    /// </summary>
    private UIElement Row(PackRow row)
    {
        // Owned packs use the link brush for the glyph and others the secondary ink brush, so
        // ownership shows without reading the text.
        FrameworkElement icon = Kit.Glyph(row.Pack.Glyph, 24,
            RecordingUi.Brush(row.Owned ? "LinkBrush" : "InkSecondaryBrush"))
            .With(t => t.VerticalAlignment = VerticalAlignment.Top);

        var text = Kit.VStack(2,
            Kit.Label(row.Pack.DisplayName, 14, bold: true),
            Kit.Caption(row.Pack.Summary),
            Kit.Caption(row.ModulesLine, 10, 0.5));

        // An owned pack shows a success glyph with the active text. An unowned one shows an accent
        // button that opens that pack's own buy address.
        FrameworkElement trailing = row.Owned
            ? Kit.HStack(6, Kit.Glyph("\uEB51", 14, RecordingUi.Brush("SuccessBrush")),
                Kit.Label(_vm.ActiveText, 12, bold: true))
            : Kit.TextButton(_vm.BuyText, () => RecordingUi.OpenUrl(row.BuyUrl.ToString()),
                accent: true);

        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(icon);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        trailing.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(trailing, 2);
        grid.Children.Add(trailing);

        return new Border
        {
            Child = grid,
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(10),
            Background = RecordingUi.Brush("TileBrush"),
        };
    }
}
