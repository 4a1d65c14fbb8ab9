namespace PelvaLia.Core.Sports;

using System.Globalization;
using System.IO;
using PelvaLia.Core.Localization;

/// <summary>What is wrong with a replay.</summary>
public enum ReplayProblemKind
{
    /// <summary>Instant replay is switched off.</summary>
    ReplayOff,

    /// <summary>The Replay capability is not unlocked.</summary>
    PackLocked,

    /// <summary>Photo Finish or Freeze Spotlight has the program and must
    /// release it first.</summary>
    HeldFrameOnProgram,

    /// <summary>No camera is connected at all.</summary>
    NoCameras,

    /// <summary>Cameras are connected but none has sent video to the buffer yet.</summary>
    NothingBufferedYet,

    /// <summary>The buffer would not take any camera: for memory, or because
    /// no video encoder could be started.</summary>
    CamerasRefused,

    /// <summary>No replay has been saved yet.</summary>
    NoReplaySaved,

    /// <summary>The play is older than the buffer reaches.</summary>
    StretchGone,

    /// <summary>Part of the play had already left the buffer, so the replay
    /// starts late.</summary>
    StretchCut,

    /// <summary>The camera has no video for the play.</summary>
    NoVideoInStretch,

    /// <summary>The camera on program is not buffered, so the replay is from
    /// another camera.</summary>
    ProgramCameraNotBuffered,

    /// <summary>The replays folder is missing.</summary>
    FolderMissing,

    /// <summary>The replays folder cannot be written to.</summary>
    FolderNotWritable,

    /// <summary>The disk holding the replays folder is full.</summary>
    DiskFull,

    /// <summary>The replay could not be written. <c>Detail</c> is what the
    /// writer said.</summary>
    ExportFailed,

    /// <summary>A replay file is no longer where the record said — moved, or
    /// deleted.</summary>
    FileMissing,

    /// <summary>Anything else, said as text.</summary>
    Other
}

/// <summary>What is wrong with a replay, in terms a person can act on: a
/// headline, a message and, where there is one, a fix.</summary>
public sealed record ReplayProblem(ReplayProblemKind Kind)
{
    /// <summary>
    /// The fields below are payload. Each factory sets only the ones its kind's Message and Fix
    /// read, and the rest keep their zero, empty or null defaults. Count is cast to long for the
    /// %lld placeholder.
    /// </summary>
    public int Count { get; init; }
    /// <summary>
    /// Names are joined with ", " into the CamerasRefused message, so an empty list shows as "()".
    /// </summary>
    public IReadOnlyList<string> Names { get; init; } = Array.Empty<string>();
    public bool Memory { get; init; }
    /// <summary>
    /// Seconds is the part lost from a StretchCut, shown to one decimal in the invariant culture,
    /// so 2.35 prints as "2.4" whatever the locale.
    /// </summary>
    public double Seconds { get; init; }
    /// <summary>
    /// BufferSeconds is truncated to whole seconds by the cast to long, so 29.9 shows as 29.
    /// </summary>
    public double BufferSeconds { get; init; }
    public string Camera { get; init; } = "";
    /// <summary>
    /// Alternative decides both the wording of NoVideoInStretch and whether it offers a fix at all.
    /// When it is null there is nothing to press.
    /// </summary>
    public ReplayCameraChoice? Alternative { get; init; }
    public string Program { get; init; } = "";
    public string Used { get; init; } = "";
    /// <summary>
    /// Path is a folder for the folder kinds and ExportFailed, but a file for FileMissing. For
    /// FileMissing the message shows only the file name, and the fix opens the file's directory.
    /// </summary>
    public string Path { get; init; } = "";
    /// <summary>
    /// This holds zero when Export was given no figure and ReplayFolderCheck.FreeBytes returned
    /// null. The message then shows "0 bytes" free.
    /// </summary>
    public long FreeBytes { get; init; }
    public string Detail { get; init; } = "";
    /// <summary>The text of a problem of kind Other.</summary>
    public string Text { get; init; } = "";

    /// <summary>Said when Instant Replay is off.</summary>
    public static readonly ReplayProblem ReplayOff = new(ReplayProblemKind.ReplayOff);

    /// <summary>Said when the Sports Pack is not unlocked.</summary>
    public static readonly ReplayProblem PackLocked = new(ReplayProblemKind.PackLocked);

    /// <summary>Said when no camera is connected.</summary>
    public static readonly ReplayProblem NoCameras = new(ReplayProblemKind.NoCameras);

    /// <summary>Said when a held frame is on program.</summary>
    public static readonly ReplayProblem HeldFrameOnProgram = new(ReplayProblemKind.HeldFrameOnProgram);

