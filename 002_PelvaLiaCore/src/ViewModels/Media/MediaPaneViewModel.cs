using System.Globalization;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Media;
using PelvaLia.Core.Platform;
using PelvaLia.Core.Settings;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.Media;

/// <summary>
/// Viewing and managing the library — the studio's collection of resting media (STU-115): captures, imports, archives,
/// deletes and restores, and putting the library's contents on the program through the studio.
/// </summary>
public sealed class MediaPaneViewModel
{
    private readonly Studio _studio;
    private readonly Func<bool> _isMore;

    /// <summary>Builds the pane's model. `isMore` reports whether the pane is in the narrower more-features mode; tests pass
    /// a fixed value rather than touching the shell singleton.</summary>
    /// <param name="studio">The studio.</param>
    /// <param name="isMore">Whether the pane is in more-features mode.</param>
    public MediaPaneViewModel(Studio studio, Func<bool>? isMore = null)
    {
        _studio = studio;
        // With no delegate the pane always reports more-features mode.
        _isMore = isMore ?? (() => true);
        // The library is reloaded on construction, so a storage folder changed elsewhere shows up
        // when the pane opens.
        _studio.Media.ReloadIfFolderChanged();
    }

    /// <summary>The library being browsed.</summary>
    public MediaLibrary Library => _studio.Media; // computed — never a copy (STU-195 lesson)

    private AppSettings S => _studio.Settings;

    /// <summary>Whether the pane is in its roomier more-features layout.</summary>
    public bool IsMore => _isMore();

    /// <summary>The item singled out for editing and deletion — not the output item.</summary>
    public Guid? SelectedId { get; set; }

    /// <summary>The filter applied to the grid.</summary>
    public MediaCategory Category { get; set; }

    /// <summary>Whether the grid shows the whole library rather than the recent cut-off (STU-365).</summary>
    public bool LibraryShowsAll { get; set; }

    /// <summary>Whether the capture drawer's today's-recents list is fully expanded — a drawer state, not the library-wide
    /// <see cref="LibraryShowsAll"/>.</summary>
    public bool RecentsExpanded { get; set; }

    /// <summary>The restore copy of the last delete (a temp file), so it can be put back (STU-233).</summary>
    public string? LastDeletedTempPath { get; private set; }

    /// <summary>Every asset, in work order.</summary>
    public IReadOnlyList<MediaItem> Items => Library.Items;

    /// <summary>The category filter's choices — everything, then each kind.</summary>
    public static readonly IReadOnlyList<MediaCategory> Categories = new[]
    {
        MediaCategory.All,
        MediaCategory.Snapshots,
        MediaCategory.Images,
        MediaCategory.Videos,
    };

    /// <summary>The item singled out for editing and deletion, if it still exists.</summary>
    public MediaItem? Selected => SelectedId is { } id ? Library.Find(id) : null;

    /// <summary>The asset on program right now, if any.</summary>
    public MediaItem? Live => _studio.MediaOnProgram;

    /// <summary>An item's fixed library number — Media File #N — if it has one.</summary>
    public int? Number(MediaItem item) => Library.Number(item.Id);

    /// <summary>A category's display name.</summary>
    public static string CategoryLabel(MediaCategory c) =>
        L10n.Get(c switch
        {
            MediaCategory.Snapshots => "Snapshots",
            MediaCategory.Images => "Images",
            MediaCategory.Videos => "Videos",
            _ => "All",
        });

    /// <summary>A category's accent colour, hex.</summary>
    public static string CategoryTint(MediaCategory c) =>
        c switch
        {
            MediaCategory.Snapshots => "#0A84FF",
            MediaCategory.Images => "#30D158",
            MediaCategory.Videos => "#FF9F0A",
            _ => "#BF5AF2",
        };

    /// <summary>How many items a category takes in.</summary>
    public int Count(MediaCategory c) => Items.Count(i => i.Matches(c));

