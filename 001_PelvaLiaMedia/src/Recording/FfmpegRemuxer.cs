using PelvaLia.Core.Recording;

namespace PelvaLia.Media.Recording;

public sealed partial class FfmpegRemuxer : IRemuxer { }
