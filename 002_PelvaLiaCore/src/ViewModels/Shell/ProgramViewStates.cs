using PelvaLia.Core.Cameras;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.ViewModels.Shell;

/// <summary>
/// Inputs to the program view's decision. Gathered centrally so the view is a function of
/// one place instead of re-reading five properties through five triggers.
/// </summary>
public readonly record struct ProgramViewInputs(
	PreviewPowerMode Power,
	bool DefaultScreenShowing,
	bool DefaultScreenHasMedia,
	bool HasActiveScene,
	int SceneCount);

/// <summary>
/// The program view's state, as a pure decision.
///
/// The decision goes by priority. Off wins. The default screen wins next, because it is
/// what the operator asked for. Only then the scene, then the prompts.
/// </summary>
public static class ProgramViewStates
{
	/// <summary>
	/// Priority order matters: each check returns, so a later state can only show when every
	/// earlier one is false.
	/// </summary>
	public static ProgramViewKind Resolve(ProgramViewInputs i)
	{
		// Off is checked first, so a powered-off preview hides even the default screen and a live
		// scene.
		if (i.Power == PreviewPowerMode.Off) return ProgramViewKind.PreviewOff;
		// The default screen outranks an active scene, and still shows, as black, when it has no
		// media.
		if (i.DefaultScreenShowing) return i.DefaultScreenHasMedia ? ProgramViewKind.DefaultScreenMedia : ProgramViewKind.DefaultScreenBlack;
		if (i.HasActiveScene) return ProgramViewKind.Live;
		// Any non-zero count, negative included, gives the play prompt.
		return i.SceneCount == 0 ? ProgramViewKind.NoScenes : ProgramViewKind.ClickPlay;
	}

	// The copy only those states show.
	public static string? Message(ProgramViewKind kind) => kind switch
	{
		ProgramViewKind.PreviewOff => L10n.Get("Preview OFF"),
		ProgramViewKind.NoScenes => L10n.Get("No Scenes"),
		ProgramViewKind.ClickPlay => L10n.Get("Click play to activate a scene"),
		_ => null
	};

	/// <summary>True where the frames layer may be shown. Three states, and only three.</summary>
	public static bool ShowsFrames(ProgramViewKind kind) =>
		kind is ProgramViewKind.Live or ProgramViewKind.ClickPlay or ProgramViewKind.NoScenes;
}
