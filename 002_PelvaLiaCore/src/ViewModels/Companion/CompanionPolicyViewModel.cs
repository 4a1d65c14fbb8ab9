using PelvaLia.Core.Companion.Link;
using PelvaLia.Core.Companion.Modes;
using PelvaLia.Core.Companion.Policy;
using PelvaLia.Core.Localization;
using System.Collections.Generic;

namespace PelvaLia.Core.ViewModels.Companion;

/// <summary>
/// One explanatory choice: what is written into the store, under what
/// plain name, and what one sentence says about it.
/// </summary>
public sealed record PolicyOption<T>(
    T Value,
    string Label,
    string Explanation,
    bool IsSelected);

/// <summary>One allowed-modes toggle on the page.</summary>
public sealed record ModeRow(
    CompanionMode Mode,
    string Name,
    string Detail,
    bool IsOn,
    bool IsWaiting);

/// <summary>
/// One remote setting's row: its footnote, whether it can be edited,
/// and the values currently selected.
/// </summary>
public sealed record RemoteSettingRow(
    CompanionRemoteSetting Setting,
    string Footnote,
    bool IsEditable,
    IReadOnlyList<string> SelectedValues);

/// <summary>
/// A group of remote-setting rows shown under one title. Id identifies the page separately from its
/// displayed Title.
/// </summary>
public sealed record RemotePage(
    string Id,
    string Title,
    IReadOnlyList<RemoteSettingRow> Rows);
