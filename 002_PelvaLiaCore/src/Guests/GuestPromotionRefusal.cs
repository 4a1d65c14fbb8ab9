using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Guests;

/// <summary>
/// Taking a guest on air is gated by <see cref="MultiGuestController"/>. The UI layer needs the
/// reason as a sentence it can show, so the translation lives here rather than being duplicated
/// in the view.
/// </summary>
public abstract record GuestPromotionRefusal
{
    /// <summary>
    /// Limit fills the %lld placeholder. Any refusal type not listed yields an empty string, so a
    /// new subtype needs its own arm here to show text.
    /// </summary>
    public string Explanation => this switch
    {
        AlreadyOnAir => L10n.Get("That guest is already on air."),
        NotConnected => L10n.Get("That guest has dropped off the call."),
        NoVideo => L10n.Get("That guest has no camera running yet."),
        AtCapacity atCapacity
            => L10n.Get("Only %lld guests can be on air at once. Send one back to the green room first.", atCapacity.Limit),
        _ => "",
    };

    public sealed record AlreadyOnAir : GuestPromotionRefusal;
    public sealed record NotConnected : GuestPromotionRefusal;
    public sealed record NoVideo : GuestPromotionRefusal;
    public sealed record AtCapacity(int Limit) : GuestPromotionRefusal;
}
