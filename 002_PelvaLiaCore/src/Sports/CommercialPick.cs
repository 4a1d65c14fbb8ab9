namespace PelvaLia.Core.Sports;

/// <summary>
/// What a break will play, and whose it is, so the play can be counted against
/// the sponsor.
/// </summary>
public sealed record CommercialPick(Guid SponsorId, SponsorCommercial Commercial);
