namespace PelvaLia.Core.ViewModels.Streaming;

using PelvaLia.Core.Json;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Settings;
using PelvaLia.Core.State;

/// <summary>
/// The whole of the Outputs page.
/// </summary>
public sealed class OutputsViewModel
{
	private readonly Studio eev;

	public OutputsViewModel(Studio studio) { eev = studio; }

	public event Action? Changed;

	public string? Problem { get; private set; }

	// NDI

	public bool NdiShown => OutputsHub.SetNdi is not null;

	// External displays

	public ExternalOutputs? External => OutputsHub.External;
	public bool ExternalShown => External is not null;

	public static string ExternalTitle => L10n.Get("Send to External Display");
	public static string ExternalNone => L10n.Get("No other screens are connected.");
	public static string OpenInWindow => L10n.Get("Open in Window");

	/// Apply to every camera.
	public static string AllCamerasTo(string screen)
		=> L10n.Get("All Cameras to %@", screen);

	/// On one source's own row, so the verb is different.
	public static string CameraTo(string screen)
		=> L10n.Get("Send a Camera to %@", screen);
	public static string StopAllExternal => L10n.Get("Stop All External Outputs");
	public static string SendLabel => L10n.Get("Send");
	public static string StopLabel => L10n.Get("Stop");

	public static string NdiTitle => L10n.Get("Send to Screens");
	public static string NdiSubtitle => L10n.Get("Foyer, overflow room or another switcher on your network");

	public bool NdiOn => eev.IsNdiOutputEnabled;

	/// <summary>Read live, because it turns up after the broadcasting agent is configured and if it were captured at
	/// startup the switcher would announce itself under a blank name for as long as the app stayed open.</summary>
	public string NdiName => OutputsHub.NdiName?.Invoke() ?? "PelvaLia Program";

	public NDIOutputResolution Resolution => eev.Settings.NdiOutputResolution;

	public static IReadOnlyList<NDIOutputResolution> Resolutions
		=> [NDIOutputResolution.Hd720, NDIOutputResolution.Hd1080];

	public static string ResolutionName(NDIOutputResolution r) => SwiftEnumRaw.Raw(r);

	/// <summary>
	/// Every size other than Hd1080 reports ~70 Mbps.
	/// </summary>
	public static string Bandwidth(NDIOutputResolution r)
		=> r == NDIOutputResolution.Hd1080 ? L10n.Get("~150 Mbps") : L10n.Get("~70 Mbps");

	public int NdiConnections => OutputsHub.NdiConnections?.Invoke() ?? 0;

	/// <summary>
	/// With output on and nobody connected this reads "0 screens connected"; only exactly one takes
	/// the singular text.
	/// </summary>
	public string NdiStatusText => !NdiOn
		? L10n.Get("Off")
		: NdiConnections == 1
			? L10n.Get("1 screen connected")
			: L10n.Get("%lld screens connected", NdiConnections);

	public string NdiSummary => $"{NdiStatusText} · {ResolutionName(Resolution)} · {Bandwidth(Resolution)}";

	public static string NdiPickLead => L10n.Get("On the receiving device, pick ");
	public string NdiPickName => "“" + NdiName + "”";
	public string NdiButton => NdiOn ? L10n.Get("Disable Output") : L10n.Get("Enable Output");
	public static string OutputSizeLabel => L10n.Get("Output Size");
	public static string NdiStatusLabel => L10n.Get("NDI Output:");
	public static string UsesAboutLabel => L10n.Get("Uses about");
	public static string PerScreenLabel => L10n.Get("per screen");

	public void ToggleNdi()
	{
		// Cleared first so a message from an earlier attempt never outlives a later one.
		Problem = null;
		// The runtime may not be installed, so the switcher can
		// refuse to start the output. Tell the person instead of leaving the
		// button apparently dead.
		if (OutputsHub.SetNdi?.Invoke("toggle") is null)
			Problem = L10n.Get("The NDI runtime is not installed, so NDI output cannot start.");
		Changed?.Invoke();
	}

	public void SetResolution(NDIOutputResolution value)
	{
		eev.Settings.NdiOutputResolution = value;
		eev.SettingsChanged();
		Changed?.Invoke();
	}

	// Virtual camera

	public bool CameraShown => OutputsHub.SetVirtualCamera is not null;
	public static string CameraTitle => L10n.Get("Send to Other Apps");

	/// <summary>Live, because the switcher renames it to the show's current title and a value captured once here
	/// would stop matching the camera whose picker is being shown.</summary>
	public string CameraName => OutputsHub.VirtualCameraName?.Invoke() ?? "PelvaLia Output";
	public string CameraSubtitle => L10n.Get("In Zoom or other software, pick “%@”", CameraName);
	/// <summary>
	/// When the host gives no answer the camera counts as supported but not installed, so the
	/// status reads "Not installed".
	/// </summary>
	public bool CameraSupported => OutputsHub.VirtualCameraSupported?.Invoke() ?? true;
	public bool CameraInstalled => OutputsHub.VirtualCameraInstalled?.Invoke() ?? false;
	public bool CameraOn => eev.IsVirtualCameraEnabled;
	public bool Busy { get; private set; }

	/// <summary>
	/// Not being installed outranks the on flag.
	/// </summary>
	public string CameraStatusText => !CameraInstalled
		? L10n.Get("Not installed")
		: CameraOn ? L10n.Get("Active") : L10n.Get("Ready");

	public string CameraSummary => CameraStatusText + " · camera “" + CameraName + "”";
	public static string InstallButton => L10n.Get("Install Extension");
	public string CameraButton => CameraOn ? L10n.Get("Disable Camera") : L10n.Get("Enable Camera");
	public static string CameraStatusLabel => L10n.Get("Virtual Camera:");
	public static string CameraNameLabel => L10n.Get("Camera name:");
	public static string UnsupportedText => L10n.Get("The virtual camera needs Windows 11.");

	public async Task InstallCameraAsync()
	{
		var install = OutputsHub.InstallVirtualCamera;
		if (install is null) return;
		await Run(async () =>
		{
			if (!await install()) Problem = MissingCamera() ?? L10n.Get("The camera driver was not registered. Approve the administrator prompt and try again.");
		});
	}

	public async Task ToggleCameraAsync()
	{
		// Read once, so the null check and the call use the same delegate even if the hub is
		// reassigned in between.
		var set = OutputsHub.SetVirtualCamera;
		if (set is null) return;
		await Run(async () =>
		{
			// Decided inside Run, from the camera state at the moment the work starts.
			var want = !CameraOn;
			// Only a failed start leaves a message; if the camera will not stop, Problem stays
			// null as Run left it.
			if (await set(want) != want)
				Problem = want ? MissingCamera() ?? L10n.Get("The virtual camera could not start.") : null;
		});
	}

	private static string? MissingCamera() =>
		OutputsHub.VirtualCameraMissing?.Invoke() is { } dll ? L10n.Get("The camera driver %@ is missing from this installation.", dll) : null;

	/// <summary>
	/// Clears the old message and marks the page busy before the work, so the buttons can be
	/// disabled while it runs. The finally clears Busy and redraws even when the work throws, and
	/// the exception still reaches the caller.
	/// </summary>
	private async Task Run(Func<Task> work)
	{
		Problem = null;
		Busy = true;
		Changed?.Invoke();
		try { await work(); }
		finally { Busy = false; Changed?.Invoke(); }
	}
}
