using System;
using System.Collections.Generic;
using PelvaLia.Core.Settings;

namespace PelvaLia.Core.ViewModels.Companion;

public sealed record CompanionSettingRow(
    string Id,
    string Title,
    CompanionSettingKind Kind,
    double Min,
    double Max,
    double Step,
    Func<double> Get,
    Action<double> Set,
    Func<double, string> Format,
    string? Caption = null,
    Func<bool>? IsEnabled = null)
{
    /// <summary>
    /// Toggle rows treat any nonzero value as on; these properties call Get on every read, so they
    /// reflect the current value.
    /// </summary>
    public bool IsOn => Get() != 0;
    public string Text => Format(Get());
    /// <summary>
    /// A row given no IsEnabled is always enabled.
    /// </summary>
    public bool Enabled => IsEnabled?.Invoke() ?? true;
}

/// <summary>A titled group of rows.
/// <see cref="MinLevel"/> is the lowest User Level the section is meant for.</summary>
public sealed record CompanionSettingsSection(
    string Id,
    string Title,
    ControlLevel MinLevel,
    string? Intro,
    IReadOnlyList<CompanionSettingRow> Rows);

/// <summary>How a settings row is drawn and read: a numeric stepper or an on/off switch
/// (where any nonzero value is on).</summary>
public enum CompanionSettingKind
{
    Number,
    Toggle,
}
