// Stand-in for the WinUI XAML compiler's generated code (the *.g.cs / XamlTypeInfo.g.cs files), used only off
// Windows, where the XAML compiler cannot run (see shared/BUILD.md). On Windows the real compiler generates these.
// Each x:Class gets InitializeComponent (which throws off Windows) and one field per x:Name.
#nullable disable
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Shapes;

namespace PelvaLia.App
{
    internal static class XamlStandIn
    {
        public static PlatformNotSupportedException NotHere() =>
            new("The WinUI XAML compiler's output is only built on Windows; this is the off-Windows stand-in.");
    }

    public partial class App
    {
        public void InitializeComponent() => throw XamlStandIn.NotHere();

        /// <summary>
        /// The generated provider returns type information for XAML lookups; this throws instead.
        /// </summary>
        public IXamlType GetXamlType(Type type) => throw XamlStandIn.NotHere();
        public IXamlType GetXamlType(string fullName) => throw XamlStandIn.NotHere();
        public XmlnsDefinition[] GetXmlnsDefinitions() => Array.Empty<XmlnsDefinition>();
    }

    /// <summary>The generated entry point (the XAML compiler puts it in a class named Program).</summary>
    public static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            global::WinRT.ComWrappersSupport.InitializeComWrappers();
            Application.Start(p =>
            {
                var context = new global::Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(
                    global::Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread());
                global::System.Threading.SynchronizationContext.SetSynchronizationContext(context);
                new App();
            });
        }
    }

    public sealed partial class MainWindow
    {
        private Grid Root, TitleBar, ContentArea, LeftColumn, BottomRow, RibbonSlot, AudioBox, LicenseGate, PaletteLayer;
        private ColumnDefinition InsetColumn, BottomMainColumn, BottomAudioColumn;
        private TextBlock TitleText, VersionText, BuildText, MemoryText, ZonesLabel, OnAirText, TransientText, CaptureText,
            ScheduleTitle, CamerasTitle, CamerasCount, GuestsTitle, GuestsCount, AudioLabel;
        private MenuBar Menu;
        private Button GlobeButton, ScheduleHeader, CamerasHeader, GuestsHeader;
        private ContentControl ScriptureStrip, ProgramTools, VideoTransport, BasicFixIt, ActionSchedule, CameraStrip, Guests,
            AudioColumn, LicenseHost;
        private global::PelvaLia.App.Controls.ProgramMonitorHost ProgramMonitor;
        private global::PelvaLia.App.Controls.TrayHost Tray;
        private Border ZonesColumn, CameraFrame, Ribbon;
        private ToggleButton ZonesToggle;
        private Ellipse OnAirDot;
        private FontIcon ScheduleChevron, CamerasChevron, GuestsChevron;
        private Canvas RibbonFloat;
        private TextBox PaletteBox;
        private ListView PaletteList;

        /// <summary>
        /// Unlike the generated InitializeComponent, which loads the markup and assigns each field
        /// above to its named element, this throws, so those fields stay null.
        /// </summary>
        public void InitializeComponent() => throw XamlStandIn.NotHere();
    }
}

namespace PelvaLia.App.Panels.Cameras
{
    public sealed partial class CameraStripPanel
    {
        private StackPanel RowsHost;

        public void InitializeComponent() => throw global::PelvaLia.App.XamlStandIn.NotHere();
    }

    public sealed partial class CameraTileView
    {
        private Grid Root, Picture, PreviewHost, Chrome;
        private Border Frame, LowFpsWash, HealthStrip, Pill, PtzChip, HealthChip, StatePill;
        private StackPanel Placeholder;
        private FontIcon PlaceholderIcon, PtzIcon, StateMuteIcon;
        private TextBlock PreviewOffText, HealthStripText, PillNumber, PillName, PtzText, HealthText, StateText, StateCountdown,
            GfxText, Caption;
        private Button AddButton;
        private Ellipse HealthDot, StateDot;

        public void InitializeComponent() => throw global::PelvaLia.App.XamlStandIn.NotHere();
    }
}

namespace PelvaLia.App.Controls
{
    public sealed partial class ProgramMonitorHost
    {
        private Grid Area, Picture, Hud;
        private SwapChainPanel Panel;
        private TextBlock EmptyText, ToastText;
        private Border ToastBox;

        public void InitializeComponent() => throw global::PelvaLia.App.XamlStandIn.NotHere();
    }

    public sealed partial class TrayHost
    {
        private Border Chrome, Callout, UnlockRow;
        private Grid Layout, SurfaceArea, Header;
        private ColumnDefinition HandleColumn, RailColumn;
        private ResizeHandle DragHandle;
        private Button BackButton, WiderButton, NarrowerButton, CloseButton, UnlockButton, UnlockCancel, GetReadyAlert;
        private TextBlock BackText, TitleText, CalloutText, UnlockText, UnlockError;
        private ContentControl SurfaceContent, SceneSlots, OverlaySlots;
        private PasswordBox UnlockBox;
        private ItemsControl ScenesTab, OverlaysTab, OtherTabs, SettingsTab;
        private readonly TrayHostBindings Bindings = new();

        public void InitializeComponent() => throw global::PelvaLia.App.XamlStandIn.NotHere();

        /// <summary>Stand-in for the generated x:Bind updater.</summary>
        private sealed class TrayHostBindings
        {
            /// <summary>
            /// These do nothing, whereas the generated x:Bind updater evaluates the bound paths and
            /// pushes values into the controls, so nothing bound is ever set here.
            /// </summary>
            public void Initialize() { }
            public void Update() { }
            public void StopTracking() { }
        }
    }
}
