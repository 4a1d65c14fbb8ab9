using PelvaLia.Core.Control;

namespace PelvaLia.Core.State;

public sealed partial class StudioCommands : IStudioCommands
{
}
