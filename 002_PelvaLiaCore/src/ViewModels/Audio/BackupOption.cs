namespace PelvaLia.Core.ViewModels.Audio;

/// <summary>One row in the backup-audio source picker. `Device` is an audio device name and
/// `Camera` a camera's id; header rows set <see cref="IsHeader"/>.</summary>
public sealed record BackupOption(string Label, string? Device, Guid? Camera, bool IsHeader = false);