    /// <summary>The category button's tooltip: what it shows, and how many there are.</summary>
    public string CategoryHelp(MediaCategory c)
    {
        var n = Count(c);
        // Only a count of exactly 1 drops the plural "s". Zero reads "0 items".
        return L10n.Get("%@ — %lld item%@", CategoryLabel(c), n, n == 1 ? string.Empty : "s");
    }

    /// <summary>Steps through <see cref="Categories"/> — the filter button's click.</summary>
    public void CycleFilter()
    {
        var list = Categories.ToList();
        // A Category that is not in the list gives IndexOf −1 and lands on All. After Videos the
        // cycle wraps back to All.
        Category = list[(list.IndexOf(Category) + 1) % list.Count];
    }

    /// <summary>The library's one-line tally, in the current language.</summary>
    public string LibrarySummary
    {
        get
        {
            var videos = Count(MediaCategory.Videos);
            // One video uses its own singular string rather than a plural suffix.
            return videos == 1
                ? L10n.Get("%lld items · 1 video", Items.Count)
                : L10n.Get("%lld items · %lld videos", Items.Count, videos);
        }
    }

    /// <summary>How many days count as recent — never below 1.</summary>
    public int RecentDays => Math.Max(1, S.MediaLibraryRecentDays);

    /// <summary>The recency choice's label: singular for a day, plural from two.</summary>
    public static string DaysLabel(int days) =>
        days == 1 ? L10n.Get("Last Day") : L10n.Get("Last %lld Days", days);

    /// <summary>The recency menu's current choice.</summary>
    public string RecentDaysLabel => DaysLabel(RecentDays);

    /// <summary>The menu's choices, always including the current value so it can never show a blank.</summary>
    public IReadOnlyList<int> RecentDayChoices
    {
        get
        {
            // The current value is added before Distinct and Order, so a stored 10 appears between
            // 7 and 14, and a standard value is not listed twice.
            var standard = new[] { 1, 3, 7, 14, 30, 90, RecentDays };
            return standard.Distinct().Order().ToList();
        }
    }

    /// <summary>Switch how many days count as recent.</summary>
    public void SetRecentDays(int days)
    {
        // RecentDays clamps on read as well, so a stored value below 1 still shows as 1.
        S.MediaLibraryRecentDays = Math.Max(1, days);
        // Every settings write here is followed by this call.
        _studio.SettingsChanged();
    }

    /// <summary>The oldest an item may be and still count as recent — the local calendar day that is
    /// <see cref="RecentDays"/> back from today, turned into UTC.</summary>
    public DateTime RecentCutoffUtc
    {
        get
        {
            // The window starts at local midnight RecentDays days before today, so it covers today
            // plus that many whole days. With RecentDays 1 and a local time of Tuesday 15:00, the
            // cutoff is Monday 00:00 local, turned into UTC.
            var localNow = _studio.Clock.UtcNow.ToLocalTime();
            var localStart = localNow.Date.AddDays(-RecentDays);
            return localStart.ToUniversalTime();
        }
    }

    /// <summary>The items shown, narrowed by the category filter, in work order.</summary>
    private IReadOnlyList<MediaItem> Filtered => Items.Where(i => i.Matches(Category)).ToList();

    /// <summary>The filtered items in display order: added order, or reversed when <see cref="NewestFirst"/> is on — a view
    /// control only, the library's own levels (STU-195) keep their numbers.</summary>
    public IReadOnlyList<MediaItem> Ordered => S.MediaLibraryNewestFirst ? Filtered.Reverse().ToList() : Filtered;

    /// <summary>The items the grid shows right now — just the recent ones, or all of <see cref="Ordered"/> once
    /// <see cref="LibraryShowsAll"/> is on. Empty just means nothing has been added in the last <see cref="RecentDays"/> days,
    /// not that the library is empty.</summary>
    public IReadOnlyList<MediaItem> LibraryItems
    {
        get
        {
            // Showing all skips the cutoff entirely, including items whose DateAdded is in the
            // future.
            if (LibraryShowsAll) return Ordered;
            var cutoff = RecentCutoffUtc;
            // DateTime comparison ignores Kind, so this only works because both the cutoff and
            // DateAdded hold UTC.
            return Ordered.Where(i => i.DateAdded >= cutoff).ToList();
        }
    }

