using PelvaLia.Core.Licensing;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.ViewModels.SettingsViews;

/// <summary>One module a Feature Pack switches on.</summary>
public sealed record ModuleInfo(string Id, string DisplayName, string Summary);

/// <summary>
/// What each Feature Pack adds, in display order.
/// </summary>
/// <remarks>
/// A pack lists all of the modules its key switches on.
///
/// <b>A module may live in more than one pack.</b> Commercial Break and Sponsor Manager
/// appear in both the Creators Pack and the Sports Pack lists.
/// <see cref="PacksOwning"/> is the reverse map <see cref="Resolver"/> uses.
/// </remarks>
public static class PackCatalog
{
    /// <summary>
    /// Builds a module row with its name and summary already localized. CreatorsModules and All are
    /// expression-bodied, so each read builds new arrays and looks the strings up again.
    /// </summary>
    private static ModuleInfo M(string id, string name, string summary)
        => new(id, L10n.Get(name), L10n.Get(summary));

    /// <summary>
    /// What each Creators Pack module does.
    /// </summary>
    public static IReadOnlyList<ModuleInfo> CreatorsModules => new[]
    {
        M("teleprompter", "Teleprompter Module",
            "A teleprompter that follows the speaker's voice, on the Mac and on every companion camera — with beamsplitter rig support."),
        M("stageDirection", "Stage Direction Module",
            "Every companion camera shows the presenter which camera is live, which is coming next, and how long they have."),
        M("remoteGuests", "Remote Guests Module",
            "Guests join from a browser link with no app to install, wait in a green room, and go on screen when you say so."),
        M("cameraPlacement", "Camera Placement Module",
            "Lay out where every camera sits and points, and the prompters tell the presenter which way to look for the next one."),
        M("creatorEffects", "Camera Effects Module",
            "Replace or blur the room behind you with no green screen, Color Pop, a title standing behind you, Punch In on your face, and freeze, shake and flash hits."),
        M("commercialBreak", "Commercial Break Module",
            "A break screen with your sponsors and the live picture in a corner, growing back to full screen when you return."),
        M("sponsorManager", "Sponsor Manager Module",
            "Sponsors with guaranteed exposures, rotated fairly across the break screen, the sponsor bug and the game cards, with a proof-of-play PDF for each sponsor."),
    };

    /// <summary>
    /// Returns owning pack ids in catalog order, with "movie" appended when the Creators Pack owns
    /// the module. For example, "commercialBreak" gives [creators, sports, movie]. An id no pack
    /// lists gives an empty list.
    /// </summary>
    public static IReadOnlyList<string> PacksOwning(string moduleId)
    {
        var owners = new List<string>();
        // Each call reads All, which rebuilds the whole catalog, so Resolver does this once for
        // every id it tests.
        foreach (var p in All)
            if (p.Modules.Any(m => m.Id == moduleId)) owners.Add(p.Id);

        // A Movie Pack installs Creators, so whatever the Creators Pack owns, the Movie Pack
        // owns as well.
        if (owners.Contains("creators") && !owners.Contains("movie")) owners.Add("movie");
        // The caller receives a new list on every call and may change it.
        return owners;
    }

    /// <summary>A <c>moduleOwned</c> test that counts a Movie Pack customer as a Creators owner.</summary>
    /// <remarks>
    /// A module counts as owned when it is unlocked itself or when any pack owning it is.
    /// </remarks>
    public static Func<string, bool> Resolver(Func<string, bool> unlocked) => id =>
    {
        // The module's own flag is checked first, so a module unlocked on its own needs no pack
        // lookup.
        if (unlocked(id)) return true;
        // The Movie Pack's unlock flag is "cinematic", not its pack id.
        return PacksOwning(id).Any(p => unlocked(p == "movie" ? "cinematic" : p));
    };

