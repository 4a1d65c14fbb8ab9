/*
 * Supplies the localized text and state for the subscription settings screen, reading from the
 * license service on each property access so values follow its current state. Refresh is offered
 * only for plan licenses, and owned packs are listed from the pack catalog.
 */
using PelvaLia.Core.Licensing;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.ViewModels.SettingsViews;

/// <summary>
/// Settings → Subscription: plan, status, expiry, owned packs, and a link to
/// manage the subscription.
/// </summary>
public sealed class SubscriptionSettingsViewModel
{
    private readonly LicenseService _license;

    public SubscriptionSettingsViewModel(LicenseService license)
    {
        _license = license;
    }

    public string Title => L10n.Get("Subscription");
    public bool IsActive => _license.State == LicenseState.Licensed;
    public bool IsPlan => _license.License?.IsPlan == true;

    public string PlanLabel => L10n.Get("Plan");
    public string? PlanName => _license.License?.IsPlan == true
        ? _license.License.Plan
        : _license.License is { }
            ? L10n.Get("Licensed for version %lld.x, including all updates in that series.", _license.License.Major)
            : null;
    /// <summary>
    /// Only the Expired state reads "Ended"; any other state, including having no license, reads
    /// "Renews".
    /// </summary>
    public string RenewsLabel => _license.State is LicenseState.Expired
        ? L10n.Get("Ended")
        : L10n.Get("Renews");
    /// <summary>
    /// Short date in local time and the current culture; null when there is no license or no
    /// expiry.
    /// </summary>
    public string? RenewsOn => _license.License?.ExpiresAt is { } e
        ? e.ToLocalTime().ToString("d", System.Globalization.CultureInfo.CurrentCulture)
        : null;
    public string NoSubscription => L10n.Get("No active subscription");
    public string ManageButton => L10n.Get("Manage Subscription");
    public Uri ManageUrl => LicenseConstants.StoreUrl;
    public bool CanRefresh => IsPlan;

    public string RefreshButton => L10n.Get("Restore Purchases");
    public string RefreshMessage => _license.RefreshMessage;
    /// <summary>
    /// Uses the refresh result's message, falling back to the service's RefreshMessage when the
    /// result or its message is null.
    /// </summary>
    public async Task<string> RefreshAsync()
        => (await _license.RefreshNowAsync(default))?.Message
           ?? _license.RefreshMessage;

    public string OwnedPacksLine
    {
        get
        {
            var names = PackCatalog.All
                .Where(p => _license.OwnsPack(p.Id))
                .Select(p => p.DisplayName)
                .ToList();
            // Names follow catalog order, so two owned packs A and B give "A · B".
            return names.Count == 0 ? L10n.Get("Base app only") : string.Join(" · ", names);
        }
    }
}
