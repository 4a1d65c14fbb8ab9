using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using PelvaLia.Core.Platform;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Platform;

/// <summary>Other running copies of this program: the same process name, told apart by Process Id.
///
/// The dialog is a raw TaskDialogIndirect. With TDF_ALLOW_DIALOG_CANCELLATION the titlebar × and
/// Escape close the dialog too.</summary>
internal static class DuplicateInstanceDialog
{
    /// <summary>Enumerate the instances that are already running — same process name, ours excluded
    /// by Process Id.</summary>
    public static IReadOnlyList<Process> OtherCopies()
    {
        // Only the process name is compared, so a copy started from another folder also counts.
        var self = Process.GetCurrentProcess();
        return
        [
            .. Process.GetProcessesByName(self.ProcessName).Where(p => p.Id != self.Id)
        ];
    }

    /// <summary>Processes can exit between enumeration and this read; MainModule can also be inaccessible
    /// for other users' elevated instances. Fall back to the name.</summary>
    private static string PathOf(Process p)
    {
        try { return p.MainModule?.FileName ?? p.ProcessName; }
        catch (Exception) { return p.ProcessName; }
    }

    public static DuplicateChoice Ask(IReadOnlyList<Process> others)
    {
        var exe = Environment.ProcessPath ?? "";
        var choices = new[] { DuplicateChoice.QuitOther, DuplicateChoice.QuitThis, DuplicateChoice.RunBoth };
        var buttons = new TASKDIALOG_BUTTON[choices.Length];
        // Every HGlobal block goes into this list, including the button array. The finally then
        // frees all of them, even if an allocation fails partway.
        var strings = new List<nint>();
        nint array = 0;
        try
        {
            for (int i = 0; i < choices.Length; i++)
            {
                var s = Marshal.StringToHGlobalUni(DuplicateInstanceModel.Label(choices[i]));
                strings.Add(s);
                // Button IDs are 100 plus the index into choices: 100 QuitOther, 101 QuitThis, 102
                // RunBoth. The switch and nDefaultButton below depend on this order.
                buttons[i] = new TASKDIALOG_BUTTON { nButtonID = 100 + i, pszButtonText = s };
            }
            array = Marshal.AllocHGlobal(Marshal.SizeOf<TASKDIALOG_BUTTON>() * buttons.Length);
            strings.Add(array);
            for (int i = 0; i < buttons.Length; i++)
                Marshal.StructureToPtr(buttons[i], array + i * Marshal.SizeOf<TASKDIALOG_BUTTON>(), false);

            var config = new TASKDIALOGCONFIG
            {
                cbSize = (uint)Marshal.SizeOf<TASKDIALOGCONFIG>(),
                dwFlags = TDF_ALLOW_DIALOG_CANCELLATION,   // titlebar × and Esc → IDCANCEL
                pszWindowTitle = "PelvaLia",
                pszMainInstruction = DuplicateInstanceModel.Title,
                pszContent = DuplicateInstanceModel.Message([.. others.Select(PathOf)], exe),
                cButtons = (uint)buttons.Length,
                pButtons = array,
                nDefaultButton = 101       // the second choice
            };
            // A non-zero HRESULT means the dialog did not run. The answer then falls back to QuitThis.
            if (TaskDialogIndirect(ref config, out var button, out _, out _) != 0) return DuplicateChoice.QuitThis;
            // Escape and the titlebar × return IDCANCEL, which is outside 100–102, so they also
            // map to QuitThis.
            return button switch { 100 => DuplicateChoice.QuitOther, 102 => DuplicateChoice.RunBoth, _ => DuplicateChoice.QuitThis };
        }
        finally
        {
            // Only the manual HGlobal blocks are freed here. The config's string fields are
            // marshalled by the runtime.
            foreach (var s in strings) Marshal.FreeHGlobal(s);
        }
    }

    /// <summary>Close gracefully, then kill the process tree if it does not exit in time.</summary>
    public static void QuitOthers(IReadOnlyList<Process> others, IPreferences prefs)
    {
        var grace = DuplicateInstanceModel.Grace(prefs);
        foreach (var p in others)
            try
            {
                p.CloseMainWindow();
                // Each process can take up to twice the grace: once to close and once after Kill.
                // Copies are handled one after another, so with a 5 s grace, two copies can block
                // for up to 20 s.
                if (!p.WaitForExit(grace)) { p.Kill(entireProcessTree: true); p.WaitForExit(grace); }
            }
            catch (Exception) { } // it may have exited between the click and here
    }

    [DllImport("comctl32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int TaskDialogIndirect(
        ref TASKDIALOGCONFIG config, out int button, out int radio,
        [MarshalAs(UnmanagedType.Bool)] out bool verified);

    private const uint TDF_ALLOW_DIALOG_CANCELLATION = 0x8;

    /// <summary>
    /// Field order and packing define the native layout that TaskDialogIndirect reads. Reordering
    /// fields or adding one shifts every later field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    private struct TASKDIALOGCONFIG
    {
        public uint cbSize;
        public nint hwndParent;
        public nint hInstance;
        public uint dwFlags;
        public uint dwCommonButtons;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pszWindowTitle;
        public nint hMainIcon;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pszMainInstruction;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pszContent;
        public uint cButtons;
        public nint pButtons;
        public int nDefaultButton;
        public uint cRadioButtons;
        public nint pRadioButtons;
        public int nDefaultRadioButton;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pszVerificationText;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pszExpandedInformation;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pszExpandedControlText;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pszCollapsedControlText;
        public nint hFooterIcon;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pszFooter;
        public nint pfCallback;
        public nint lpCallbackData;
        public uint cxWidth;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    private struct TASKDIALOG_BUTTON
    {
        public int nButtonID;
        public nint pszButtonText;
    }
}
