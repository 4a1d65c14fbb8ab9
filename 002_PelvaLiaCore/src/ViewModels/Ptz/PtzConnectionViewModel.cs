using CommunityToolkit.Mvvm.ComponentModel;
using PelvaLia.Core.Ptz;
using PelvaLia.Core.Ptz.Brands;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.Ptz;

/// <summary>Connection settings for one source. Observable — changes repaint the view.</summary>
public sealed partial class PtzConnectionViewModel : ObservableObject
{
    /// <summary>VISCA's standard TCP/UDP port, used when nothing was detected.</summary>
    public const int DefaultViscaPort = 52381;

    private readonly Studio _studio;
    private readonly PtzController _ptz;
    private readonly Func<string?> _sourceName;

    public PtzConnectionViewModel(
        Studio studio,
        PtzController ptz,
        Guid sourceId,
        Func<string?>? sourceName = null)
    {
        _studio = studio;
        _ptz = ptz;
        SourceId = sourceId;
        // Without a supplied lookup, the saved source name is used. An unknown source gives null,
        // which the brand and banner code treat as no brand.
        _sourceName = sourceName ?? (() => studio.Settings.SavedSourceNames.GetValueOrDefault(sourceId));
        Load();
    }

    public Guid SourceId { get; }

    /// <summary>Title of the dialog window.</summary>
    public static string Title => PtzText.Get("PTZ Connection");

    /// <summary>Display label for a protocol.</summary>
    public static string ProtocolLabel(PtzProtocol p) => PtzText.Get(PtzProtocolInfo.RawValue(p));

    /// <summary>The protocols the operator can choose from.</summary>
    public static readonly IReadOnlyList<PtzProtocol> Protocols = Enum.GetValues<PtzProtocol>();

    /// <summary>Baud steps offered for RS-232.</summary>
    public static readonly IReadOnlyList<int> BaudRates = [2400, 4800, 9600, 19200, 38400, 57600, 115200];

    /// <summary>What the camera has already been configured with.</summary>
    public PtzConnectionConfig Config =>
        _ptz.State(SourceId)?.Connection ?? new PtzConnectionConfig();

    /// <summary>
    /// Whether this source is PTZ-capable at all.
    /// </summary>
    /// <remarks>
    /// When it is not, the dialog shows the "PTZ Not Detected" banner above the manual
    /// form.
    /// </remarks>
    public bool IsCapable => _ptz.IsPtzCapable(SourceId);

    /// <summary>Banner title for the not-detected state.</summary>
    public static string NotDetectedTitle => PtzText.Get("PTZ Not Detected");

    /// <summary>Banner body for the not-detected state.</summary>
    public static string NotDetectedBody =>
        PtzText.Get("This camera does not support PTZ control via NDI.\nYou can manually configure VISCA over IP below.");

    /// <summary>
    /// Note shown for a camera whose PTZ arrives over NDI itself, so the manual
    /// VISCA form is clearly an extra rather than a requirement.
    /// </summary>
    public static string NdiNote =>
        PtzText.Get("PTZ controlled via NDI protocol (no additional configuration required).");

    private void Load()
    {
        // Config is rebuilt on each access, so it is read once here.
        var c = Config;
        Protocol      = c.Protocol;
        ViscaHost     = c.ViscaHost;
        // The port box stays empty when no host is stored and the port is still the VISCA default,
        // so the placeholder can show the detected or default port instead. For example, host ""
        // with port 52381 gives "", but host "" with port 5678 gives "5678".
        ViscaPort     = c.ViscaHost.Length > 0 || c.ViscaPort != DefaultViscaPort ? c.ViscaPort.ToString() : "";
        HttpHost      = c.HttpHost;
        HttpPort      = c.HttpPort.ToString();
        // An empty stored path or device falls back to the usual default instead of leaving the
        // field blank.
        HttpPath      = c.HttpPath.Length > 0 ? c.HttpPath : "/cgi-bin/ptzctrl.cgi";
        DevicePath    = c.Rs232DevicePath.Length > 0 ? c.Rs232DevicePath : "/dev/tty.usbserial";
        // A stored rate missing from BaudRates becomes 9600, so the picker always has a matching
        // entry.
        Baud          = BaudRates.Contains(c.Rs232BaudRate) ? c.Rs232BaudRate : 9600;
        OnvifHost      = c.OnvifHost;
        OnvifPort      = c.OnvifPort.ToString();
        OnvifProfile   = c.OnvifProfileToken;
        PelcoAddress   = c.PelcoAddress.ToString();
        PelcoHost      = c.PelcoHost;
        PelcoPort      = c.PelcoPort.ToString();
        PelcoSerial    = c.PelcoUsesSerial;
        UserName       = PtzConfigFields.GetString(_studio, SourceId, "cameraUsername") ?? "";
        // The password lives in the secrets store under a per-source key, not in the config
        // fields.
        Password       = _studio.Secrets.Get(PtzConfigFields.PasswordKey(SourceId)) ?? "";
    }

