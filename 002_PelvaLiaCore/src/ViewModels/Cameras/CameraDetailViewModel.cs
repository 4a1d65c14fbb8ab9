/*
 * Shows one camera's detail pane. It reads live status from ICameraLiveState and stored settings
 * from Studio, and writes edits back through Studio. Most properties are computed again on every
 * read. After each change, Raise sends one notification with an empty property name, which tells
 * bindings that any property may have changed. The chosen tab is restored from preferences and
 * saved back to them. Group and number picks go through Studio.AssignCamera and skip numbers that
 * UsedNumbersIn reports. LayoutKey joins most of the shown values into one string, so it changes
 * whenever the pane's content does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.Cameras;

/// <summary>
/// One entry in the group radio list; IsSelected is true only for the camera's current group.
/// </summary>
public sealed record GroupChoice(CameraGroup Group, string Label, string ColorHex, bool IsSelected);

/// <summary>
/// IsDisabled marks a number that UsedNumbersIn reports as taken in the current group.
/// </summary>
public sealed record NumberChoice(int Number, bool IsSelected, bool IsDisabled);

public sealed partial class CameraDetailViewModel : ObservableObject
{
    private readonly Studio _studio;
    private readonly ICameraLiveState _live;
    /// <summary>
    /// May be null; ToggleOverride then sends only the change notification.
    /// </summary>
    private readonly ICameraCommands? _commands;

    /// <summary>
    /// The generated Tab property calls OnTabChanged, which saves the tab to preferences.
    /// </summary>
    [ObservableProperty] private CameraPaneTab _tab;
    [ObservableProperty] private string _nameDraft = "";

    public CameraDetailViewModel(Studio studio, ICameraLiveState live, ICameraCommands? commands, Guid id)
    {
        _studio = studio;
        _live = live;
        _commands = commands;
        Id = id;
        // Writes the field rather than the property, so restoring a tab, or falling back to Live,
        // does not call OnTabChanged and write preferences. _live and Id must already be set,
        // because IsCompanion reads Source.
        _tab = CameraPaneTabs.Parse(studio.Preferences.GetString("camerasPane.lastTab"));
        if (!CameraPaneTabs.IsAvailable(_tab, IsCompanion))
        {
            _tab = CameraPaneTab.Live;
        }

        // The draft starts as the stored custom name, or empty when there is none.
        _nameDraft = studio.Settings.SourceCustomNames.GetValueOrDefault(id) ?? "";
    }

    partial void OnTabChanged(CameraPaneTab value) => _studio.Preferences.SetString("camerasPane.lastTab", CameraPaneTabs.Raw(value));

    public Guid Id { get; }

    /// <summary>
    /// Null when the camera is not among the live sources, so the members below fall back to saved
    /// names or dashes.
    /// </summary>
    public CameraSourceInfo? Source => _live.Sources.FirstOrDefault(c => c.Id == Id);

    public bool IsCompanion => Source?.Type == CameraSourceType.Companion;

    public CameraGroup Group => _studio.Settings.GroupFor(Id);

    /// <summary>
    /// GetValueOrDefault gives 0 when no number is stored.
    /// </summary>
    public int Number => _studio.Settings.SourceCameraNumbers.GetValueOrDefault(Id);

    public string Reference
    {
        get
        {
            // A group whose Letter() is "A" with Number 2 gives "A2"; an unassigned group gives an
            // empty string.
            var number = Group.IsAssigned() ? Group.Letter() + Number.ToString() : "";
            var reference = CameraPresentation.Reference(_live.ShortcutLabel(Id), number);
            // Fallback order: presentation reference, saved source name, live source name, then
            // empty.
            return !string.IsNullOrEmpty(reference)
                ? reference
                : _studio.Settings.SavedSourceNames.GetValueOrDefault(Id)
                ?? Source?.SourceName
                ?? "";
        }
    }

    public string Subtitle
    {
        get
        {
            if (Source is not { } source)
            {
                return _studio.Settings.SavedSourceNames.GetValueOrDefault(Id) ?? "";
            }

            // A companion with a device name shows that name; every other source shows its
            // SourceName.
            return source.Type == CameraSourceType.Companion && !string.IsNullOrEmpty(source.DeviceName)
                ? source.DeviceName!
                : source.SourceName;
        }
    }

    public string BackText => L10n.Get("All Cameras");

    public string BackTooltip => L10n.Get("Back to the list of cameras");

    public IReadOnlyList<(Guid Id, string Label, string ColorHex, bool IsSelected)> Chips
    {
        get
        {
            // Why: the open camera keeps its place even if it went away,
            // so the user can always navigate back across the wall.
            var seats = _live.Sources.Where(c => c.IsConnected).Select(c => c.Id).ToList();
            // A disconnected open camera is appended, so its chip comes last.
            if (!seats.Contains(Id))
            {
                seats.Add(Id);
            }

            return seats.Select(i =>
            {
                var group = _studio.Settings.GroupFor(i);
                var number = group.IsAssigned() ? group.Letter() + _studio.Settings.SourceCameraNumbers.GetValueOrDefault(i).ToString() : "";
                var label = CameraPresentation.Reference(_live.ShortcutLabel(i), number);
                if (string.IsNullOrEmpty(label))
                {
                    // Unlike Reference, this falls back to CameraDisplayName instead of the saved
                    // source name.
                    label = _studio.Settings.CameraDisplayName(i);
                }

                return (i, label, CameraPresentation.GroupColorHex(group), i == Id);
            }).ToList();
        }
    }

    /// <summary>
    /// Lists tabs in enum declaration order, leaving out those unavailable for this source type.
    /// </summary>
    public IReadOnlyList<CameraPaneTab> Tabs => Enum.GetValues<CameraPaneTab>().Where(t => CameraPaneTabs.IsAvailable(t, IsCompanion)).ToList();

    public string NamePlaceholder => _studio.Settings.CameraDisplayName(Id);

    public static string NameTooltip => L10n.Get(
        "A custom name for this camera (e.g. \"Pulpit Cam\"). Leave blank to use the group + number like A1. Press Return to save it.");

    public void CommitName()
    {
        // Reads the draft back from settings, so the field shows the stored value instead of the
        // typed text.
        _studio.SetCameraCustomName(Id, NameDraft);
        NameDraft = _studio.Settings.SourceCustomNames.GetValueOrDefault(Id) ?? "";
        OnPropertyChanged(nameof(NamePlaceholder));
        Raise();
    }

    // Why: each group presented once in locked order, with the single Unassigned behind its
    // radio — never per-slot radios, never "Camera 1→6", or four stages read as four causes.
    public IReadOnlyList<GroupChoice> Groups =>
        CameraGroupExtensions.Assigned.Append(CameraGroup.Unassigned)
            .Select(g => new GroupChoice(g, g.Letter(), CameraPresentation.GroupColorHex(g), g == Group))
            .ToList();

    /// <summary>Numbers 1–9 for the chosen group, with those held by other cameras disabled;
    /// empty while the camera is unassigned.</summary>
    public IReadOnlyList<NumberChoice> Numbers
    {
        get
        {
            if (!Group.IsAssigned())
            {
                return Array.Empty<NumberChoice>();
            }

            // Taken numbers stay in the list, marked disabled, instead of being removed.
            var used = CameraStripViewModel.UsedNumbersIn(_studio.Settings, Group, Id);
            // With Number at 0, the unnumbered default, no entry is selected.
            return Enumerable.Range(1, 9).Select(n => new NumberChoice(n, n == Number, used.Contains(n))).ToList();
        }
    }

    public void ChooseGroup(CameraGroup group)
    {
        // Stays null for Unassigned, so no number is passed.
        int? nextNumber = null;
        if (group.IsAssigned())
        {
            var used = CameraStripViewModel.UsedNumbersIn(_studio.Settings, group, Id);
            // The number is kept if it is positive and free in the new group. A camera numbered 3
            // that moves into a group where 3 is used gets FirstFreePickerNumber(used) instead.
            nextNumber = used.Contains(Number) || Number <= 0
                ? CameraNumbering.FirstFreePickerNumber(used)
                : Number;
        }

        _studio.AssignCamera(Id, group, nextNumber);
        Raise();
    }

    public void ChooseNumber(int number)
    {
        // Silently ignores picks for an unassigned camera or a taken number, the same entries
        // Numbers marks disabled; nothing is raised.
        if (!Group.IsAssigned() || CameraStripViewModel.UsedNumbersIn(_studio.Settings, Group, Id).Contains(number))
        {
            return;
        }

        _studio.AssignCamera(Id, Group, number);
        Raise();
    }

    public bool IsOverride => _live.Program.OverrideSourceId == Id;

    public string OverrideButtonText => IsOverride
        ? L10n.Get("Clear Override")
        : L10n.Get("Override to %@", Reference);

    public void ToggleOverride()
    {
        // Raise runs even when _commands is null.
        _commands?.ToggleOverride(Id);
        Raise();
    }

    public bool IsGraphicContent
    {
        get => _studio.Settings.SourceIsGraphicContent.GetValueOrDefault(Id);
        set
        {
            // The indexer adds the entry if it is missing; Studio.Changed comes before the UI is
            // notified.
            _studio.Settings.SourceIsGraphicContent[Id] = value;
            _studio.Changed();
            Raise();
        }
    }

    public bool AlwaysAvailable
    {
        get => _studio.Settings.AlwaysAvailableSources.GetValueOrDefault(Id);
        set
        {
            _studio.Settings.AlwaysAvailableSources[Id] = value;
            _studio.Changed();
            Raise();
        }
    }

    public static string AlwaysAvailableTooltip => L10n.Get(
        "When enabled, this camera stays eligible for AutoSwitcher even during brief frame drops");

    public bool EligibleWhenZoneEmpty
    {
        // Stored as membership in a collection, not as a per-camera flag map, so the setter adds
        // or removes the Id.
        get => _studio.Settings.IgnoreEmptyZoneSources.Contains(Id);
        set
        {
            if (value)
            {
                _studio.Settings.IgnoreEmptyZoneSources.Add(Id);
            }
            else
            {
                _studio.Settings.IgnoreEmptyZoneSources.Remove(Id);
            }

            _studio.Changed();
            Raise();
        }
    }

    public static string EligibleWhenZoneEmptyTooltip => L10n.Get(
        "When enabled, this camera stays eligible even when its stage zone shows no person/face/motion. " +
        "Useful for designating a wide shot as the AutoSwitcher's baseline pick.");

    /// <summary>
    /// Both connection and a received frame are needed; either alone shows Offline.
    /// </summary>
    public bool IsLiveNow => Source is { IsConnected: true, HasFrame: true };

    public string StatusText => IsLiveNow ? L10n.Get("Live") : L10n.Get("Offline");

    /// <summary>
    /// A value of 29.97 becomes "30.0" in the current culture; a missing source or an Fps of zero
    /// or less shows a dash.
    /// </summary>
    public string FpsText => Source is { Fps: > 0 } source ? source.Fps.ToString("0.0") : "—";

    /// <summary>
    /// A null source or any unlisted type gives a dash.
    /// </summary>
    public string FormatText => Source?.Type switch
    {
        CameraSourceType.Ndi => "NDI",
        CameraSourceType.Companion => "Companion",
        CameraSourceType.Local => "Webcam",
        CameraSourceType.ScreenCapture => "Screen",
        _ => "—"
    };

    public string GroupLetter => Group.Letter();

    public string? HealthReason => Source?.HealthReason;

    public string LayoutKey
    {
        get
        {
            var source = Source;
            var parts = new List<string>
            {
                Tab.ToString(), Reference, Subtitle, source?.Type.ToString() ?? "", IsCompanion.ToString(),
                StatusText, FormatText, GroupLetter, HealthReason ?? "", IsOverride.ToString(), OverrideButtonText,
                NamePlaceholder, IsGraphicContent.ToString(), AlwaysAvailable.ToString(),
                EligibleWhenZoneEmpty.ToString()
            };
            // The letter prefixes keep entries from different lists apart; chip fields are joined
            // with '|'.
            parts.AddRange(Chips.Select(c => $"C{c.Id}|{c.Label}|{c.ColorHex}|{c.IsSelected}"));
            parts.AddRange(Tabs.Select(t => "T" + t));
            // GroupChoice and NumberChoice are records, so their ToString includes IsSelected and
            // IsDisabled, and any change in selection changes the key.
            parts.AddRange(Groups.Select(g => "G" + g));
            parts.AddRange(Numbers.Select(n => "N" + n));
            return string.Join("\n", parts);
        }
    }

    /// <summary>
    /// An empty property name tells listeners to re-read every property.
    /// </summary>
    private void Raise() => OnPropertyChanged(string.Empty);
}
