using System.Collections.Generic;

namespace PelvaLia.Core.Coach;

/// <summary>
/// One named step the coach can offer — a button in the For you pack, worded for
/// <i>this</i> machine because the handler remembers which path it resolved.
/// <c>Primary</c> is the path the coach would take itself.
/// </summary>
public sealed record CoachTopicAction(string Title, string Action)
{
    public CoachTopicAction(string title, string action, bool primary) : this(title, action) => Primary = primary;
    public bool Primary { get; init; }
}

/// <summary>
/// The For you pack's per-topic copy, pure data so the wording — the product's
/// voice — can be iterated and unit-tested without standing up the app.
/// <c>Says</c> is what the coach last said (null until it has said anything about
/// the topic); <c>Steps</c> the plain-speech plan when there's no tool to open —
/// mandatory for anything CSI-only, where a red pad with no way to click belays
/// no one; <c>Actions</c> the typed menu when a routed tool exists.
/// </summary>
public sealed class CoachTopic
{
    /// <summary>
    /// Each list starts empty when left unset, so Says, Steps and Actions can be enumerated without
    /// a null check.
    /// </summary>
    public IReadOnlyList<string> Says { get; init; } = [];
    public IReadOnlyList<string> Steps { get; init; } = [];
    /// <summary>
    /// An action built with only Title and Action gets Primary false, so at most the explicitly
    /// marked ones count as the coach's own path.
    /// </summary>
    public IReadOnlyList<CoachTopicAction> Actions { get; init; } = [];

    /// <summary>Muted line under the pack copy — where the coach looks when the
    /// subject is a code category rather than a specific tool.</summary>
    public string? Footnote { get; init; }

    /// <summary>Show point: the one check that moves this topic to good — the root
    /// cause of one-click topics moving to good just for being A-picked.</summary>
    public bool HasCheck { get; init; }

    /// <summary>Show point: the line the topic moves to once its check passes.</summary>
    public string? Success { get; init; }
}