    /// <summary>Filtered items older than <see cref="RecentDays"/> — what <see cref="LibraryShowsAll"/> reveals.</summary>
    public int OlderCount { get { var cutoff = RecentCutoffUtc; return Filtered.Count(i => i.DateAdded < cutoff); } }

    /// <summary>Empty-state copy that follows <see cref="RecentDays"/>.</summary>
    public string NothingRecentText => RecentDays == 1
        ? L10n.Get("Nothing added in the last day")
        : L10n.Get("Nothing added in the last %lld days", RecentDays);

    /// <summary>The grid's disclosure control's title — reveals everything, or hides it again.</summary>
    public string MoreTitle => LibraryShowsAll
        ? L10n.Get("Show Less")
        : L10n.Get("%lld More", OlderCount);

    /// <summary>Its tooltip, in terms of <see cref="RecentDays"/>.</summary>
    public string MoreHelp => LibraryShowsAll
        ? L10n.Get("Show only items added in the %@", RecentDaysLabel.ToLowerInvariant())
        : L10n.Get("Show items added before the %@", RecentDaysLabel.ToLowerInvariant());

    /// <summary>How big each thumbnail tile shows.</summary>
    public MediaLibraryTileSize TileSize => S.MediaLibraryTileSize;

    /// <summary>A tile size's display name.</summary>
    public static string TileLabel(MediaLibraryTileSize t) =>
        L10n.Get(t switch
        {
            MediaLibraryTileSize.Medium => "Medium",
            MediaLibraryTileSize.Large => "Large",
            MediaLibraryTileSize.ExtraLarge => "Extra Large",
            _ => "Small",
        });

    /// <summary>A tile size's multiplier over <see cref="MediaLibraryTileSize.Small"/>.</summary>
    public static double TileScale(MediaLibraryTileSize t) => t switch
    {
        MediaLibraryTileSize.Medium => 1.4,
        MediaLibraryTileSize.Large => 2.0,
        MediaLibraryTileSize.ExtraLarge => 3.2,
        _ => 1.0,
    };

    /// <summary>Whether <see cref="Shrink"/> has anywhere to go.</summary>
    public bool CanShrink => TileSize > MediaLibraryTileSize.Small;

    /// <summary>Whether <see cref="Grow"/> has anywhere to go and enough columns to keep reducing (STU-232).</summary>
    public bool CanGrow(double width) => TileSize < MediaLibraryTileSize.ExtraLarge && Columns(width) > 1;

    public void Shrink()
    {
        if (!CanShrink) return;
        // Stepping by one relies on the tile sizes being consecutive enum values.
        S.MediaLibraryTileSize = TileSize - 1;
        _studio.SettingsChanged();
    }

    public void Grow()
    {
        // Grow takes no width, so only the upper size bound is enforced here. The column condition
        // is only in CanGrow.
        if (TileSize >= MediaLibraryTileSize.ExtraLarge) return;
        S.MediaLibraryTileSize = TileSize + 1;
        _studio.SettingsChanged();
    }

    /// <summary>How many thumbnails fit to a row at this width and size. Width divides by what the grid's
    /// 90-unit floor would fit at Small, so a larger tile settles for fewer columns (STU-191).</summary>
    public int Columns(double width)
    {
        var baseline = Math.Max(4, (int)(width / 90.0));
        var columns = baseline;
        // Width is split into 90-unit slots at Small, but never fewer than four, so a zero,
        // negative or very narrow width still counts as four. Each larger size up to TileSize must
        // drop at least one column below the previous size and never goes below one. At width 720
        // (baseline 8), Medium gives min(7, round(8/1.4)=6) = 6, Large gives min(5, 4) = 4, and
        // ExtraLarge gives min(3, round(2.5)=2) = 2.
        var sizes = Enum.GetValues<MediaLibraryTileSize>().Skip(1);
        foreach (var t in sizes)
        {
            // Sizes above the current one have no effect, so the loop stops at the first of them.
            if (t > TileSize) break;
            var uniform = (int)Math.Round(baseline / TileScale(t));
            columns = Math.Max(1, Math.Min(columns - 1, uniform));
        }
        return columns;
    }

