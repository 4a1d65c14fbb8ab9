/*
 * Offers a factory reset when Shift is held at launch, and runs it only after the user picks the
 * confirm button. OfferAtLaunch checks the key, asks through a native task dialog built in
 * unmanaged memory, then calls FactoryResetModel.Run. If that throws, the error text is shown in a
 * second dialog with only an OK button. The two nested structs mirror the native task dialog
 * layouts field for field, so their field order must not change.
 */
using System;
using System.Runtime.InteropServices;

using PelvaLia.Core.Platform;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Shell;

/// <summary>The factory reset offered at launch while Shift is held.</summary>
internal static class FactoryResetDialog
{
    private const int VkShift = 0x10;

    private const uint TDF_ALLOW_DIALOG_CANCELLATION = 0x8;
    private const uint TDCBF_OK_BUTTON = 0x1;

    private const int ConfirmButtonId = 100;
    private const int CancelButtonId = 101;

    [DllImport("comctl32.dll", EntryPoint = "TaskDialogIndirect", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int TaskDialogIndirect(ref TASKDIALOGCONFIG config, out int button,
        out int radio, [MarshalAs(UnmanagedType.Bool)] out bool verified);

    /// <summary>Shift HELD is the whole condition here (not a one-shot press), so the
    /// asynchronous key state is read directly.</summary>
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    /// <summary>
    /// Bit 0x8000 of the returned short is the key-is-down bit, so this is true only while Shift is
    /// physically held at the moment of the call.
    /// </summary>
    public static bool ShiftHeld() => (GetAsyncKeyState(VkShift) & 0x8000) != 0;

    public static bool OfferAtLaunch(IAppPaths paths, IPreferences prefs)
    {
        // The short-circuit keeps the dialog from appearing at all unless Shift is down; returning
        // false lets the launch carry on normally.
        if (!ShiftHeld() || !Ask()) return false;
        // A failed reset shows the exception text and returns false, so the caller treats it the
        // same as a declined reset.
        try { FactoryResetModel.Run(paths, prefs, DateTime.Now, null); }
        catch (Exception e) { Fail(e.Message); return false; }
        return true;
    }

    private static bool Ask()
    {
        // The confirm button is the destructive one; Cancel is the DEFAULT.
        var ok = Marshal.StringToHGlobalUni(FactoryResetModel.ConfirmLabel);
        var cancel = Marshal.StringToHGlobalUni(FactoryResetModel.CancelLabel);
        int size = Marshal.SizeOf<TASKDIALOG_BUTTON>();
        // One block holds both button structs side by side, confirm at offset 0 and cancel at
        // offset size, which is the array shape pButtons expects with cButtons = 2.
        IntPtr buttons = Marshal.AllocHGlobal(size * 2);
        try
        {
            Marshal.StructureToPtr(new TASKDIALOG_BUTTON { nButtonID = ConfirmButtonId, pszButtonText = ok }, buttons, false);
            Marshal.StructureToPtr(new TASKDIALOG_BUTTON { nButtonID = CancelButtonId, pszButtonText = cancel }, buttons + size, false);
            var config = new TASKDIALOGCONFIG
            {
                cbSize = (uint)Marshal.SizeOf<TASKDIALOGCONFIG>(),
                dwFlags = TDF_ALLOW_DIALOG_CANCELLATION, // Esc == Cancel
                pszWindowTitle = "PelvaLia",
                pszMainInstruction = FactoryResetModel.Title,
                pszContent = FactoryResetModel.Message,
                cButtons = 2,
                pButtons = buttons,
                nDefaultButton = CancelButtonId,
            };
            // Gives true only when the native call returns 0 and the confirm button was pressed;
            // Cancel, Esc, closing the dialog or a failing call all give false.
            return TaskDialogIndirect(ref config, out int pressed, out _, out _) == 0 && pressed == ConfirmButtonId;
        }
        finally
        {
            // Freed only after TaskDialogIndirect returns, since the dialog reads the button texts
            // while it is open; the finally also frees them if marshalling throws.
            Marshal.FreeHGlobal(ok);
            Marshal.FreeHGlobal(cancel);
            Marshal.FreeHGlobal(buttons);
        }
    }

    /// <summary>
    /// Its return value and the pressed button are ignored; the dialog only tells the user why the
    /// reset stopped.
    /// </summary>
    private static void Fail(string message)
    {
        var config = new TASKDIALOGCONFIG
        {
            cbSize = (uint)Marshal.SizeOf<TASKDIALOGCONFIG>(),
            dwCommonButtons = TDCBF_OK_BUTTON,
            pszWindowTitle = "PelvaLia",
            pszMainInstruction = FactoryResetModel.Title,
            pszContent = message,
        };
        TaskDialogIndirect(ref config, out _, out _, out _);
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    private struct TASKDIALOGCONFIG
    {
        public uint cbSize;
        public IntPtr hwndParent, hInstance;
        public uint dwFlags, dwCommonButtons;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pszWindowTitle;
        public IntPtr hMainIcon;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pszMainInstruction, pszContent;
        public uint cButtons;
        public IntPtr pButtons;
        public int nDefaultButton;
        public uint cRadioButtons;
        public IntPtr pRadioButtons;
        public int nDefaultRadioButton;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pszVerificationText, pszExpandedInformation, pszExpandedControlText, pszCollapsedControlText;
        public IntPtr hFooterIcon;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pszFooter;
        public IntPtr pfCallback, lpCallbackData;
        public uint cxWidth;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    private struct TASKDIALOG_BUTTON
    {
        public int nButtonID;
        public IntPtr pszButtonText;
    }
}
