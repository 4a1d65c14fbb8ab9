using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace PelvaLia.Core.Ptz.CourtTracking;

/// <summary>
/// Tunables for court player tracking, serialised as flat JSON.
/// </summary>
public sealed record CourtTrackingSettings
{
	// framing: player span as a fraction of the frame; minZoom/maxZoom: zoom
	// bounds; maxSpeed: cap on pan/tilt speed; slewPerSecond: speed ramp rate;
	// gain: both axes; deadband: pan dead zone (tilt uses TiltDeadband);
	// followTilt: also tilt.
	[JsonPropertyName("framing")]
	public double Framing { get; init; } = 0.45;
	[JsonPropertyName("minZoom")]
	public double MinZoom { get; init; } = 1.0;
	[JsonPropertyName("maxZoom")]
	public double MaxZoom { get; init; } = 4.0;
	[JsonPropertyName("maxSpeed")]
	public double MaxSpeed { get; init; } = 0.5;
	[JsonPropertyName("slewPerSecond")]
	public double SlewPerSecond { get; init; } = 2.0;
	[JsonPropertyName("gain")]
	public double Gain { get; init; } = 1.6;
	[JsonPropertyName("deadband")]
	public double Deadband { get; init; } = 0.06;
	[JsonPropertyName("tiltDeadband")]
	public double TiltDeadband { get; init; } = 0.12;
	[JsonPropertyName("followTilt")]
	public bool FollowTilt { get; init; } = true;

	// Zoom control law: its own dead zone.
	[JsonPropertyName("zoomDeadband")]
	public double ZoomDeadband { get; init; } = 0.2;
	/// <summary>
	/// Fraction of the zoom error corrected per pass.
	/// </summary>
	[JsonPropertyName("zoomGain")]
	public double ZoomGain { get; init; } = 0.8;
	/// <summary>Absolute cap on zoom speed.</summary>
	[JsonPropertyName("zoomMaxSpeed")]
	public double ZoomMaxSpeed { get; init; } = 0.3;
	[JsonPropertyName("minPlaySpan")]
	public double MinPlaySpan { get; init; } = 0.25;
	[JsonPropertyName("ballWeight")]
	public double BallWeight { get; init; } = 0.6;
	[JsonPropertyName("nearBallRadius")]
	public double NearBallRadius { get; init; } = 0.3;
	[JsonPropertyName("ballMemorySeconds")]
	public double BallMemorySeconds { get; init; } = 2.0;
	[JsonPropertyName("ballGate")]
	public double BallGate { get; init; } = 0.2;
	[JsonPropertyName("ballConfirmPasses")]
	public int BallConfirmPasses { get; init; } = 3;
	[JsonPropertyName("maxLeadFraction")]
	public double MaxLeadFraction { get; init; } = 0.15;
	[JsonPropertyName("manualOverrideSeconds")]
	public double ManualOverrideSeconds { get; init; } = 5.0;
	[JsonPropertyName("ballConfidence")]
	public double BallConfidence { get; init; } = 0.25;
	[JsonPropertyName("playerConfidence")]
	public double PlayerConfidence { get; init; } = 0.25;
	[JsonPropertyName("fullFrameEveryPasses")]
	public int FullFrameEveryPasses { get; init; } = 8;
	[JsonPropertyName("cropMargin")]
	public double CropMargin { get; init; } = 1.6;
	[JsonPropertyName("cropMinSide")]
	public double CropMinSide { get; init; } = 640.0;
	/// <summary>
	/// Whether the camera's on-board detection is switched back on when tracking stops.
	/// Off by default.
	/// </summary>
	[JsonPropertyName("reenableCameraAIOnStop")]
	public bool ReenableCameraAIOnStop { get; init; }

	// Tolerant reader: known members only, numeric or bool as each member expects,
	// defaults otherwise.
	public static CourtTrackingSettings FromNode(JsonNode? node)
	{
		// A null, array or scalar root yields all defaults.
		if (node is not JsonObject obj) return new CourtTrackingSettings();
		JsonObject clean = [];
		foreach (KeyValuePair<string, JsonNode?> kv in obj)
		{
			// Unknown keys are dropped here. Kinds is built from each public property's
			// JsonPropertyName with First(), so a property added without that attribute makes the
			// type initializer throw.
			if (!Kinds.TryGetValue(kv.Key, out System.Text.Json.JsonValueKind kind)) continue;
			if (kv.Value is not JsonValue value) continue;
			System.Text.Json.JsonValueKind actual = value.GetValueKind();
			// Kinds uses True to stand for any boolean, so both true and false pass. Every other
			// member needs a JSON number, so "gain": "1.6" or "followTilt": 1 is dropped.
			bool compatible = kind == System.Text.Json.JsonValueKind.True
				? actual is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False
				: actual == System.Text.Json.JsonValueKind.Number;
			// A node that already has a parent cannot be added to another object, hence the clone.
			if (compatible) clean[kv.Key] = value.DeepClone();
		}
		// An integer tunable that does not fit int32 keeps its default.
		foreach (string member in new[] { "ballConfirmPasses", "fullFrameEveryPasses" })
		{
			// Int members were only checked as numbers, so 3.5 or 3000000000 would make
			// deserialisation throw; removing the key keeps the default. An absent key gives null
			// and is skipped.
			if (clean[member] is JsonValue value && !value.TryGetValue(out int _))
				clean.Remove(member);
		}
		// Plain holds no converter, so this binds the record directly instead of re-entering
		// CourtTrackingSettingsConverter. Missing members keep their initialiser values.
		return JsonSerializer.Deserialize<CourtTrackingSettings>(clean, Plain) ?? new CourtTrackingSettings();
	}

	public static CourtTrackingSettings FromJson(string? json)
	{
		if (string.IsNullOrWhiteSpace(json)) return new CourtTrackingSettings();
		// Malformed text makes Parse throw JsonException and falls back to defaults.
		try { return FromNode(JsonNode.Parse(json)); }
		catch (JsonException) { return new CourtTrackingSettings(); }
	}

	public string ToJson() => JsonSerializer.Serialize(this, Plain);

	private static readonly JsonSerializerOptions Plain = new() { WriteIndented = false };

	// Every serialised member and the value kind it is read back as.
	private static readonly Dictionary<string, System.Text.Json.JsonValueKind> Kinds =
		typeof(CourtTrackingSettings)
			.GetProperties()
			.Select(p => (
				Name: p.GetCustomAttributes(typeof(JsonPropertyNameAttribute), false)
					.Cast<JsonPropertyNameAttribute>().First().Name,
				Type: p.PropertyType
			))
			.ToDictionary(x => x.Name, x => x.Type == typeof(bool) ? System.Text.Json.JsonValueKind.True : System.Text.Json.JsonValueKind.Number);
}

/// <summary>
/// Flat JSON for <see cref="CourtTrackingSettings" />.
/// </summary>
public sealed class CourtTrackingSettingsConverter : JsonConverter<CourtTrackingSettings>
{
	public override CourtTrackingSettings Read(
		ref Utf8JsonReader reader,
		Type typeToConvert,
		JsonSerializerOptions options
	) => CourtTrackingSettings.FromNode(JsonNode.Parse(ref reader));

	/// <summary>
	/// Serialising through the caller's options would call back into this converter if it is
	/// registered there; Plain has none.
	/// </summary>
	public override void Write(
		Utf8JsonWriter writer,
		CourtTrackingSettings value,
		JsonSerializerOptions options
	) => JsonSerializer.Serialize(writer, value, Plain);

	private static readonly JsonSerializerOptions Plain = new();
}