    /// <summary>Whether the library lists its assets latest-added first — a display control only; this flips what the grid
    /// shows without renumbering or touching the stored order (STU-195).</summary>
    public bool NewestFirst => S.MediaLibraryNewestFirst;

    /// <summary>That control's title names the <em>current</em> order (the order toolbar-menu convention).</summary>
    public string OrderTitle => NewestFirst ? L10n.Get("Newest First") : L10n.Get("Oldest First");

    /// <summary>Its tooltip names the current order and the state a click switches to.</summary>
    public string OrderHelp => NewestFirst
        ? L10n.Get("Showing the last-added item first — click to show the first-added first")
        : L10n.Get("Showing the first-added item first — click to show the last-added first");

    /// <summary>Flips <see cref="NewestFirst"/>.</summary>
    public void ToggleOrder()
    {
        S.MediaLibraryNewestFirst = !S.MediaLibraryNewestFirst;
        _studio.SettingsChanged();
    }

    /// <summary>True while anything — a still the program is showing, or a video clip (STU-231) — is on the program.</summary>
    public bool IsAnythingLive => _studio.MediaOnProgramId is not null;

    /// <summary>The take-live control, in media-pane terms: with something live it always takes THAT off — never behind a
    /// broken toggle on whatever row happens to be selected, which showed "Nothing selected" while a still was on air — and
    /// otherwise it needs a selection to put live.</summary>
    public bool TakeLiveEnabled => SelectedId is not null || IsAnythingLive;

    public string TakeLiveTitle => IsAnythingLive ? L10n.Get("Stop Live") : L10n.Get("Take Live");

    public string TakeLiveHelp => IsAnythingLive
        ? L10n.Get("Take the media item off the program")
        : L10n.Get("Put the selected media item on the program");

    /// <summary>The one-line read-out above a media row — what is live right now — plain, in the control's own dim.</summary>
    public string ProgramSummary
    {
        get
        {
            var live = Live;
            if (live is null) return L10n.Get("Nothing from Media on the program");

            // Without a number the "#N · " prefix is left out completely.
            var number = Number(live) is { } n ? $"#{n} · " : string.Empty;
            return L10n.Get("Live · %@%@", number, live.Name);
        }
    }

    /// <summary>The live item's hover text, in the current language (STU-361): library number and name only — never the
    /// source path.</summary>
    public string LiveCaption(MediaItem live) =>
        L10n.Get("Media file #%lld · %@", Number(live) ?? 0, live.Name);

    /// <summary>Puts the selected asset on program, or takes a live asset off — video clips included (STU-231).</summary>
    public void TakeLive()
    {
        // While anything is live this only ever clears, whatever is selected. When nothing is
        // live, the toggle can only put the item on.
        if (IsAnythingLive)
        {
            _studio.ClearMediaOnProgram();
            return;
        }
        // A selected id whose item has since gone gives null here, so nothing happens.
        if (Selected is { } selected)
            _studio.ToggleMediaOnProgram(selected.Id);
    }

    /// <summary>The selected state of a row: whether <paramref name="id"/> is the asset on program right now (STU-231).</summary>
    public bool IsLive(Guid id) => _studio.MediaOnProgramId is { } live && live == id;

    /// <summary>Toggles a specific asset's program state — the row's Live button.</summary>
    public void ToggleLive(Guid id) => _studio.ToggleMediaOnProgram(id);

