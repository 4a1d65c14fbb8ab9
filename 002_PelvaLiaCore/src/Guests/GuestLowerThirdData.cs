using PelvaLia.Core.Overlays;

namespace PelvaLia.Core.Guests;

/// <summary>
/// What the host enters for one guest's lower third, kept a pure value. <see cref="From"/> builds it from
/// a slot, with the social column joined from the invitee's handles.
/// </summary>
public sealed record GuestLowerThirdData(
    string?     Name,
    string?     Subtitle,
    string?     LogoFileName,
    string?     Social)
{
    /// <summary>The lower-third data, read off a slot: empty subtitle and logo become null rather than an
    /// empty string.</summary>
    public static GuestLowerThirdData From(GuestSlot slot)
    {
        var invitee = slot.Invitee;
        var subtitle = invitee.Subtitle;
        // Only subtitle and logo are normalised to null; the name and social line pass through as
        // given. The logo also maps null to null.
        return new GuestLowerThirdData(
            Name:         invitee.Name,
            Subtitle:    subtitle.Length == 0 ? null : subtitle,
            LogoFileName: string.IsNullOrEmpty(invitee.LogoFileName) ? null : invitee.LogoFileName,
            Social:      GuestLowerThird.SocialLine(
                             invitee.SocialHandles.Select(h => new GuestLowerThird.Handle(h.Platform, h.Handle))));
    }
}