    /// <summary>Said when no replay has been saved yet.</summary>
    public static readonly ReplayProblem NoReplaySaved = new(ReplayProblemKind.NoReplaySaved);

    /// <summary>Said when no camera has sent video to the buffer yet.</summary>
    public static ReplayProblem NothingBufferedYet(int cameraCount) =>
        new(ReplayProblemKind.NothingBufferedYet) { Count = cameraCount };

    /// <summary>Said when the buffer took none of the cameras, for memory
    /// (<paramref name="memory"/>) or for want of an encoder.</summary>
    public static ReplayProblem CamerasRefused(IReadOnlyList<string> names, bool memory) =>
        new(ReplayProblemKind.CamerasRefused) { Names = names, Memory = memory };

    /// <summary>Said when the play has left the buffer altogether.</summary>
    public static ReplayProblem StretchGone(double bufferSeconds) =>
        new(ReplayProblemKind.StretchGone) { BufferSeconds = bufferSeconds };

    /// <summary>Said when part of the play is already gone.</summary>
    public static ReplayProblem StretchCut(double lostSeconds, double bufferSeconds) =>
        new(ReplayProblemKind.StretchCut) { Seconds = lostSeconds, BufferSeconds = bufferSeconds };

    /// <summary>Said when the camera has nothing for the play; <paramref name="alternative"/>
    /// is another camera that has it, if any.</summary>
    public static ReplayProblem NoVideoInStretch(string camera, ReplayCameraChoice? alternative) =>
        new(ReplayProblemKind.NoVideoInStretch) { Camera = camera, Alternative = alternative };

    /// <summary>Said when the replay is from another camera than the one on program.</summary>
    public static ReplayProblem ProgramCameraNotBuffered(string program, string used) =>
        new(ReplayProblemKind.ProgramCameraNotBuffered) { Program = program, Used = used };

    /// <summary>Said when the replays folder is missing.</summary>
    public static ReplayProblem FolderMissing(string path) =>
        new(ReplayProblemKind.FolderMissing) { Path = path };
    /// <summary>Said when the replays folder cannot be written to.</summary>
    public static ReplayProblem FolderNotWritable(string path) =>
        new(ReplayProblemKind.FolderNotWritable) { Path = path };
    /// <summary>Said when the disk holding the replays folder is full.</summary>
    public static ReplayProblem DiskFull(string path, long freeBytes) =>
        new(ReplayProblemKind.DiskFull) { Path = path, FreeBytes = freeBytes };

    /// <summary>Said when the replay could not be written, with what the writer said.</summary>
    public static ReplayProblem ExportFailed(string camera, string detail, string folder) =>
        new(ReplayProblemKind.ExportFailed) { Camera = camera, Detail = detail, Path = folder };

    /// <summary>Said when a replay file is no longer where PelvaLia was told.</summary>
    public static ReplayProblem FileMissing(string path) =>
        new(ReplayProblemKind.FileMissing) { Path = path };

    /// <summary>
    /// For Other, both Headline and Message are this text, and Fix is null. Any kind without its
    /// own arm also falls through to Text, which stays empty unless this factory set it.
    /// </summary>
    public static ReplayProblem Other(string text) => new(ReplayProblemKind.Other) { Text = text };

    /// <summary>Said first: the short line naming the problem.</summary>
    public string Headline => Kind switch
    {
        ReplayProblemKind.ReplayOff           => L10n.Get("Instant replay is off"),
        ReplayProblemKind.PackLocked          => L10n.Get("Replay is not unlocked"),
        ReplayProblemKind.HeldFrameOnProgram  => L10n.Get("A held frame is on program"),
        ReplayProblemKind.NoCameras           => L10n.Get("No cameras to replay"),
        ReplayProblemKind.NothingBufferedYet  => L10n.Get("Buffer still empty"),
        ReplayProblemKind.CamerasRefused      => L10n.Get("No camera is buffered"),
        ReplayProblemKind.NoReplaySaved       => L10n.Get("No replay saved yet"),
        ReplayProblemKind.StretchGone         => L10n.Get("Play already left the buffer"),
        ReplayProblemKind.StretchCut          => L10n.Get("Start of the play was lost"),
        ReplayProblemKind.NoVideoInStretch    => L10n.Get("No video for that play"),
        ReplayProblemKind.ProgramCameraNotBuffered => L10n.Get("Replay from another camera"),
        ReplayProblemKind.FolderMissing       => L10n.Get("Replays folder is missing"),
        ReplayProblemKind.FolderNotWritable   => L10n.Get("Replays folder is read-only"),
        ReplayProblemKind.DiskFull            => L10n.Get("Disk is full"),
        ReplayProblemKind.ExportFailed        => L10n.Get("Replay could not be written"),
        ReplayProblemKind.FileMissing         => L10n.Get("Replay file is missing"),
        _                                     => Text
    };