    /// <summary>Restarts a video's live playback from its trim start (STU-231).</summary>
    public void RestartVideo(Guid id) => _studio.RestartMediaVideo(id);

    /// <summary>What the editing block is showing right now: the selected file's name, plainly.</summary>
    public string SelectedSummary => Selected?.Name ?? L10n.Get("Nothing selected");

    /// <summary>An item's kind description — "Snapshot", "PNG Image", "JPEG Image".</summary>
    public string KindText(MediaItem item) => L10n.Get(item.KindLabel);

    /// <summary>Where an item came from — rewrites the stored label's English prefix in the current language (STU-341).</summary>
    public static string SourceText(MediaItem item)
    {
        var (prefix, detail) = item.Source();
        return detail is null ? L10n.Get(prefix) : L10n.Get(prefix) + ": " + detail;
    }

    /// <summary>When an item was taken in, in the local date-and-time style.</summary>
    public static string AddedText(MediaItem item) =>
        item.DateAdded.ToLocalTime().ToString("MMM d, yyyy, h:mm:ss tt", CultureInfo.CurrentCulture);

    /// <summary>A time in seconds, trimmed of needless digits, e.g. "5.5 s".</summary>
    public static string FormatSeconds(double seconds) =>
        Math.Round(seconds, 2).ToString("0.##", CultureInfo.CurrentCulture) + " s";

    /// <summary>The start-time button's current value — where playback begins, or "Beginning" when there's no trim.</summary>
    public static string TrimStartText(MediaItem item) => item.VideoStartTime is { } s ? FormatSeconds(s) : L10n.Get("Beginning");

    /// <summary>The end-time button's current value — where playback stops, or "Natural end" when there's no trim.</summary>
    public static string TrimEndText(MediaItem item) => item.VideoEndTime is { } s ? FormatSeconds(s) : L10n.Get("Natural end");

    /// <summary>Saves a start or end trim the user typed into the matching Trim button's alert — blank clears it back to
    /// that end's natural default, anything else parses as a locale-tolerant number of seconds.</summary>
    public bool SetTrim(Guid id, bool start, string? text)
    {
        // Null, empty or all-whitespace text clears this end's trim instead of being rejected.
        if (string.IsNullOrWhiteSpace(text))
        {
            Library.SetTrim(id, start, null);
            return true;
        }
        // The current culture is tried first, then the invariant one. In a comma-decimal locale
        // "5,5" parses on the first try. "5.5" fails there, because Float allows no group
        // separators, and then parses as 5.5 on the second try.
        if (!double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out var value)
            && !double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            return false;
        // The invariant parse accepts "NaN" and "Infinity", so the finite check is needed as well
        // as the sign check. A false return leaves the trim unchanged.
        if (value < 0 || !double.IsFinite(value)) return false;
        Library.SetTrim(id, start, value);
        return true;
    }

    public static string TimecodePrompt(bool start) =>
        L10n.Get("Enter time in seconds (e.g. 5.5), or leave blank to use %@.", start ? "beginning" : "natural end");

    /// <summary>Items taken in today, newest first — the capture drawer's current glance (STU-233). "Today" is the local
    /// calendar day, matching what's shown in <see cref="AddedText"/>.</summary>
    public IReadOnlyList<MediaItem> TodaysRecents
    {
        get
        {
            var today = _studio.Clock.UtcNow.ToLocalTime().Date;
            // Both sides are local calendar dates, matching AddedText, so an item added just after
            // local midnight counts as today even when UTC is still on the previous day.
            return Items.Where(i => i.DateAdded.ToLocalTime().Date == today)
                .OrderByDescending(i => i.DateAdded)
                .ToList();
        }
    }

    /// <summary>The rows of today's-recents list to actually render right now — all of <see cref="TodaysRecents"/> only once
    /// <see cref="RecentsExpanded"/> is on (STU-233).</summary>
    public IReadOnlyList<MediaItem> VisibleRecents => RecentsExpanded ? TodaysRecents : TodaysRecents.Take(4).ToList();

