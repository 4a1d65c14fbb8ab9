using System;
using System.Collections.Generic;
using System.Linq;
using PelvaLia.Core.Ptz;
using PelvaLia.Core.State;
using Preset = PelvaLia.Core.Ptz.PresetTransfer.Preset;

namespace PelvaLia.Core.ViewModels.Ptz;

/// <summary>
/// What a proposed import would do, shown before anything is imported, because an import
/// into a working rig should never get to surprise anyone.
/// </summary>
public sealed record ImportPreview(
    bool IsReady,
    string Summary,
    IReadOnlyList<(string From, string To)> Renames,
    IReadOnlyList<string> Problems,
    IReadOnlyList<Preset> Presets);

/// <summary>What an import actually did, said plainly.</summary>
public sealed record ImportResult(string Summary, IReadOnlyList<string> Skipped)
{
    public bool HasSkipped => Skipped.Count > 0;
}

/// <summary>
/// The exchange and dialog for presets, the one thing a configured rig is made of.
/// It exports overlays and movements together and imports them back after a preview.
/// </summary>
public sealed class PresetTransferViewModel
{
    private readonly Studio studio;
    private readonly IOverlayPresetSource? overlays;
    private readonly string appVersion;

    /// <summary>The extension of a preset file.</summary>
    public const string FileExtension = ".snappresets";

    /// <summary>The name a save dialog is offered.</summary>
    public const string DefaultFileName = "PelvaLia Presets" + FileExtension;

    public PresetTransferViewModel(Studio studio, IOverlayPresetSource? overlays = null,
        string appVersion = "PelvaLia for Windows")
    {
        this.studio = studio;
        this.overlays = overlays;
        this.appVersion = appVersion;
    }

    /// <summary>Shown when there is nothing to export.</summary>
    public static string NothingToExportTitle => PtzText.Get("Nothing to export yet");

    public static string NothingToExportMessage =>
        PtzText.Get("This rig has no overlays, and no camera movements of its own. Build an " +
                    "overlay or edit a movement first, then export.");

    /// <summary>
    /// Deliberately says what the file is and is not told, which is the whole of what someone
    /// choosing one needs to know to make the decision.
    /// </summary>
    public static string ImportMessage =>
        PtzText.Get("Choose a preset file. Nothing is changed until you have seen what it contains.");

    public static string ConfirmImportTitle => PtzText.Get("Import these presets?");

    public static string RenamedNote => PtzText.Get("These names are already in use here, so the incoming presets were " +
                            "renamed. Nothing of yours is replaced:");

    public static string NothingImportedTitle => PtzText.Get("Nothing was imported");

    public static string ExportedTitle => PtzText.Get("Presets exported");

    public static string ExportFailedTitle => PtzText.Get("Could not export the presets");

    public static string ImportFinishedTitle => PtzText.Get("Import finished");

    public static string SkippedNote => PtzText.Get("These could not be read and were left out:");

    /// <summary>Every preset on the rig, both kinds, in the order a reader of the file sees them.</summary>
    public IReadOnlyList<Preset> Collect()
    {
        IReadOnlyList<Preset> fromOverlays = overlays?.Export() ?? System.Array.Empty<Preset>();
        IReadOnlyList<Preset> fromMovements = MovementPresets.Export(studio.Movements);
        // Overlays come before movements. Without an overlay source, only movements are listed.
        return [.. fromOverlays, .. fromMovements];
    }

    /// <summary>
    /// The presets are collected again on every read, so this reflects the rig as it is at that
    /// moment. ExportMessage and ExportedSummary do the same.
    /// </summary>
    public bool HasAnythingToExport => Collect().Count > 0;

    /// <summary>
    /// A preset whose Kind is neither "overlay" nor "movement" is counted in neither total.
    /// </summary>
    private (int Overlays, int Movements) Counts(IEnumerable<Preset> presets) =>
        (presets.Count(p => p.Kind == "overlay"),
         presets.Count(p => p.Kind == "movement"));

    private string Summary(string verb, IEnumerable<Preset> presets)
    {
        (int overlays, int movements) = Counts(presets);
        return PresetTransfer.Summary(verb, overlays, movements);
    }

    /// <summary>
    /// What the export would contain, said before the save dialog opens.
    /// </summary>
    public string ExportMessage => Summary(PtzText.Get("Export"), Collect());

    public byte[]? Export()
    {
        IReadOnlyList<Preset> presets = Collect();
        // Null means there was nothing to export, so no file is written.
        return presets.Count == 0 ? null : PresetTransfer.Export(presets, appVersion);
    }

    public string ExportedSummary => Summary(PtzText.Get("Saved"), Collect());

    /// <summary>
    /// Reads and validates without applying anything, which is what the preview is for.
    /// </summary>
    public ImportPreview Preview(byte[] data)
    {
        // The overlay names are copied into a new set, so the UnionWith below leaves the overlay
        // source's own set untouched. Both kinds share this one set of names when deciding
        // renames.
        HashSet<string> installed = new(overlays?.InstalledNames ?? new HashSet<string>());
        installed.UnionWith(MovementPresets.InstalledNames(studio.Movements));

        var outcome = PresetTransfer.Validate(data, installed);
        // A preview that is not ready carries no presets, so applying it changes no presets.
        if (!outcome.IsReady)
            return new ImportPreview(false, "", System.Array.Empty<(string, string)>(),
                outcome.Problems.Select(p => PtzText.Get(PresetTransfer.Describe(p))).ToList(), System.Array.Empty<Preset>());

        return new ImportPreview(true,
            Summary(PtzText.Get("Ready to import"), outcome.Presets),
            outcome.Renamed, System.Array.Empty<string>(), outcome.Presets);
    }

    /// <summary>
    /// Applies a preview, and says plainly what happened to each preset, because one that
    /// could not be applied is skipped rather than failing the whole import.
    /// </summary>
    public ImportResult Apply(ImportPreview preview)
    {
        // The installed ids are read once, before any preset is applied, and the same set is
        // passed to every movement apply.
        ISet<string> movementIds = MovementPresets.InstalledIds(studio.Movements);

        var skipped = new List<string>();
        var movements = new List<Preset>();

        foreach (Preset preset in preview.Presets)
        {
            // Overlays cannot be applied without an overlay source, and presets of any other kind
            // are always skipped. Neither case stops the rest of the import.
            bool ok = preset.Kind switch
            {
                "movement" => MovementPresets.Apply(studio.Movements, preset, movementIds) is not null,
                "overlay" => overlays?.Apply(preset) ?? false,
                _ => false,
            };

            // Applied presets of both kinds are collected here; Summary counts them by Kind, so
            // the result reports overlays and movements separately.
            if (ok) movements.Add(preset);
            else skipped.Add(preset.Name);
        }

        // These run even when every preset was skipped.
        studio.SettingsChanged();
        studio.TriggerAutosave();

        return new ImportResult(Summary(PtzText.Get("Imported"), movements), skipped);
    }
}