    /// <summary>Said second, and said in terms of what the person should do.</summary>
    public string Message => Kind switch
    {
        ReplayProblemKind.ReplayOff =>
            L10n.Get("Instant replay is switched off, so no camera is being kept for replays."),
        ReplayProblemKind.PackLocked =>
            L10n.Get("Instant replay is part of the Sports Pack, which is not unlocked on this Mac."),
        ReplayProblemKind.HeldFrameOnProgram =>
            L10n.Get("A held frame (Photo Finish or Freeze Spotlight) is on program. Release it before playing a replay."),
        ReplayProblemKind.NoCameras =>
            L10n.Get("No camera is connected, so there is nothing to replay."),
        ReplayProblemKind.NoReplaySaved =>
            L10n.Get("No replay is saved yet. Press Mark Start when the play begins and Mark End when it ends: Mark End saves the replay, and Replay Start plays it from its beginning."),
        ReplayProblemKind.NothingBufferedYet =>
            L10n.Get("%lld cameras are connected, but none has sent video to the replay buffer yet. Replay was probably just switched on or a camera just connected; try again in a moment.", (long)Count),
        ReplayProblemKind.CamerasRefused =>
            Memory
                ? L10n.Get("The replay buffer turned away every camera (%@) because holding them would use more memory than it is allowed. Shorten the buffer in Settings › Sports › Instant Replay.",
                  string.Join(", ", Names))
                : L10n.Get("The replay buffer could not start a video encoder for any camera (%@). Close other apps that encode video, or restart PelvaLia.",
                  string.Join(", ", Names)),
        ReplayProblemKind.StretchGone =>
            L10n.Get("That play is older than the replay buffer reaches (%lld s), so it is gone. A longer buffer in Settings › Sports keeps plays longer.",
                (long)BufferSeconds),
        ReplayProblemKind.StretchCut =>
            L10n.Get("The first %@ s of that play had already left the replay buffer (it keeps %lld s), so the replay starts late. A longer buffer in Settings › Sports keeps whole plays.",
                Seconds.ToString("F1", CultureInfo.InvariantCulture), (long)BufferSeconds),
        ReplayProblemKind.NoVideoInStretch =>
            Alternative is null
                ? L10n.Get("%@ has no video for that play — it was not sending frames then, and no other camera has it either.",
                    Camera)
                : L10n.Get("%@ has no video for that play — it was not sending frames then. %@ has it.",
                    Camera, Alternative.Name),
        ReplayProblemKind.ProgramCameraNotBuffered =>
            L10n.Get("%@ is on program but is not in the replay buffer, so the replay is from %@. Settings › Sports lists each camera and why one is not buffered.",
                Program, Used),
        ReplayProblemKind.FolderMissing =>
            L10n.Get("The replays folder is missing and could not be made: %@. If it is on a drive, the drive may be unplugged.", Path),
        ReplayProblemKind.FolderNotWritable =>
            L10n.Get("PelvaLia is not allowed to write in the replays folder: %@.", Path),
        ReplayProblemKind.DiskFull =>
            L10n.Get("The disk holding the replays folder is full (%@ free): %@.",
                FormatBytes(FreeBytes), Path),
        ReplayProblemKind.ExportFailed =>
            L10n.Get("The replay from %@ could not be written. The movie writer said: %@",
                Camera, Detail),
        ReplayProblemKind.FileMissing =>
            L10n.Get("A replay file is missing — it may have been moved or deleted: %@.", System.IO.Path.GetFileName(Path)),
        _ => Text
    };

    /// <summary>The one thing to do about this problem, the same for every
    /// surface that offers it. Null where there is nothing to press.</summary>
    public ReplayFix? Fix => Kind switch
    {
        ReplayProblemKind.ReplayOff          => new(ReplayFixKind.TurnReplayOn),
        ReplayProblemKind.HeldFrameOnProgram => new(ReplayFixKind.ReleaseHeldFrame),
        ReplayProblemKind.CamerasRefused
            or ReplayProblemKind.StretchGone
            or ReplayProblemKind.StretchCut
            or ReplayProblemKind.ProgramCameraNotBuffered => new(ReplayFixKind.OpenReplaySettings),
        ReplayProblemKind.NoReplaySaved      => new(ReplayFixKind.ReplayEndInstead),
        ReplayProblemKind.NoVideoInStretch   =>
            Alternative is null ? null : new ReplayFix(ReplayFixKind.UseCamera, Camera: Alternative),
        ReplayProblemKind.FolderMissing
            or ReplayProblemKind.FolderNotWritable
            or ReplayProblemKind.DiskFull    => new(ReplayFixKind.ChooseReplayFolder),
        ReplayProblemKind.ExportFailed       => new(ReplayFixKind.ShowInFinder, Path),
        ReplayProblemKind.FileMissing        =>
            new(ReplayFixKind.ShowInFinder, System.IO.Path.GetDirectoryName(Path) ?? ""),
        _                                    => null
    };

