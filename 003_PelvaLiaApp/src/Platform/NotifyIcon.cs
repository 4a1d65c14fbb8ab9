using System.Runtime.InteropServices;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Platform;

/// <summary>
/// The notification-area icon: its tooltip is the studio's status sentence, a left click opens the window and a
/// right click shows the status actions (cut to a camera, broadcast, record, mute, open), each handed back by id.
/// Window messages arrive through a subclass of the main window.
/// </summary>
public sealed class NotifyIcon : IDisposable
{
    private const uint NIM_ADD = 0, NIM_MODIFY = 1, NIM_DELETE = 2, NIM_SETVERSION = 4;
    private const uint NIF_MESSAGE = 1, NIF_ICON = 2, NIF_TIP = 4;
    private const uint NOTIFYICON_VERSION_4 = 4;
    private const uint WM_APP = 0x8000, CallbackMessage = WM_APP + 0x51;
    private const uint WM_LBUTTONUP = 0x0202, WM_RBUTTONUP = 0x0205, WM_CONTEXTMENU = 0x007B, NIN_SELECT = 0x0400;
    private const uint MF_STRING = 0, MF_GRAYED = 1, MF_SEPARATOR = 0x800;
    private const uint TPM_RETURNCMD = 0x100, TPM_RIGHTBUTTON = 2;
    private const uint IMAGE_ICON = 1, LR_LOADFROMFILE = 0x10, LR_DEFAULTSIZE = 0x40;
    private const uint IconId = 1;
    private const nuint SubclassId = 0x51;

    private readonly nint _hwnd;
    private readonly nint _icon;
    private readonly Func<MenuBarInputs> _read;
    private readonly Action<string> _run;
    /// <summary>Kept referenced while subclassed, so the collector cannot free the marshalled callback.</summary>
    private readonly SubclassProc _subclass;
    private bool _disposed;

    public NotifyIcon(nint hwnd, string iconPath, Func<MenuBarInputs> read, Action<string> run)
    {
        _hwnd = hwnd;
        _read = read;
        _run = run;
        _icon = LoadImage(0, iconPath, IMAGE_ICON, 0, 0, LR_LOADFROMFILE | LR_DEFAULTSIZE);
        if (_icon == 0) throw new InvalidOperationException("The notification-area icon could not be loaded.");
        _subclass = OnMessage;
        SetWindowSubclass(_hwnd, _subclass, SubclassId, 0);
        var data = Data(NIF_MESSAGE | NIF_ICON | NIF_TIP);
        if (!Shell_NotifyIcon(NIM_ADD, ref data))
        {
            RemoveWindowSubclass(_hwnd, _subclass, SubclassId);
            DestroyIcon(_icon);
            throw new InvalidOperationException("The notification-area icon could not be added.");
        }
        data.uVersion = NOTIFYICON_VERSION_4;
        Shell_NotifyIcon(NIM_SETVERSION, ref data);
    }

    /// <summary>Re-reads the status into the tooltip.</summary>
    public void Refresh()
    {
        if (_disposed) return;
        var data = Data(NIF_TIP);
        Shell_NotifyIcon(NIM_MODIFY, ref data);
    }

    private NOTIFYICONDATA Data(uint flags)
    {
        string tip;
        try { tip = MenuBarStatus.Summary(_read()); }
        catch (Exception) { tip = "PelvaLia"; }
        return new NOTIFYICONDATA
        {
            cbSize = (uint)Marshal.SizeOf<NOTIFYICONDATA>(),
            hWnd = _hwnd,
            uID = IconId,
            uFlags = flags,
            uCallbackMessage = CallbackMessage,
            hIcon = _icon,
            // The tooltip buffer holds 127 characters and the terminator.
            szTip = tip.Length > 127 ? tip[..127] : tip,
        };
    }

    private nint OnMessage(nint hWnd, uint msg, nint wParam, nint lParam, nuint id, nuint data)
    {
        if (msg != CallbackMessage) return DefSubclassProc(hWnd, msg, wParam, lParam);
        // With version 4 the event is the low word of lParam.
        switch ((uint)(lParam.ToInt64() & 0xFFFF))
        {
            case WM_LBUTTONUP:
            case NIN_SELECT:
                _run("open");
                break;
            case WM_RBUTTONUP:
            case WM_CONTEXTMENU:
                ShowMenu();
                break;
        }
        return 0;
    }

    /// <summary>The status actions as a popup menu at the cursor; the chosen one is run by id.</summary>
    private void ShowMenu()
    {
        IReadOnlyList<MenuBarStatus.Action> actions = MenuBarStatus.Actions(_read());
        nint menu = CreatePopupMenu();
        try
        {
            for (int i = 0; i < actions.Count; i++)
            {
                var a = actions[i];
                if (a.Separator) AppendMenu(menu, MF_SEPARATOR, 0, null);
                // Command ids start at 1: TrackPopupMenuEx returns 0 for no choice.
                else AppendMenu(menu, MF_STRING | (a.Enabled ? 0 : MF_GRAYED), (nuint)(i + 1), a.Label);
            }
            GetCursorPos(out var pt);
            // The window must be foreground, or the menu does not close when the user clicks elsewhere.
            NativeMethods.SetForegroundWindow(_hwnd);
            int chosen = TrackPopupMenuEx(menu, TPM_RETURNCMD | TPM_RIGHTBUTTON, pt.X, pt.Y, _hwnd, 0);
            if (chosen > 0 && chosen <= actions.Count) _run(actions[chosen - 1].Id);
        }
        finally { DestroyMenu(menu); }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        var data = Data(0);
        Shell_NotifyIcon(NIM_DELETE, ref data);
        RemoveWindowSubclass(_hwnd, _subclass, SubclassId);
        DestroyIcon(_icon);
    }

    private delegate nint SubclassProc(nint hWnd, uint msg, nint wParam, nint lParam, nuint id, nuint data);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NOTIFYICONDATA
    {
        public uint cbSize;
        public nint hWnd;
        public uint uID;
        public uint uFlags;
        public uint uCallbackMessage;
        public nint hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        public uint dwState;
        public uint dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
        public uint uVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
        public uint dwInfoFlags;
        public Guid guidItem;
        public nint hBalloonIcon;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X, Y; }

    [DllImport("shell32.dll", EntryPoint = "Shell_NotifyIconW", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIcon(uint message, ref NOTIFYICONDATA data);

    [DllImport("user32.dll", EntryPoint = "LoadImageW", CharSet = CharSet.Unicode)]
    private static extern nint LoadImage(nint instance, string name, uint type, int cx, int cy, uint load);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint icon);

    [DllImport("user32.dll")]
    private static extern nint CreatePopupMenu();

    [DllImport("user32.dll", EntryPoint = "AppendMenuW", CharSet = CharSet.Unicode)]
    private static extern bool AppendMenu(nint menu, uint flags, nuint id, string? text);

    [DllImport("user32.dll")]
    private static extern int TrackPopupMenuEx(nint menu, uint flags, int x, int y, nint hwnd, nint tpm);

    [DllImport("user32.dll")]
    private static extern bool DestroyMenu(nint menu);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT point);

    [DllImport("comctl32.dll")]
    private static extern bool SetWindowSubclass(nint hWnd, SubclassProc proc, nuint id, nuint data);

    [DllImport("comctl32.dll")]
    private static extern bool RemoveWindowSubclass(nint hWnd, SubclassProc proc, nuint id);

    [DllImport("comctl32.dll")]
    private static extern nint DefSubclassProc(nint hWnd, uint msg, nint wParam, nint lParam);
}