    /// <summary>A quiet one-line read-out for the today's-recents disclosure's header, visible while collapsed too.</summary>
    public string RecentsSummary
    {
        get
        {
            var n = TodaysRecents.Count;
            return n == 0 ? L10n.Get("Nothing yet today") : L10n.Get("%lld today", n);
        }
    }

    /// <summary>"+N more" while collapsed (hiding everything past the first four), "Show less" once expanded (STU-233).</summary>
    public string RecentsToggleTitle => RecentsExpanded ? L10n.Get("Show less") : L10n.Get("+%lld more", TodaysRecents.Count - 4);

    /// <summary>The capture drawer's tagline — the one extra capture action only offered in more-features mode (STU-233).</summary>
    public string CaptureSubtitle => IsMore ? L10n.Get("Grab the program or bring in files") : L10n.Get("Grab the program");

    /// <summary>The capture drawer's formats line (STU-232/233) — the more-features mode also lists the file kinds Add
    /// brings in.</summary>
    public string CaptureNote => IsMore
        ? L10n.Get("Snapshot saves the program output as a still. Add takes PNG, JPEG, HEIC, GIF, TIFF, BMP, MP4, MOV, M4V, AVI, MKV and WebM.")
        : L10n.Get("Snapshot saves the program output as a still.");

    /// <summary>The capture drawer's status line — a capture in progress, or how many items the library holds.</summary>
    public string CaptureSummary(bool capturing) => capturing
        ? L10n.Get("Capturing…")
        : L10n.Get("%lld items in Media", Items.Count);

    /// <summary>Where captured snapshots are saved.</summary>
    public string StillsFolder => S.StillsDirectory;

    /// <summary>Whether the storage folder has anything in it yet (STU-233) — hidden entries aside.</summary>
    public bool StillsFolderHasContent
    {
        get
        {
            var dir = S.StillsDirectory;
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) return false;
            // Names starting with '.' are ignored. A folder that vanishes after the Exists check
            // throws DirectoryNotFoundException, which is an IOException and so also counts as
            // empty.
            try { return Directory.EnumerateFileSystemEntries(dir).Any(e => !Path.GetFileName(e).StartsWith('.')); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
        }
    }

    /// <summary>Whether the capture can run now — it needs the studio's snapshot hook.</summary>
    public bool CanCapture => _studio.CaptureProgramSnapshotHook is not null;

    /// <summary>Captures the program output, adds the asset and selects it.</summary>
    public bool Capture()
    {
        // A null item means no asset was added, and the selection stays where it was.
        var item = _studio.CaptureProgramToMedia();
        if (item is null) return false;
        SelectedId = item.Id;
        return true;
    }

    /// <summary>Imports the paths that resolve to a recognised still or clip (STU-115) and selects the first added.</summary>
    public int Import(IEnumerable<string> paths)
    {
        var added = Library.AddFiles(paths);
        // Selection only moves when at least one file was added.
        if (added.Count > 0) SelectedId = added[0].Id;
        return added.Count;
    }

    /// <summary>The inline archive card's summary line — which item it will copy, in plain words.</summary>
    public string ArchiveSummary => L10n.Get("To Media Archive · %@", Selected?.Name ?? L10n.Get("none selected"));

    /// <summary>The caption under an empty destination line.</summary>
    public string ArchiveNote => string.IsNullOrWhiteSpace(S.RecordingDirectory)
        ? L10n.Get("Set a recording folder first — the archive goes in a Media Archive folder inside it.")
        : L10n.Get("Pick the items to copy; the selected item starts ticked.");

    /// <summary>The destination preview under the caption — the Media Archive folder inside the recording folder, or null
    /// while none has been set.</summary>
    public string? ArchiveFolder => string.IsNullOrWhiteSpace(S.RecordingDirectory) ? null : Path.Combine(S.RecordingDirectory, "Media Archive");