    /// <summary>
    /// Array order is display order. The ids here are what OwnsPack, PackUrl and PacksOwning
    /// compare against. Renaming "movie" or "creators" also needs the literals in PacksOwning and
    /// Resolver changed.
    /// </summary>
    public static IReadOnlyList<PackInfo> All => new[]
    {
        new PackInfo(
            "ministry",
            L10n.Get("Ministry Pack"),
            L10n.Get("Scripture and Bible overlays, spoken scripture callouts, the built-in Bibles, and the two-way SnapPresenter bridge."),
            "\uE82D",
            [
                M("ministry", "Ministry Module",
                    "Scripture and Bible overlays, spoken scripture callouts, the built-in Bibles, and the WordOnTap / WordOnTop link."),
                M("snapPresenter", "SnapPresenter Module",
                    "Two-way bridge with SnapPresenter so its scripture, titles, and slides drive your program output."),
                // Only in the Ministry Pack.
                M("musicAwareness", "Music Awareness Module",
                    "Cameras cut with the worship band: shots held for a natural number of beats, quicker when the song lifts, landing just ahead of the beat."),
            ]),

        new PackInfo(
            "creators",
            L10n.Get("Creators Pack"),
            L10n.Get("A teleprompter that follows the speaker's voice on the Mac and on every companion camera, and stage direction on every companion screen."),
            "\uE8E4",
            CreatorsModules),

        new PackInfo(
            "movie",
            L10n.Get("Movie Pack"),
            L10n.Get("Slate and timecode, the take log and script supervisor report, on-set monitoring, and dailies an editor can open already synced."),
            "\uE714",
            [
                M("takeReview", "Compare Takes Module", "Play two takes against each other and pick the one that works."),
                M("isoRecording", "ISO Recording Module", "Record every camera as its own file, in ProRes, alongside the program."),
                M("colorCorrection", "Color Correction Module", "Match cameras to each other: brightness, temperature, tint, saturation, gamma and white balance, per camera."),
                M("cinematicMotion", "Cinematic Motion Module",
                    "Saved camera moves with a pre-roll, so a move is already running when the cut lands — plus Camera Shake, the handheld jostle of an action scene."),
            ]),

        new PackInfo(
            "sports",
            L10n.Get("Sports Pack"),
            L10n.Get("Instant replay from every camera, a live scoreboard read from the venue's own board or scoring machine, player graphics from your rosters, and sponsor breaks."),
            "\uE7C8",
            [
                M("sportsReplay", "Instant Replay Module",
                    "Every camera's last minute, always ready: replay the play from any angle, in slow motion, and play any replay again later."),
                M("sportsScoreboard", "Live Scoreboard Module",
                    "A scorebug in your team colors, fed live by the fencing scoring machine, the venue's scoreboard or your own scoring, with the touch lamps lit as they light."),
                // The same two modules the Creators Pack carries.
                M("commercialBreak", "Commercial Break Module",
                    "A break screen with your sponsors and the live picture in a corner, growing back to full screen when you return."),
                M("sponsorManager", "Sponsor Manager Module",
                    "Sponsors with guaranteed exposures, rotated fairly across the break screen, the sponsor bug and the game cards, with a proof-of-play PDF for each sponsor."),
            ]),
    };
}

/// <summary>
/// ModulesLine is the pack's module display names joined with " · ", in catalog order.
/// </summary>
public sealed record PackRow(PackInfo Pack, bool Owned, Uri BuyUrl, string ModulesLine);

/// <summary>
/// View-model for Settings › Feature Packs. The screen also says what a pack adds, so a
/// caller still choosing before buying understands what each option does.
/// </summary>
public sealed class FeaturePacksViewModel
{
    private readonly LicenseService _license;
    public FeaturePacksViewModel(LicenseService license) => _license = license;

    public Uri TermsUrl { get; } = new("https://vendor.example/terms");
    public Uri PrivacyUrl { get; } = new("https://vendor.example/privacy");

    public string SectionTitle => L10n.Get("Feature Packs");
    public string Caption => L10n.Get("PelvaLia covers live production on its own. A pack adds a set of tools on top of your subscription — take the ones that match the work you do.");
    public string ActiveText => L10n.Get("Active");
    public string BuyText => L10n.Get("Buy");

    /// <param name="suggestedPack">
    /// A pack id to move to the top while it is unowned — handed in by the screen that knows
    /// why the user came here. A pack already owned stays where the catalog puts it:
    /// pulling an owned pack to the top would imply a buy is still waiting.
    /// </param>
    public IReadOnlyList<PackRow> Rows(string? suggestedPack = null)
    {
        // Owned is read from the license once per call. After a key is entered, Rows must be
        // called again to pick it up.
        var rows = PackCatalog.All.Select(p => new PackRow(
            p,
            _license.OwnsPack(p.Id),
            LicenseConstants.PackUrl(p.Id),
            string.Join(" · ", p.Modules.Select(m => m.DisplayName)))).ToList();
        // The suggestion only reorders; no row is ever added or dropped.
        if (suggestedPack is not null)
        {
            // Nothing moves when the id is unknown or the pack is already owned. For example, an
            // unowned "sports" gives sports, ministry, creators, movie. The other rows keep their
            // relative order.
            var hit = rows.FirstOrDefault(r => r.Pack.Id == suggestedPack && !r.Owned);
            if (hit is not null) { rows.Remove(hit); rows.Insert(0, hit); }
        }
        return rows;
    }

    /// <summary>
    /// Counts only packs in the catalog. It asks the license again on every read.
    /// </summary>
    public int OwnedCount => PackCatalog.All.Count(p => _license.OwnsPack(p.Id));
    public bool IsOwned(string packId) => _license.OwnsPack(packId);
    public Uri StoreUrl => LicenseConstants.StoreUrl;

    public string FooterText => L10n.Get(
        "Packs are bought on vendor.example. Paste the license key you receive by email into Settings › License to turn a pack on.");
}
