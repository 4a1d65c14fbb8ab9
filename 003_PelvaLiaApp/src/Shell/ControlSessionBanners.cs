/*
 * Builds and keeps up to date an overlay stack of remote-control banners in the shell's root grid.
 * A module initializer waits for the shell. The constructor then adds the stack, registers three
 * router commands, answers the Auto-Switch hub's question, and starts a one-second timer. Each
 * Refresh, whether from the timer or from monitor and Studio Connect change events queued onto the
 * UI thread, reads the pending request, the pending device and any unexpired grant. It compares
 * them to a key string, then either rebuilds every card or only rewrites the chip's text. The
 * approval card's slider and toggle write into fields that Approve and Enter read later, so those
 * choices survive rebuilds.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Shapes;
using PelvaLia.App.Panels.AutoSwitcher;
using PelvaLia.App.Panels.Companion;
using PelvaLia.Core.Control;
using PelvaLia.Core.Localization;
using PelvaLia.Core.ViewModels.Shell;
using Windows.System;
using Windows.UI;

namespace PelvaLia.App.Shell;

/// <summary>
/// The in-window banners for remote control:
///
///   - "An app is asking" — a pending approval, with a duration slider, an on-air toggle,
///     Deny and Approve. Enter approves.
///   - "A device is connecting" — a device waiting on Studio Connect, with Deny and Allow.
///   - "An app is controlling" — once granted, a chip with the time remaining and its own End.
///
/// They overlay the content, centered below the header.
/// </summary>
internal sealed class ControlSessionBanners
{
    // WhenReady defers this until the shell's root grid is available.
    [ModuleInitializer]
    internal static void Init()
    {
        // The new instance is not stored anywhere; it lives on through the timer, event and router
        // handlers its constructor registers.
        ShellSlots.WhenReady(shell =>
        {
            // If Root is still unset when the callback runs, no banners are created for this
            // shell.
            if (ShellSlots.Root is { } root)
            {
                new ControlSessionBanners(shell, root);
            }
        });
    }

    private readonly ShellViewModel _shell;
    private readonly StackPanel _stack = new()
    {
        Spacing = 6,
        // Below the header, centered.
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Top,
        Margin = new Thickness(0, 46, 0, 0),
        MaxWidth = 720,
    };
    /// <summary>
    /// Besides counting down the chip, the tick re-runs Hook, so a monitor or Studio Connect that
    /// appears later is picked up within about a second.
    /// </summary>
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };

    // ── Pending card state, kept across refreshes so a re-render doesn't reset a half-dragged
    // slider or flip a toggle back. ───────────────────────────────────────────
    private double _minutes = 60;
    /// <summary>
    /// Starts off, so approving without touching the toggle grants no on-air permission.
    /// </summary>
    private bool _allowOnAir;
    /// Dirty-check key for what the banners currently show.
    private string _shape = "";
    /// <summary>
    /// Whether a live grant was shown at the last Refresh, so the router is invalidated only when
    /// that flips.
    /// </summary>
    private bool _wasActive;

    private ControlSessionBanners(ShellViewModel shell, Grid root)
    {
        _shell = shell;
        // Span every row so it overlays the content rather than taking space out of it.
        Grid.SetRowSpan(_stack, Math.Max(1, root.RowDefinitions.Count));
        // The row span set above uses Math.Max because a grid with no RowDefinitions reports a
        // count of 0, and a span must be at least 1.
        Canvas.SetZIndex(_stack, 1000);   // above the content grid
        root.Children.Add(_stack);

        // The third lambda enables the command only while the monitor reports an active session at
        // the current time.
        shell.Router.Register(
            "live.autoSwitcher.endAiSession",
            () => Sessions?.EndSessionNow("the operator ended it"),
            () => Monitor?.HasActiveSession(DateTimeOffset.UtcNow) == true);
        // Live › AutoSwitcher › AI Control arms the next instruction's session; May Go On Air is
        // what that armed session is allowed.
        shell.Router.Register("live.autoSwitcher.aiControl",
            () => { if (Sessions is { } s) s.SetArmed(!s.IsArmed); }, () => Sessions is not null,
            () => Sessions?.IsArmed == true);
        // The last lambda reports the checked state, read from Sessions each time rather than
        // cached here.
        shell.Router.Register("live.autoSwitcher.aiMayGoOnAir",
            () => { if (Sessions is { } s) s.ArmedAllowsOnAir = !s.ArmedAllowsOnAir; }, () => Sessions is not null,
            () => Sessions?.ArmedAllowsOnAir == true);

        // The Auto-Switch panel asks this whether an AI session is active. Set before the
        // first Refresh.
        AutoSwitcherHub.ControlSessionActive = () => Monitor?.HasActiveSession(DateTimeOffset.UtcNow) == true;

        // Refresh is called once directly so the banners appear at once instead of after the first
        // one-second tick.
        _tick.Tick += (_, _) => Refresh();
        _tick.Start();
        Refresh();
    }

    /// <summary>
    /// Resolved on every use and null until the host and its services exist, which is why each
    /// button handler uses a null-conditional call.
    /// </summary>
    private static ControlSessions? Sessions => AppHost.Instance?.Services.ControlSessions;
    /// <summary>
    /// Re-read from the shell each time, so the instance can change; Hook compares it by reference.
    /// </summary>
    private ControlSessionMonitor? Monitor => _shell.Studio.ControlMonitor;

    /// <summary>
    /// The monitor and connect instances already subscribed to, so the same instance never gets a
    /// second handler.
    /// </summary>
    private ControlSessionMonitor? _hooked;
    private object? _hookedConnect;

    /// <summary>
    /// Runs at the start of every Refresh, so a replaced monitor or Studio Connect object is
    /// subscribed once on the next refresh.
    /// </summary>
    private void Hook()
    {
        if (Monitor is { } monitor && !ReferenceEquals(monitor, _hooked))
        {
            _hooked = monitor;
            // The handler queues Refresh on the stack's dispatcher instead of calling it, so the
            // visual tree is touched only from its own UI thread.
            monitor.Changed += () => _stack.DispatcherQueue.TryEnqueue(Refresh);
        }
        if (CompanionHub.StudioConnect is { } connect && !ReferenceEquals(connect, _hookedConnect))
        {
            _hookedConnect = connect;
            connect.StateChanged += () => _stack.DispatcherQueue.TryEnqueue(Refresh);
        }
    }

    private void Refresh()
    {
        Hook();
        var now = DateTimeOffset.UtcNow;
        var pending = Monitor?.Pending;
        var device = CompanionHub.StudioConnect?.PendingApproval;
        // An expired grant counts as none, so its chip is dropped on the next tick even if no
        // Changed event arrives.
        var grant = Monitor?.Grant is { } g && g.IsExpired(now) is false ? g : null;

        // Rebuild only when what's shown changes, so the once-a-second tick doesn't rebuild
        // trees that didn't change.
        var shape = $"{pending?.ArrivedAt}|{pending?.Client}|{device?.Id}|{grant?.Token}";
        // For example, a request arriving at time T from client c with grant token k and no device
        // gives "T|c||k". When the grant ends, the last field empties, the key differs and the
        // chip is dropped. On the first Refresh the empty initial key always differs, even with
        // nothing to show.
        if (shape != _shape)
        {
            // Reset only when no request is pending. A rebuild caused by something else, such as a
            // device arriving, keeps the operator's current minutes and toggle.
            if (pending is null)
            {
                _minutes = 60.0;    // same prefill every ask; don't carry the last one's
                _allowOnAir = false;
            }
            _shape = shape;
            // Cards are re-added in a fixed order (approval, device, chip), so the chip is always
            // the last child, which the else branch below relies on.
            _stack.Children.Clear();
            if (pending is not null)
            {
                _stack.Children.Add(ApprovalBanner(pending));
            }
            if (device is not null)
            {
                _stack.Children.Add(DeviceBanner(device.Label));
            }
            if (grant is not null)
            {
                _stack.Children.Add(Chip(grant, now));
            }
        }
        else if (grant is not null && _stack.Children.LastOrDefault() is Border { Tag: "chip" } chip)
        {
            // Reached only when nothing structural changed, so the countdown text is rewritten in
            // place and the layout is not rebuilt.
            UpdateChip(chip, grant, now);
        }

        // Invalidating lets the router re-query canExecute, for example to enable or disable the
        // end-session command.
        if ((grant is not null) != _wasActive)
        {
            _wasActive = grant is not null;
            _shell.Router.Invalidate();
        }
    }

    // ── A pending approval ─────────────────────────────────────────────────────

    private UIElement ApprovalBanner(PendingControlRequest pending)
    {
        var color = Color.FromArgb(255, 0xF2, 0xC2, 0x00);

        var caption = new Grid { ColumnSpacing = 10 };
        caption.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        caption.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        caption.Children.Add(new FontIcon
        {
            Glyph = "\uE7C1",
            FontSize = 18,
            Foreground = new SolidColorBrush(color),
            VerticalAlignment = VerticalAlignment.Top,
        });
        var text = new StackPanel { Spacing = 2 };
        text.Children.Add(Text(ControlSessionMonitor.AskingTitle(pending.Client), 15, bold: true));
        // An empty reason adds no line rather than a blank one.
        if (pending.Reason.Length > 0)
        {
            text.Children.Add(Text(pending.Reason, 12, opacity: 0.75));
        }
        Grid.SetColumn(text, 1);
        caption.Children.Add(text);

        var duration = Text(ControlSessionMonitor.DurationLabel(_minutes), 12, bold: true);
        duration.FontFamily = new FontFamily("Cascadia Mono, Consolas");
        // The range is 5 to 240 minutes in steps of 5, and the default of 60 sits on a step.
        var slider = new Slider
        {
            Minimum = 5,
            Maximum = 240,
            StepFrequency = 5,
            SnapsTo = SliderSnapsTo.StepValues,
            Value = _minutes,
            Width = 220,
        };
        // Writing _minutes on each move lets Approve and Enter read the current value. The label
        // is updated directly, so dragging causes no rebuild.
        slider.ValueChanged += (_, e) =>
        {
            _minutes = e.NewValue;
            duration.Text = ControlSessionMonitor.DurationLabel(_minutes);
        };

        // The same label is used for both states, so only the switch position shows the choice.
        var onAir = new ToggleSwitch { Header = null, OnContent = L10n.Get("Allow going on air"), OffContent = L10n.Get("Allow going on air"), IsOn = _allowOnAir };
        onAir.Toggled += (_, _) => _allowOnAir = onAir.IsOn;

        var deny = new Button { Content = L10n.Get("Deny") };
        deny.Click += (_, _) => Sessions?.DenyPending("The operator declined the request");
        var approve = new Button { Content = L10n.Get("Approve"), Style = (Style)Application.Current.Resources["AccentButtonStyle"] };
        approve.Background = new SolidColorBrush(Color.FromArgb(255, 0x2E, 0x9E, 0x4F));
        // The value is read at click time, so a slider at 90 approves TimeSpan.FromMinutes(90),
        // which is 1 hour 30 minutes.
        approve.Click += (_, _) => Sessions?.ApprovePending(TimeSpan.FromMinutes(_minutes), _allowOnAir);

        var actions = new Grid { ColumnSpacing = 14 };
        // Column 2 is star-sized and empty, so it pushes Deny and Approve to the right edge.
        // Columns 0 and 1 hold the duration and the toggle.
        foreach (var width in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto })
        {
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
        }
        // With no column set, the duration label and slider sit in column 0.
        actions.Children.Add(new StackPanel { Spacing = 2, Children = { duration, slider } });
        Grid.SetColumn(onAir, 1);
        actions.Children.Add(onAir);
        Grid.SetColumn(deny, 3);
        actions.Children.Add(deny);
        Grid.SetColumn(approve, 4);
        actions.Children.Add(approve);
        onAir.VerticalAlignment = deny.VerticalAlignment = approve.VerticalAlignment = VerticalAlignment.Center;

        var card = Card(new StackPanel
        {
            Spacing = 12,
            Children =
            {
                caption,
                Text(ControlSessionMonitor.AskingBody, 11, opacity: 0.6),
                actions,
            },
        }, color);

        // Enter approves with the chosen duration and on-air setting.
        card.KeyDown += (_, e) =>
        {
            // KeyDown bubbles up from focused children, so Enter works while the slider or toggle
            // has focus. Marking it handled stops it from going further up.
            if (e.Key == VirtualKey.Enter)
            {
                Sessions?.ApprovePending(TimeSpan.FromMinutes(_minutes), _allowOnAir);
                e.Handled = true;
            }
        };

        return card;
    }

    // ── A connecting device ────────────────────────────────────────────────────

    private UIElement DeviceBanner(string label)
    {
        var color = Color.FromArgb(255, 0xF5, 0x8A, 0x07);

        var text = new StackPanel { Spacing = 2 };
        text.Children.Add(Text(ControlSessionMonitor.WordOnTopTitle(label), 14, bold: true));
        text.Children.Add(Text(ControlSessionMonitor.WordOnTopBody, 11, opacity: 0.7));
        Grid.SetColumn(text, 1);

        var deny = new Button { Content = L10n.Get("Deny"), VerticalAlignment = VerticalAlignment.Center };
        // The banner is not removed here; it goes away once PendingApproval clears and a
        // StateChanged event or the next tick refreshes.
        deny.Click += (_, _) => CompanionHub.StudioConnect?.DenyPendingDevice();
        var allow = new Button
        {
            Content = L10n.Get("Allow"),
            Style = (Style)Application.Current.Resources["AccentButtonStyle"],
            VerticalAlignment = VerticalAlignment.Center,
        };
        allow.Click += (_, _) => CompanionHub.StudioConnect?.ApprovePendingDevice();
        Grid.SetColumn(deny, 2);
        Grid.SetColumn(allow, 3);

        var layout = new Grid { ColumnSpacing = 12 };
        // The columns are the icon, the star-sized text, then Deny and Allow. The icon takes
        // column 0 by default.
        foreach (var width in new[] { GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto })
        {
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
        }
        layout.Children.Add(new FontIcon
        {
            Glyph = "\uEA18",
            FontSize = 18,
            Foreground = new SolidColorBrush(color),
            VerticalAlignment = VerticalAlignment.Center,
        });
        layout.Children.Add(text);
        layout.Children.Add(deny);
        layout.Children.Add(allow);

        var card = Card(layout, color);
        // Overrides the Card default of 16 for a slightly tighter device banner.
        card.Padding = new Thickness(14);
        return card;
    }

    // ── The persistent chip ────────────────────────────────────────────────────

    private UIElement Chip(ControlGrant grant, DateTimeOffset now)
    {
        // The key is used both as a brush lookup and as the brush name passed to Text, so the dot,
        // border and label share one colour.
        var tint = "SuccessBrush";
        var brush = Res(tint);

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        var dot = new Ellipse { Width = 8, Height = 8, Fill = brush, VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(dot);
        var left = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var bold = Text(L10n.Get("AI CONTROL"), 10, bold: true, brush: tint);
        bold.CharacterSpacing = 50;
        left.Children.Add(bold);
        var remaining = Text(ControlSessionMonitor.RemainingText(grant, now), 11, bold: true, opacity: 0.8);
        remaining.FontFamily = new FontFamily("Cascadia Mono, Consolas");
        // UpdateChip finds this TextBlock by its tag and rewrites only its text.
        remaining.Tag = "remaining";
        left.Children.Add(remaining);
        if (grant.AllowsOnAir)
        {
            left.Children.Add(Text(L10n.Get("ON-AIR ALLOWED"), 10, bold: true, brush: "StatusWarningBrush"));
        }
        // Falls back to the grant's client when the monitor has no detail or is gone.
        var detail = Text(Monitor?.ChipDetail ?? grant.Client, 11, opacity: 0.65);
        detail.TextWrapping = TextWrapping.NoWrap;
        detail.TextTrimming = TextTrimming.CharacterEllipsis;
        detail.MaxWidth = 420;
        detail.Tag = "detail";
        row.Children.Add(new StackPanel
        {
            Spacing = 1,
            Children = { left, detail },
        });

        var end = new Button { Content = L10n.Get("End") };
        end.Background = Res("StatusErrorBrush");
        end.Foreground = new SolidColorBrush(Microsoft.UI.Colors.White);
        end.Padding = new Thickness(10, 3, 10, 3);
        end.VerticalAlignment = VerticalAlignment.Center;
        end.Click += (_, _) => Sessions?.EndSessionNow("the operator ended it");
        row.Children.Add(end);

        // Refresh recognises the chip by this tag on the last child before calling UpdateChip.
        return new Border
        {
            Tag = "chip",
            Child = row,
            Padding = new Thickness(12, 8, 12, 8),
            CornerRadius = new CornerRadius(18),
            Background = Res("RecessBrush"),
            BorderBrush = brush,
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
    }

    /// <summary>
    /// Walks the chip's tree and rewrites the two tagged TextBlocks. Everything else, including the
    /// End button, is left as built.
    /// </summary>
    private void UpdateChip(Border chip, ControlGrant grant, DateTimeOffset now)
    {
        foreach (var child in Descendants(chip).OfType<TextBlock>())
        {
            if (Equals(child.Tag, "remaining"))
            {
                child.Text = ControlSessionMonitor.RemainingText(grant, now);
            }
            else if (Equals(child.Tag, "detail"))
            {
                child.Text = Monitor?.ChipDetail ?? grant.Client;
            }
        }
    }

    // ── Helpers ────────────────────────────────────────────────────────────────

    private static Brush Res(string key) => (Brush)Application.Current.Resources[key];

    /// <summary>
    /// A null brush key means the default InkBrush. Every text wraps on whole words unless the
    /// caller changes it afterwards.
    /// </summary>
    private static TextBlock Text(string text, double size, bool bold = false, double opacity = 1, string? brush = null) => new()
    {
        Text = text,
        FontSize = size,
        Opacity = opacity,
        TextWrapping = TextWrapping.WrapWholeWords,
        FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
        Foreground = Res(brush ?? "InkBrush"),
    };

    /// <summary>
    /// Alpha 166 of 255 gives the stroke roughly 65% opacity. The Z translation of 32 lifts the
    /// card so ThemeShadow draws a visible shadow.
    /// </summary>
    private static Border Card(UIElement child, Color stroke) => new()
    {
        Child = child,
        Padding = new Thickness(16),
        CornerRadius = new CornerRadius(14),
        Background = Res("RaisedBrush"),
        BorderBrush = new SolidColorBrush(Color.FromArgb(166, stroke.R, stroke.G, stroke.B)),
        BorderThickness = new Thickness(1.5),
        Shadow = new ThemeShadow(),
        Translation = new System.Numerics.Vector3(0, 0, 32),
    };

    /// <summary>
    /// A depth-first, parent-before-child walk that enters only Border children and Panel children.
    /// Content inside other controls, such as a Button, is not visited, which is enough for the
    /// chip's TextBlocks held in StackPanels.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<DependencyObject> Descendants(DependencyObject root)
    {
        if (root is Border { Child: { } only })
        {
            yield return only;
            foreach (var descendant in Descendants(only)) yield return descendant;
        }
        else if (root is Panel panel)
        {
            foreach (var child in panel.Children)
            {
                yield return child;
                foreach (var descendant in Descendants(child)) yield return descendant;
            }
        }
    }
}
