/*
 * Builds a WinUI panel that shows the license state held by a LicenseService and lets the user
 * activate a key, remove a license or open the store. The constructor creates the key box and
 * error text once, then Refresh rebuilds the whole panel from the service's current state and
 * re-adds those same controls. Refresh is tied to the service's Changed event only while the view
 * is loaded. Activation and removal call into the service and then invoke the caller's onChanged
 * callback.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using PelvaLia.Core.Licensing;
using PelvaLia.Core.Localization;

namespace PelvaLia.App.Views;

/// <summary>
/// License management: status, activation key entry, removal, and purchase.
/// </summary>
public sealed class LicenseView : UserControl
{
    private readonly LicenseService _license;
    private readonly Action _onChanged;
    private readonly StackPanel _root;
    private readonly TextBox _key;
    private readonly TextBlock _error;

    public LicenseView(LicenseService license, Action? onChanged = null)
    {
        _license = license;
        // A no-op default lets later code call _onChanged without a null check.
        _onChanged = onChanged ?? (() => { });
        _root = new StackPanel { Spacing = 10, Padding = new Thickness(16), MaxWidth = 560 };
        // The key box and error text outlive each rebuild, so text the user typed and the last
        // error survive a Refresh triggered by Changed.
        _key = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 72,
            MaxHeight = 120,
            FontFamily = new FontFamily("Cascadia Mono"),
            PlaceholderText = L10n.Get("License key"),
        };
        _error = new TextBlock { Visibility = Visibility.Collapsed, TextWrapping = TextWrapping.WrapWholeWords };
        Content = _root;

        _error.Foreground = (Brush)Application.Current.Resources["StatusErrorBrush"];

        // Subscribing on Loaded and unsubscribing on Unloaded means the service only refreshes a
        // view that is on screen; the direct Refresh call below draws the first state before
        // Loaded fires.
        Loaded += (_, _) => { license.Changed += Refresh; };
        Unloaded += (_, _) => { license.Changed -= Refresh; };

        Refresh();
    }

    private void Refresh()
    {
        // Changed may be raised off the UI thread, so Refresh re-queues itself onto this view's
        // dispatcher before touching any element.
        if (!DispatcherQueue.HasThreadAccess) { DispatcherQueue.TryEnqueue(Refresh); return; }

        // Clearing detaches _key and _error too, which lets them be added again below without
        // already having a parent.
        _root.Children.Clear();
        _root.Children.Add(new TextBlock
        {
            Text = L10n.Get("PelvaLia License"),
            FontSize = 22,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.NoWrap,
        });

        var licensed = _license.State == LicenseState.Licensed;
        var expired = _license.State == LicenseState.Expired;
        var status = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        status.Children.Add(new FontIcon
        {
            Glyph = licensed ? "\uE73E" : "\uE711",
            FontFamily = (FontFamily)Application.Current.Resources["IconFont"],
            Foreground = (Brush)Application.Current.Resources[licensed ? "StatusPreviewBrush" : "StatusWarningBrush"],
        });
        // Wording follows a fixed precedence: Licensed, then Expired, then Trial with its days
        // left, and any other state shows Not Licensed.
        status.Children.Add(new TextBlock
        {
            Text = licensed ? L10n.Get("Licensed")
                : expired ? L10n.Get("This plan has expired")
                : _license.State == LicenseState.Trial ? L10n.Get("Free trial: %lld days left", _license.TrialDaysLeft)
                : L10n.Get("Not Licensed"),
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.NoWrap,
        });
        _root.Children.Add(status);

        if (_license.License is { } verified)
        {
            _root.Children.Add(Line(verified.Email));
            // Plan licenses show a plan name and date. Other licenses are bound to a major
            // version, so Major 3 reads "version 3.x".
            if (verified.IsPlan)
            {
                _root.Children.Add(Line(L10n.Get("Plan: %@", verified.Plan ?? "")));
                if (verified.ExpiresAt is { } expiresAt)
                {
                    // The date is converted to local time and printed in the short "d" pattern;
                    // expired picks "Ended" over "Renews".
                    _root.Children.Add(Line(L10n.Get(expired ? "Ended %@" : "Renews %@",
                        expiresAt.ToLocalTime().ToString("d"))));
                }
            }
            else
            {
                _root.Children.Add(Line(L10n.Get("Licensed for version %lld.x, including all updates in that series.", verified.Major)));
            }
            if (licensed)
            {
                _root.Children.Add(Line(PacksText(), secondary: true));
            }
            if (_license.RefreshMessage is { } refreshMessage)
            {
                _root.Children.Add(Line(refreshMessage, secondary: true));
            }

            var remove = new Button { Content = L10n.Get("Remove License") };
            remove.Click += (_, _) => { _license.Remove(); _onChanged(); };
            _root.Children.Add(remove);
        }

        if (_license.IsDirectDistribution)
        {
            _root.Children.Add(Line(L10n.Get("This edition includes every pack: Ministry, Sports, Creators and Cinema."), secondary: true));
        }
        else if (_license.UnlockAll)
        {
            _root.Children.Add(Line("All features are unlocked for testing (--unlock-all).", secondary: true));
        }

        // The buy and activate controls appear when unlicensed, and also for plan licenses, so a
        // plan holder can still enter another key.
        if (!licensed || _license.License is { IsPlan: true })
        {
            _root.Children.Add(Line(L10n.Get("Buy a license, then paste the key you receive by email.")));
            var buy = new Button
            {
                Content = L10n.Get("Buy a License"),
                Style = (Style)Application.Current.Resources["AccentButtonStyle"],
            };
            buy.Click += async (_, _) => await Windows.System.Launcher.LaunchUriAsync(LicenseConstants.StoreUrl);
            _root.Children.Add(buy);

            _root.Children.Add(_key);
            var activate = new Button { Content = L10n.Get("Activate") };
            activate.Click += OnActivate;
            _root.Children.Add(activate);
            _root.Children.Add(_error);
        }
    }

    private string PacksText()
    {
        var owned = _license.OwnedPacks;
        if (owned.Count == 0)
        {
            return "Base app only";
        }

        // Packs are listed in LicensePacks.All order, not in owned order, and an owned value
        // missing from All is not shown.
        return "Packs: " + string.Join(", ", LicensePacks.All.Where(owned.Contains));
    }

    /// <summary>
    /// Secondary lines are dimmed to 0.7 opacity. Every line is selectable so email or messages can
    /// be copied.
    /// </summary>
    private static TextBlock Line(string text, bool secondary = false) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.WrapWholeWords,
        IsTextSelectionEnabled = true,
        Opacity = secondary ? 0.7 : 1.0,
    };

    private void OnActivate(object sender, RoutedEventArgs e)
    {
        // On success this handler does not call Refresh itself; it clears the key, hides the error
        // and leaves redrawing to onChanged or the service's Changed event.
        var result = _license.Activate(_key.Text);
        if (result.Success)
        {
            _key.Text = "";
            _error.Visibility = Visibility.Collapsed;
            _onChanged();
        }
        else
        {
            // A failure with no message still shows the error line, only empty.
            _error.Text = result.Message ?? "";
            _error.Visibility = Visibility.Visible;
        }
    }
}
