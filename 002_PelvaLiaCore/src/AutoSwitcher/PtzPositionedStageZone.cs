using System.Text.Json;
using System.Text.Json.Serialization;
using PelvaLia.Core.Compositing;

namespace PelvaLia.Core.AutoSwitcher;

/// <summary>
/// A named stage zone of one camera, optionally tied to a PTZ preset — e.g. "Podium",
/// "Whiteboard", "Seat 1".
///
/// A primary <see cref="DisplayName"/> plus <see cref="Aliases"/> let the operator address the zone in many ways
/// (e.g. "podium", "lectern", "stand", "speaker").
/// </summary>
[JsonConverter(typeof(PtzPositionedStageZoneConverter))]
public sealed class PtzPositionedStageZone
{
	/// <summary>
	/// Each default-constructed zone gets a freshly generated Id.
	/// </summary>
	public Guid Id { get; set; } = Guid.NewGuid();

	/// <summary>Optional 1-based preset slot to glide to when a person is detected inside <see cref="Zone"/>.</summary>
	public int? PresetSlot { get; set; }

	/// <summary>The zone polygon (normalized 0–1, top-left origin).</summary>
	public StageZone Zone { get; set; } = new();

	/// <summary>Primary name for this zone; may be <c>null</c>.</summary>
	public string? Name { get; set; }

	/// <summary>Alternate spoken names ("lectern", "stand", "speaker area").</summary>
	public List<string> Aliases { get; set; } = new();

	/// <summary>Whether the zone is a privacy zone.</summary>
	public bool IsPrivacyZone { get; set; }

	/// <summary>Recall motion speed for this zone. Default 0.5.</summary>
	public float RecallSpeed { get; set; } = 0.5f;

	/// <summary>Id of the read-region overlay this zone belongs to, else <c>null</c>.</summary>
	public Guid? ReadRegionOverlayId { get; set; }

	/// <summary>A digital zoom window inside this zone for a recall, kept as opaque JSON so it round-trips untouched.</summary>
	public JsonElement? DigitalWindow { get; set; }

	/// <summary>Human-readable name: the primary <see cref="Name"/>, falling back to a generic placeholder.</summary>
	public string DisplayName => Name ?? "Zone (no name)";

	/// <summary>The primary name plus every alias, trimmed and non-empty — the set a spoken subject is matched against.</summary>
	public IReadOnlyList<string> AllNames =>
		new[] { Name }.Concat(Aliases)
			.Where(n => n != null)
			.Select(n => n!.Trim())
			.Where(n => n.Length > 0)
			.ToList();

	/// <summary>Whether a spoken subject names this zone (normalize-equality against the primary name or any alias).</summary>
	public bool AnswersTo(string subject)
	{
		// AllNames skips a null name and blank aliases, trims the rest, and is rebuilt on every
		// call. A subject that normalizes to an empty string matches nothing.
		string wanted = SubjectResolver.Normalize(subject);
		return wanted.Length > 0 && AllNames.Any(n => SubjectResolver.Normalize(n) == wanted);
	}

	/// <summary>The zone as a scene source stores it, written by <see cref="PtzPositionedStageZoneConverter"/>.</summary>
	public JsonElement ToJson() => JsonSerializer.SerializeToElement(this);
}
