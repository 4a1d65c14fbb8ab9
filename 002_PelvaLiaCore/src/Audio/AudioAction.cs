/*
 * Immutable value pairing an audio action kind with optional device, camera and flags.
 */
using System;

namespace PelvaLia.Core.Audio;

public readonly record struct AudioAction(
    AudioActionKind Kind,
    string? Device = null,
    Guid? Camera = null,
    bool Persist = true,
    bool RequireSilence = false);
