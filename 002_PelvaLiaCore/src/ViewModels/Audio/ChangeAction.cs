namespace PelvaLia.Core.ViewModels.Audio;

/// <summary>
/// What the button marked fix on a change line triggers. <see cref="None"/>
/// is the action of a line with no fix.
/// </summary>
public sealed record ChangeAction(ChangeActionKind Kind, ChainEffect? Effect = null)
{
    /// <summary>
    /// Named `Show` rather than `Effect`, since `Effect` is already the
    /// property a variant carries.
    /// </summary>
    public static ChangeAction Show(ChainEffect e) => new(ChangeActionKind.ShowEffect, e);
    /// <summary>
    /// None and GoToGain carry no effect; Effect stays null for both.
    /// </summary>
    public static readonly ChangeAction None   = new(ChangeActionKind.None);
    public static readonly ChangeAction GoToGain = new(ChangeActionKind.GoToGain);
}