    [ObservableProperty] private PtzProtocol _protocol;
    [ObservableProperty] private string _viscaHost = "";
    [ObservableProperty] private string _viscaPort = "";
    [ObservableProperty] private string _httpHost = "";
    [ObservableProperty] private string _httpPort = "80";
    [ObservableProperty] private string _httpPath = "/cgi-bin/ptzctrl.cgi";
    [ObservableProperty] private string _devicePath = "/dev/tty.usbserial";
    [ObservableProperty] private int _baud = 9600;
    [ObservableProperty] private string _onvifHost = "";
    [ObservableProperty] private string _onvifPort = "80";
    [ObservableProperty] private string _onvifProfile = "";
    [ObservableProperty] private string _pelcoAddress = "1";
    [ObservableProperty] private string _pelcoHost = "";
    [ObservableProperty] private string _pelcoPort = "4001";
    [ObservableProperty] private bool _pelcoSerial;
    [ObservableProperty] private bool? _uvcFound;
    [ObservableProperty] private string _userName = "";
    [ObservableProperty] private string _password = "";

    public bool IsVisca =>
        Protocol is PtzProtocol.ViscaTcp or PtzProtocol.ViscaUdp;

    /// <summary>What discovery found for this camera's TCP signaling.</summary>
    public string  DetectedHost => Config.DetectedViscaHost;
    public int     DetectedPort => Config.DetectedViscaPort;

    /// <summary>True when discovery has an answer to offer.</summary>
    public bool HasDetection => DetectedHost.Length > 0;

    /// <summary>
    /// Names the detection's brand when the source name matches a known manufacturer.
    /// </summary>
    public string DetectedBanner
    {
        get
        {
            // With no detection the banner is empty.
            if (!HasDetection) return "";
            var sourceName = _sourceName();
            var brand = sourceName != null
                ? ViscaManufacturerPorts.MatchFor(sourceName)?.Manufacturer
                : null;
            // When the name matches a manufacturer, the banner names it; otherwise it only credits
            // NDI.
            return brand is { Length: > 0 }
                ? PtzText.Get("Auto-detected: %@ at %@:%lld", brand, DetectedHost, DetectedPort)
                : PtzText.Get("Auto-detected from NDI: %@:%lld", DetectedHost, DetectedPort);
        }
    }

    /// <summary>Greyed-out prompt for the host box.</summary>
    public string HostPlaceholder =>
        HasDetection ? DetectedHost : PtzText.Get("e.g. 192.168.1.100");

    /// <summary>Greyed-out prompt for the port box.</summary>
    public string PortPlaceholder =>
        HasDetection && DetectedPort > 0 ? DetectedPort.ToString() : DefaultViscaPort.ToString();

    /// <summary>What the manual fields will connect to, falling back to the detection.</summary>
    public string EffectiveHost => ViscaHost.Trim().Length > 0 ? ViscaHost.Trim() : DetectedHost;

    public int EffectivePort
    {
        get
        {
            var text = ViscaPort.Trim();
            // An empty box uses the detected port if discovery found one above zero, else 52381.
            if (text.Length == 0) return DetectedPort > 0 ? DetectedPort : DefaultViscaPort;
            // Text that does not parse falls back to 52381, not to the detected port. "abc" gives
            // 52381 even when discovery found 5678.
            return int.TryParse(text, out var port) ? port : DefaultViscaPort;
        }
    }

    /// <summary>Apply is only useful once there is somewhere to send commands.</summary>
    public bool CanApplyVisca => EffectiveHost.Length > 0;

    /// <summary>True when leaving the fields empty is using the detection.</summary>
    public bool UsingDetection => HasDetection && ViscaHost.Trim().Length == 0;

    /// <summary>Shown beneath the form when falling back to the detection.</summary>
    public static string UsingDetectionNote =>
        PtzText.Get("Using auto-detected address. Enter values above to override.");

    public void ApplyVisca()
    {
        // Does nothing when neither the host box nor discovery gives a host.
        if (!CanApplyVisca) return;
        // Every protocol other than ViscaUdp is sent as TCP, including a non-VISCA selection.
        _ptz.ConfigureVisca(SourceId, EffectiveHost, EffectivePort,
            Protocol == PtzProtocol.ViscaUdp ? PtzProtocol.ViscaUdp : PtzProtocol.ViscaTcp);
        _studio.TriggerAutosave();
        // Reloads the fields from the stored config, so the form shows what the controller now
        // holds rather than what was typed.
        Load();
    }

    public bool CanConnectHttp => HttpHost.Trim().Length > 0;

    public void ConnectHttp()
    {
        if (!CanConnectHttp) return;
        _ptz.ConfigureHttp(SourceId,
            HttpHost.Trim(),
            int.TryParse(HttpPort.Trim(), out var port) ? port : 80,
            HttpPath.Length > 0 ? HttpPath : "/cgi-bin/ptzctrl.cgi");
        _studio.TriggerAutosave();
        Load();
    }

    public void ConnectRs232()
    {
        // There is no guard, so the device path and baud are applied as they stand.
        _ptz.ConfigureRs232(SourceId, DevicePath, Baud);
        _studio.TriggerAutosave();
        Load();
    }

