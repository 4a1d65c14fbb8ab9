using System.Collections.Generic;
using System.Linq;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.ViewModels.Audio;

/// <summary>A delivered walkie message.</summary>
public sealed record WalkieMessage(bool Outgoing, string Sender, string Text, System.DateTime Time);

/// <summary>The talkback button that sits on a camera's live-preview header.</summary>
public sealed class WalkieButtonViewModel
{
    private readonly IWalkieCommands _walkie;
    private readonly Func<double> _holdSeconds;
    private readonly Func<double> _scale;
    /// <summary>
    /// Null while no press is in progress. Press sets it and Release clears it.
    /// </summary>
    private double? _pressedAt;

    /// <summary>
    /// <paramref name="holdSeconds"/> is the click-versus-hold line, <paramref name="chromeScale"/>
    /// scales everything drawn.
    /// </summary>
    public WalkieButtonViewModel(Guid camera, IWalkieCommands walkie,
        Func<double> holdSeconds, Func<double>? chromeScale = null)
    {
        Camera = camera;
        _walkie = walkie;
        // Read again on every Tick and Release, so a changed threshold also applies to a press
        // already under way.
        _holdSeconds = holdSeconds;
        _scale = chromeScale ?? (() => 1.0);
    }

    /// <summary>Which camera this button speaks to.</summary>
    public Guid Camera { get; }

    /// <summary>True while this button is the one holding the radio.</summary>
    public bool Talking { get; private set; }

    /// <summary>What shows on the button. Transmitting wins over receiving.</summary>
    public WalkieVisual Visual
    {
        get
        {
            // Either the radio's own state or this button's hold is enough to show transmitting.
            if (_walkie.IsTransmitting(Camera) || Talking) return WalkieVisual.Transmitting;
            if (_walkie.IsReceiving(Camera)) return WalkieVisual.Receiving;
            return WalkieVisual.Idle;
        }
    }

    /// <summary>Whether the inbox dot shows. Never over the talking visuals.</summary>
    public bool HasUnread => Visual == WalkieVisual.Idle && _walkie.UnreadCount(Camera) > 0;

    /// <summary>The button's diameter.</summary>
    public double Size => System.Math.Max(20.0, 28.0 * _scale() * 0.75)
                          * (Visual == WalkieVisual.Transmitting ? 1.5 : 1.0);

    /// <summary>The icon's size inside <see cref="Size"/>.</summary>
    public double IconSize => System.Math.Max(12.0, 16.0 * _scale() * 0.75)
                              * (Visual == WalkieVisual.Transmitting ? 1.5 : 1.0);

    /// <summary>The unread dot's diameter.</summary>
    public double UnreadDotSize => System.Math.Max(4.0, 6.0 * _scale() * 0.75);

    /// <summary>Hover text.</summary>
    public string Tooltip => Visual switch
    {
        WalkieVisual.Transmitting => L10n.Get("Transmitting..."),
        WalkieVisual.Receiving => L10n.Get("Receiving audio"),
        _ => L10n.Get("Tap for messages, hold to talk"),
    };

    /// <summary>The glyph the view shows, as a code point.</summary>
    public string Glyph => Visual switch
    {
        WalkieVisual.Transmitting => "\uE7C9",
        WalkieVisual.Receiving => "\uE995",
        _ => "\uE7C9",
    };

    /// <summary>The press began.</summary>
    ///
    /// <remarks>Only the time is kept. The transmit is not started here, because a press that
    /// turns out to be a click must not have taken the air — see <see cref="Tick"/>.</remarks>
    public void Press(double now) => _pressedAt = now;

    /// <summary>
    /// Starts transmitting once the hold threshold is crossed while the button is still down.
    /// Returns true when the transmit started on this call.
    /// </summary>
    public bool Tick(double now)
    {
        // The Talking check starts the transmit only once per press. Tick before any Press does
        // nothing, and reaching the threshold exactly counts as a hold.
        if (_pressedAt is { } pressed && !Talking && (now - pressed) >= _holdSeconds())
        {
            Talking = true;
            _walkie.StartTalking(Camera);
            return true;
        }
        return false;
    }

    /// <summary>
    /// The press ended.
    ///
    /// <para>Returns true when it was a click — the view opens the inbox. A press that
    /// transmitted is not a click, whatever its length.</para>
    /// </summary>
    public bool Release(double now)
    {
        // A click must be strictly under the threshold and must never have transmitted. A press
        // held past the threshold with no Tick is neither a click nor a transmit. Release without
        // Press returns false.
        var wasClick = _pressedAt is { } pressed && !Talking && (now - pressed) < _holdSeconds();
        // StopTalking is called only when this button started the transmit, so a transmit started
        // elsewhere is left alone.
        if (Talking) _walkie.StopTalking();
        Talking = false;
        // Clearing the press time means a late Tick cannot start a transmit until the next Press.
        _pressedAt = null;
        return wasClick;
    }

    // ── Inbox ─────────────────────────────────────────────────────────────

    /// <summary>This camera's conversation.</summary>
    public IReadOnlyList<WalkieMessage> Messages => _walkie.Messages(Camera);

    /// <summary>The flyout's header.</summary>
    public string MessagesHeader(string cameraName) => L10n.Get("Messages - %@", cameraName);

    /// <summary>The empty state.</summary>
    public string EmptyText => L10n.Get("No messages yet");

    /// <summary>Clears this camera's conversation.</summary>
    public void Clear() => _walkie.ClearMessages(Camera);

    /// <summary>
    /// The three most recent messages, newest first.
    /// </summary>
    public IReadOnlyList<WalkieMessage> Bubbles =>
        Messages.OrderByDescending(m => m.Time).Take(3).ToList();
}
