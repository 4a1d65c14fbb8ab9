using System.Runtime.InteropServices;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using PelvaLia.Core.Platform;
using PelvaLia.Core.Settings;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Platform;

/// <summary>The WinUI half of attention: native taskbar flash + Windows notifications, driven by the
/// platform-free <see cref="AttentionPolicy"/>. Bound to the exact window that hosts Recording.</summary>
public sealed class AttentionService : INotifier
{
    private readonly IntPtr _hwnd;
    private readonly Func<AppSettings> _settings;
    private bool _notificationsReady;
    /// <summary>False while another app is active; flips back on Activated, which also clears our flash.</summary>
    public bool IsForeground { get; set; } = true;
    public Func<bool> IsCapturing { get; set; } = () => false;

    public AttentionService(IntPtr hwnd, Func<AppSettings> settings)
    {
        _hwnd = hwnd;
        _settings = settings;
        // Registration must never abort startup.
        try { AppNotificationManager.Default.Register(); _notificationsReady = true; } catch (Exception) { _notificationsReady = false; }
    }

    public void Alert(AttentionKind kind, string key, string title, string body)
    {
        // The foreground state, capture state and settings are read fresh on every alert, so a
        // settings change applies to the next alert without rebinding.
        var d = AttentionPolicy.Decide(kind, IsForeground, IsCapturing(), _settings());
        // The flash decision is applied on every alert, whether or not a notification is shown.
        Flash(d.Flash);
        if (d.Notify) Show(AttentionPolicy.NotificationTag(key), title, body);
    }

    public void GetReadyNeedsAttention()
        => Flash(AttentionPolicy.GetReadyNeedsAttention(IsForeground, IsCapturing(), _settings()).Flash);

    public void Withdraw(string key)
    {
        // If registration failed, Withdraw, Show and the clear-all in Activated do nothing.
        if (!_notificationsReady) return;
        try { AppNotificationManager.Default.RemoveByTagAsync(AttentionPolicy.NotificationTag(key)); } catch (Exception) { }
    }

    /// <summary>The window is active again — stop flashing and clear any notifications delivered
    /// while we were away.</summary>
    public void Activated()
    {
        IsForeground = true;
        Flash(TaskbarFlash.None);
        if (_notificationsReady)
            try { AppNotificationManager.Default.RemoveAllAsync(); } catch (Exception) { }
    }

    // INotifier — the recorder-surface messages (armed, saved, warnings, errors).
    public void Notify(string title, string message) => Show(null, title, message);
    public void RequestAttention() => Flash(TaskbarFlash.Persistent);

    private void Show(string? tag, string title, string body)
    {
        if (!_notificationsReady) return;
        try
        {
            var n = new AppNotificationBuilder().AddText(title).AddText(body).BuildNotification();
            // Untagged notifications from Notify cannot be withdrawn by key. Here only the
            // clear-all in Activated removes them.
            if (tag is not null) n.Tag = tag;     // replacing by tag is the coalescing
            AppNotificationManager.Default.Show(n);
        }
        catch (Exception) { }                     // a notification failing must never abort an encode
    }

    private void Flash(TaskbarFlash how)
    {
        var info = new NativeMethods.FLASHWINFO
        {
            cbSize = (uint)Marshal.SizeOf<NativeMethods.FLASHWINFO>(),
            hwnd = _hwnd
        };
        switch (how)
        {
            case TaskbarFlash.None: info.dwFlags = NativeMethods.FLASHW_STOP; break;
            case TaskbarFlash.Once: info.dwFlags = 2u; info.uCount = 1; break;   // FLASHW_TRAY
            // Every other value, including Persistent, ends here. uCount stays 0, so the
            // flashing lasts until the window comes to the foreground.
            default: info.dwFlags = 14u; break;                                        // FLASHW_TRAY | FLASHW_TIMERNOFG
        }
        NativeMethods.FlashWindowEx(ref info);
    }
}

/// <summary>Forwards to a target assigned after construction — for services built before the window
/// and its notifier exist. Without a target, notifications are dropped.</summary>
public sealed class DeferredNotifier : INotifier
{
    public INotifier? Target { get; set; }
    /// <summary>
    /// With no target, calls are dropped. Assigning Target later does not replay them.
    /// </summary>
    public void Notify(string title, string message) => Target?.Notify(title, message);
    public void RequestAttention() => Target?.RequestAttention();
}
