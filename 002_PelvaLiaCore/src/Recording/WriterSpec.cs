using PelvaLia.Core.Settings;

namespace PelvaLia.Core.Recording;

/// <summary>
/// The description that opens one file: its role, path, codec, container,
/// dimensions, frame rate, encode plan, HDR flag, separate-audio description
/// and fragment length.
///
/// <para>The writer receives the <see cref="EncodePlan"/> it will run, and the
/// audio values are kept together as one <see cref="AudioFileSpec"/> rather
/// than as loose fields.</para>
/// </summary>
public sealed record WriterSpec(
    WriterRole Role,
    string Path,
    RecordingCodec Codec,
    RecordingContainer Container,
    int Width,
    int Height,
    int FrameRate,
    EncodePlan Plan,
    bool Hdr,
    AudioFileSpec Audio,
    double FragmentSeconds,
    string? Name = null);
