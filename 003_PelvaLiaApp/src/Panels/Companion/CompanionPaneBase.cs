using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.Core.Localization;
using PelvaLia.Core.ViewModels.Companion;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Companion;

/// <summary>
/// Shared behaviour of the two Companion pages: the stack they rebuild on each change, the level
/// subscription that keeps them live while visible, and the change-feed coalescing (many cells
/// change at once; one rebuild per tick) (spec 09 §22.1).
/// </summary>
public abstract class CompanionPaneBase : UserControl
{
    protected readonly ShellViewModel Shell;
    protected readonly StackPanel Host = new() { Spacing = 8, Padding = new Microsoft.UI.Xaml.Thickness(8) };
    CompanionChangeFeed? _feed;
    bool _pending;

    protected CompanionPaneBase(ShellViewModel shell, bool scroll = true)
    {
        Shell = shell;
        Microsoft.UI.Xaml.UIElement root = scroll
            ? new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = Host,
            }
            : Host;
        Content = root;
        // A page can load and unload repeatedly, so subscriptions follow the visual-tree lifetime
        // rather than the constructor.
        Loaded += (_, _) => Attach();
        Unloaded += (_, _) => Detach();
    }

    void Attach()
    {
        // Detaching first keeps a second Loaded without an Unloaded in between from subscribing
        // Queue twice.
        Detach();
        Shell.Level.Changed += Queue;
        _feed = CompanionHub.Feed(Shell);
        // Feed returns null when there is no companion host. The level subscription still drives
        // rebuilds in that case.
        if (_feed is not null) _feed.Changed += Queue;
        // Renders once immediately, so the page is not blank until the first change arrives.
        Queue();
    }

    void Detach()
    {
        Shell.Level.Changed -= Queue;
        if (_feed is not null) _feed.Changed -= Queue;
        _feed = null;
        OnDetached();
    }

    protected virtual void OnDetached()
    {
    }

    /// <summary>
    /// Queues one rebuild on the UI dispatcher; further calls before it runs are absorbed. Reads of
    /// settings stay on the UI thread by construction (everything that calls this does already).
    ///
    /// When the companion host is not available at all, the page shows one quiet caption and does
    /// not rebuild, so a pane never takes UI startup down with it.
    /// </summary>
    protected void Queue()
    {
        // Coalesces bursts: any number of calls before the queued callback runs produce one
        // rebuild.
        if (_pending) return;
        _pending = true;
        // With no dispatcher yet, this request is dropped. The flag is reset so that a later call
        // can still queue.
        if (DispatcherQueue is null) { _pending = false; return; }
        DispatcherQueue.TryEnqueue(() =>
        {
            // The flag is cleared before rebuilding, so a change raised during Rebuild queues
            // another pass rather than being lost.
            _pending = false;
            Host.Children.Clear();
            // Panes that set NeedsStack to false still rebuild when there is no companion host.
            if (Shell.Studio.Companion is null && NeedsStack)
            {
                Host.Children.Add(CompanionUi.Caption(L10n.Get("Companion cameras cannot connect"), 11, 0.7));
                return;
            }
            Rebuild();
        });
    }

    /// <summary>A pane with nothing behind it but its caption may skip the studio entirely.</summary>
    protected virtual bool NeedsStack => true;

    protected abstract void Rebuild();
}
