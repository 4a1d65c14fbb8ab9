using System;
using System.Text.Json.Serialization;

namespace PelvaLia.Core.Ptz
{
  /// <summary>
  /// One OBSBOT camera the workstation remembers, with the identity the operator gave it. The stable
  /// <see cref="Id"/> and the <see cref="Name"/> let a camera keep its name and its place across renames of
  /// the firmware's own name and a change of address.
  /// </summary>
  public sealed record RememberedObsbot
  {
    /// <summary>
    /// The parameters carry the property names so System.Text.Json can bind each stored field to
    /// its constructor argument by name.
    /// </summary>
    public RememberedObsbot(
      Guid Id,
      string Name,
      string Host)
    {
      this.Id = Id;
      this.Name = Name;
      this.Host = Host;
    }

    /// <summary>The camera's identity, stable across renames and addresses.</summary>
    [JsonPropertyName("id")]
    public Guid Id { get; init; }

    /// <summary>The name the operator gave it; empty lets the firmware's name show until one is given.</summary>
    [JsonPropertyName("name")]
    public string Name { get; init; }

    /// <summary>The unit's last known address, so a camera that is off at launch still shows which unit it is.</summary>
    [JsonPropertyName("host")]
    public string Host { get; init; }

    /// <summary>
    /// Lets a camera be taken apart as var (id, name, host), as it could be with a positional
    /// record.
    /// </summary>
    public void Deconstruct(out Guid Id, out string Name, out string Host)
    {
      Id = this.Id;
      Name = this.Name;
      Host = this.Host;
    }
  }
}
