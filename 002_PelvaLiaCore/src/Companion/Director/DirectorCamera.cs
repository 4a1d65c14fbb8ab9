namespace PelvaLia.Core.Companion.Director;

using System.Globalization;

/// <summary>
/// One Camera's identity and state inside a <see cref="DirectorState"/> — the
/// fields an Author's badge needs.
///
/// <para>
/// A snapshot, not a handle: the Author's copy of the Camera list renders from
/// these, so it needs only what it can SHOW.
/// </para>
/// </summary>
public sealed record DirectorCamera(
    Guid Id,
    string Label,
    string Name,
    string Group,
    int Number,
    bool IsLive,
    bool IsNext,
    Guid? DeviceId)
{
    /// <summary>The Camera's wire form; "deviceId" is present only when a device is set.</summary>
    public Dictionary<string, string> WireDictionary()
    {
        // Guids use the 36-character hyphenated form upper-cased, e.g.
        // 0F8FAD5B-D9CB-469F-A165-70867728950E, the same form DirectorState sends. Number uses
        // invariant digits.
        var wire = new Dictionary<string, string>
        {
            ["id"] = this.Id.ToString("D").ToUpperInvariant(),
            ["label"] = this.Label,
            ["name"] = this.Name,
            ["group"] = this.Group,
            ["number"] = this.Number.ToString(CultureInfo.InvariantCulture),
            ["isLive"] = PelvaLia.Core.Companion.Master.CompanionSend.Bool(this.IsLive),
            ["isNext"] = PelvaLia.Core.Companion.Master.CompanionSend.Bool(this.IsNext)
        };

        // An unset device drops the key rather than sending "", so a reader must treat a missing
        // key as no device.
        if (this.DeviceId is { } deviceId)
        {
            wire["deviceId"] = deviceId.ToString("D").ToUpperInvariant();
        }

        return wire;
    }
}
