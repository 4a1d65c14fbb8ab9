using System;
using PelvaLia.Core.Models;

namespace PelvaLia.Core.ViewModels.Scripture;

/// <summary>
/// One color control in the Scripture overlay's inspector section — a label, the
/// <see cref="Overlay"/> property it drives, the default hex value, and the
/// reader/writer pair.
/// </summary>
public sealed record ScriptureColorField(
    string Label,
    string Property,
    string DefaultHex,
    Func<Overlay, string> Get,
    Action<Overlay, string> Set);