    /// <summary>Copies the chosen assets (by id) into <paramref name="destination"/>. Returns how many were copied.</summary>
    public int Archive(IEnumerable<Guid> ids, string destination)
    {
        // This does nothing if the folder already exists, and it creates any missing parent
        // folders.
        Directory.CreateDirectory(destination);
        var copied = 0;
        foreach (var id in ids)
        {
            // Unknown ids and items whose file is missing are skipped without counting.
            if (Library.Find(id) is not { FileExists: true } item) continue;
            var safe = NetworkFilename.Sanitized(item.Name, Path.GetFileName(item.FilePath));
            // The source file's extension is added when the cleaned name has none.
            if (!Path.HasExtension(safe)) safe += Path.GetExtension(item.FilePath);
            var dest = Path.Combine(destination, safe);
            // Name clashes get numbered from the clean name each time, so "Clip.mov" becomes "Clip
            // 2.mov", then "Clip 3.mov", and never "Clip 2 3.mov". A duplicate id in ids is copied
            // again under the next free number.
            var n = 2;
            while (File.Exists(dest))
            {
                dest = Path.Combine(destination, $"{Path.GetFileNameWithoutExtension(safe)} {n}{Path.GetExtension(safe)}");
                n++;
            }
            // Without overwrite, a file that appears after the existence check throws. The failure
            // is logged, it is not counted, and the loop moves on to the next id.
            try { File.Copy(item.FilePath, dest); copied++; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                _studio.Log.Warn("Media", "Archive copy failed: " + e.Message);
            }
        }
        return copied;
    }

    /// <summary>Whether a restore copy of the last delete is on hand.</summary>
    public bool CanRestore => LastDeletedTempPath is not null;

    /// <summary>A plain word for the Restore menu item.</summary>
    public string RestoreSummary => CanRestore
        ? L10n.Get("The last delete can be restored")
        : L10n.Get("Nothing to restore");

    /// <summary>Deletes the item through the studio, keeping a restore copy of its file (STU-233).</summary>
    public void Delete(Guid id)
    {
        if (Library.Find(id) is not { } item) return;

        // There is one restore path per item id, and it keeps the item's extension. Deleting the
        // same id again replaces the copy at this path.
        string? backup = Path.Combine(Path.GetTempPath(), "PelvaLia_restore_" + item.Id.ToString().ToUpperInvariant() + Path.GetExtension(item.FilePath));
        // If the copy fails, the delete still goes ahead, only without a restore copy.
        try { File.Copy(item.FilePath, backup, overwrite: true); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { backup = null; }
        // Only the latest delete can be restored, so the previous copy is removed. It is skipped
        // when it is the same path, so the copy just written is not deleted.
        if (LastDeletedTempPath is { } old && old != backup) TryDelete(old);
        LastDeletedTempPath = backup;

        // The copy has to come before this call, because the file may be gone afterwards.
        _studio.DeleteMedia(id);
        // Selection falls to the first remaining item, or to null once the library is empty.
        if (SelectedId == id) SelectedId = Items.FirstOrDefault()?.Id;
    }

    /// <summary>Puts the last-deleted item back from its restore copy — the explicit Restore menu item.</summary>
    public void Restore()
    {
        // A missing temp file also clears the restore state, so CanRestore stops reporting a
        // restore that cannot happen.
        if (LastDeletedTempPath is not { } path || !File.Exists(path)) { LastDeletedTempPath = null; return; }
        // The restored file is taken in as a new addition.
        var item = Library.AddFile(path);
        if (item is not null) SelectedId = item.Id;
        // The temp copy is removed even if AddFile returned null, so a failed restore cannot be
        // retried.
        TryDelete(path);
        LastDeletedTempPath = null;
    }

    /// <summary>
    /// IO and permission failures are swallowed, and the file is left where it is.
    /// </summary>
    private static void TryDelete(string path) { try { File.Delete(path); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { } }
}