    /// <summary>Human size in decimal units (1000 per step): "512 bytes",
    /// "9.1 GB", "374 KB".</summary>
    public static string FormatBytes(long bytes)
    {
        string[] steps = { "bytes", "KB", "MB", "GB", "TB" };
        var value = (double)bytes;
        var step = 0;
        // The loop stops at TB, so larger sizes stay in TB: 5,000,000,000,000,000 bytes gives
        // "5000 TB". Negative input never enters the loop and prints as bytes.
        while (value >= 1000.0 && step < steps.Length - 1) { value /= 1000.0; step++; }
        // At step 0 the count is printed as the integer, "512 bytes", never "512.0 bytes".
        if (step == 0) return $"{bytes} bytes";
        // Values of 100 and over drop the decimal: 374,000 gives "374 KB", and 9,100,000,000 gives
        // "9.1 GB". The unit is fixed before rounding, so 999,950 gives "1000 KB", not "1.0 MB".
        return value.ToString(value >= 100.0 ? "F0" : "F1",
            CultureInfo.InvariantCulture) + " " + steps[step];
    }

    /// <summary>Reading a write error. The error and up to five inner
    /// exceptions are inspected: a full disk first, then a refused write, then
    /// a missing folder; anything else is reported with the error's own
    /// description.</summary>
    public static ReplayProblem Export(
        Exception error, string camera, string folder,
        Func<string, bool>? folderExists = null, long? freeBytes = null)
    {
        // This keeps the error plus at most five inner exceptions, six in all. The same limit
        // bounds Describe. The checks below run in a fixed order: full disk, then refused write,
        // then missing folder. An error chain that matches more than one check reports the
        // earliest.
        var chain = new List<Exception>();
        for (var e = error; e is not null && chain.Count < 6; e = e.InnerException)
            chain.Add(e);

        // ERROR_DISK_FULL (112) and ERROR_HANDLE_DISK_FULL (39). A full drive
        // outranks every other reason here.
        if (chain.Any(e => HResult(e, 112, 39)
                || e is IOException io && io.Message.Contains("not enough space", StringComparison.OrdinalIgnoreCase)))
            return DiskFull(folder, freeBytes ?? ReplayFolderCheck.FreeBytes(folder) ?? 0L);

        // ERROR_ACCESS_DENIED (5) and ERROR_WRITE_PROTECT (19).
        if (chain.Any(e => e is UnauthorizedAccessException || HResult(e, 5, 19)))
            return FolderNotWritable(folder);

        // ERROR_FILE_NOT_FOUND (2) and ERROR_PATH_NOT_FOUND (3), or a folder
        // that is not there.
        var exists = folderExists ?? Directory.Exists;
        // The folder is also probed on disk, so a folder that vanished still reads as
        // FolderMissing even when no exception in the chain says so. The probe runs only after a
        // full disk and a refused write have been ruled out. A caller can replace Directory.Exists
        // by passing folderExists.
        if (chain.Any(e => e is DirectoryNotFoundException or FileNotFoundException
                || HResult(e, 2, 3))
            || !exists(folder))
            return FolderMissing(folder);

        // Describe gets the outermost error, not the layer that was matched, so the detail lists
        // every layer. The folder goes into Path so that the ShowInFinder fix has somewhere to
        // open.
        return ExportFailed(camera, Describe(error), folder);
    }

    /// <summary>Every layer's own type name, HResult and message, outermost
    /// first, at most six layers.</summary>
    public static string Describe(Exception error)
    {
        var parts = new List<string>();
        var depth = 0;
        // This has the same six-layer cap as the chain in Export. Each layer is formatted as it is
        // met, outermost first, so the text follows the inner-exception order.
        for (var e = error; e is not null && depth < 6; e = e.InnerException, depth++)
            parts.Add($"{e.GetType().Name} {e.HResult} “{e.Message}”");
        // A full disk reads like "IOException -2147024784 “…” ← …", where -2147024784 is
        // 0x80070070 and its low 16 bits are 112.
        return string.Join(" ← ", parts);
    }

    // A Win32 code behind 0x8007xxxx, and that code alone.
    internal static bool HResult(Exception e, params int[] codes)
        => codes.Contains(e.HResult & 0xFFFF)
            && (e.HResult & unchecked((int)0xFFFF0000)) == unchecked((int)0x80070000);
}
