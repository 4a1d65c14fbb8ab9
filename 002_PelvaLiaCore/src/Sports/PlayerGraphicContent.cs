using PelvaLia.Core.Localization;
using System.Collections.Generic;

namespace PelvaLia.Core.Sports;

/// <summary>The board's content slot — what the second layer carries.</summary>
public abstract record PlayerGraphicContent
{
    /// <summary>Covers the whole frame (true) or is overlaid at the bottom of it (false).</summary>
    public abstract bool IsFullScreen { get; }

    /// <summary>A player's card, overlaid at the bottom of the frame.</summary>
    public sealed record LowerThird : PlayerGraphicContent
    {
        public LowerThird(PlayerCard Card) => this.Card = Card;

        public PlayerCard Card { get; init; }

        public override bool IsFullScreen => false;

        /// <summary>
        /// Lets patterns such as LowerThird(var card) match the way they do on the positional
        /// cases.
        /// </summary>
        public void Deconstruct(out PlayerCard Card) => Card = this.Card;
    }

    /// <summary>A player's card, full-screen.</summary>
    public sealed record Reveal : PlayerGraphicContent
    {
        public Reveal(PlayerCard Card) => this.Card = Card;

        public PlayerCard Card { get; init; }

        public override bool IsFullScreen => true;

        /// <summary>
        /// Same deconstruction as LowerThird, so Reveal(var card) patterns work.
        /// </summary>
        public void Deconstruct(out PlayerCard Card) => Card = this.Card;
    }

    /// <summary>Coach or official, overlaid.</summary>
    public sealed record Staff(
        string Name,
        string Role,
        string Team,
        string ColorHex,
        string LogoPath) : PlayerGraphicContent
    {
        public override bool IsFullScreen => false;
    }

    /// <summary>No card at all, overlaid.</summary>
    public sealed record EventOnly : PlayerGraphicContent
    {
        /// <summary>
        /// With no members, any two EventOnly values compare equal.
        /// </summary>
        public override bool IsFullScreen => false;
    }

    /// <summary>The two teams, full-screen.</summary>
    public sealed record Teams(TeamCard First, TeamCard Second) : PlayerGraphicContent
    {
        public override bool IsFullScreen => true;
    }

    /// <summary>Two player cards, full-screen.</summary>
    public sealed record Players(PlayerCard First, PlayerCard Second) : PlayerGraphicContent
    {
        public override bool IsFullScreen => true;
    }

    /// <summary>Both teams, each with its box-score lines, full-screen.</summary>
    public sealed record BoxScore(
        TeamCard First,
        IReadOnlyList<BoxScoreLine> FirstLines,
        TeamCard Second,
        IReadOnlyList<BoxScoreLine> SecondLines) : PlayerGraphicContent
    {
        /// <summary>
        /// Record equality compares the line lists with their own Equals. For List&lt;T&gt; or
        /// arrays that is by reference, not by content.
        /// </summary>
        public override bool IsFullScreen => true;
    }
}

/// <summary>One line of a box score: number, name and points.</summary>
public sealed record BoxScoreLine(string Number, string Name, int Points);

/// <summary>Why a player graphic could not be built from a key.</summary>
public sealed record PlayerGraphicFailure(
    PlayerGraphicFailureKind Kind,
    string Number = "")
{
    /// <summary>
    /// Number is read only for NoPlayer, and code only in the last arm. That arm also takes any
    /// kind not named here, so an unlisted kind reads as a bad code.
    /// </summary>
    public string Message(string code) => Kind switch
    {
        PlayerGraphicFailureKind.NoPlayer => L10n.Get("No #%@ on the roster", Number),
        PlayerGraphicFailureKind.NoStaff => L10n.Get(
            "No one on the staff list for that code"),
        _ => L10n.Get("“%@” is not a graphic code", code)
    };
}