    /// <summary>
    /// ONVIF needs both a host and a profile token.
    /// </summary>
    public bool CanConnectOnvif => OnvifHost.Trim().Length > 0 && OnvifProfile.Trim().Length > 0;

    /// <summary>Shown under the ONVIF form.</summary>
    public static string OnvifNote =>
        PtzText.Get("Uses the camera login below. Adding the camera with Find Cameras fills these in.");

    public void ConnectOnvif()
    {
        if (!CanConnectOnvif) return;
        _ptz.ConfigureOnvif(SourceId,
            OnvifHost.Trim(),
            int.TryParse(OnvifPort.Trim(), out var port) ? port : 80,
            OnvifProfile.Trim());
        _studio.TriggerAutosave();
        Load();
    }

    /// <summary>
    /// Serial Pelco needs a device path. Network Pelco needs a host.
    /// </summary>
    public bool CanConnectPelco => PelcoSerial ? DevicePath.Trim().Length > 0
                                               : PelcoHost.Trim().Length > 0;

    /// <summary>Explains the form to the operator rather than making them guess.</summary>
    public static string PelcoNote =>
        PtzText.Get("For security and infrared PTZ domes. The address is the camera's Pelco ID "
                + "(its DIP switches or menu). Most domes run at 2400 or 4800 baud.");

    public void ConnectPelco()
    {
        if (!CanConnectPelco) return;
        _ptz.ConfigurePelcoD(SourceId,
            int.TryParse(PelcoAddress.Trim(), out var address) ? address : 1,
            PelcoHost.Trim(),
            int.TryParse(PelcoPort.Trim(), out var port) ? port : 4001,
            PelcoSerial, DevicePath.Trim(), Baud);
        _studio.TriggerAutosave();
        Load();
    }

    /// <summary>Shown beneath the UVC controls.</summary>
    public static string UvcNote =>
        PtzText.Get("For USB PTZ cameras plugged into this PC (JalriLia USB, OBSBOT, Logitech, AVer). "
                + "Presets are saved in PelvaLia.");

    /// <summary>Marks this camera to be driven as a UVC camera and records whether its controls were found.</summary>
    public void ConnectUvc()
    {
        _ptz.ConfigureUvc(SourceId);
        _studio.TriggerAutosave();
        Load();
        // UvcFound stays null until this runs, then holds whether controls were found. Load never
        // resets it.
        UvcFound = _ptz.HasUvcControls(SourceId);
    }

    /// <summary>The brands the operator can choose from, in display order.</summary>
    public static IReadOnlyList<PtzBrand> Brands => Enum.GetValues<PtzBrand>();

    /// <summary>
    /// The brand chosen by hand, or <c>null</c> for automatic.
    /// </summary>
    public PtzBrand? BrandOverride
    {
        get => PtzBrandInfo.FromRawValue(
            PtzConfigFields.GetString(_studio, SourceId, "brandOverride"));
        set
        {
            // Storing null clears the override, which returns the choice to automatic.
            PtzConfigFields.SetString(_studio, SourceId, "brandOverride",
                value is { } brand ? PtzBrandInfo.RawValue(brand) : null);
            // The setter is hand-written, so the properties derived from the override must be
            // announced here, or the chooser line and login fields go stale.
            OnPropertyChanged(nameof(BrandOverride));
            OnPropertyChanged(nameof(EffectiveBrand));
            OnPropertyChanged(nameof(RecognizedText));
            OnPropertyChanged(nameof(UsesLogin));
        }
    }

    /// <summary>What the camera's own NDI name says, for the line beneath the chooser.</summary>
    public PtzBrand? DetectedBrand => _sourceName() is { } sourceName
        ? PtzBrandInfo.Detect(sourceName)
        : null;

    /// <summary>The override when it is set, else what was detected.</summary>
    public PtzBrand? EffectiveBrand => BrandOverride ?? DetectedBrand;

    /// <summary>Name shown for the automatic choice.</summary>
    public static string AutomaticLabel => PtzText.Get("Automatic");

    /// <summary>The line beneath the chooser, shown only while the choice is automatic.</summary>
    public string RecognizedText =>
        BrandOverride is null && DetectedBrand is { } brand
            ? PtzText.Get("Recognized as %@.", PtzBrandInfo.DisplayName(brand))
            : "";

    /// <summary>
    /// Whether the login fields apply. ONVIF always does, because the same login
    /// answers the WS-Security challenge.
    /// </summary>
    public bool UsesLogin =>
        EffectiveBrand is { } brand && PtzBrandInfo.UsesCameraLogin(brand)
        || Protocol == PtzProtocol.Onvif;

    /// <summary>Saves the login used to drive the camera remotely.</summary>
    public void SaveLogin()
    {
        // An empty user name is stored as null, which clears the field instead of saving an empty
        // string.
        PtzConfigFields.SetString(_studio, SourceId, "cameraUsername",
            UserName.Length == 0 ? null : UserName);

        var key = PtzConfigFields.PasswordKey(SourceId);
        // An empty password removes the stored secret instead of saving an empty one.
        if (Password.Length == 0) _studio.Secrets.Remove(key);
        else _studio.Secrets.Set(key, Password);
    }
}
