using PelvaLia.Core.Companion.Link;
using PelvaLia.Core.Companion.Master;
using PelvaLia.Core.Companion.Modes;
using PelvaLia.Core.Companion.Security;
using PelvaLia.Core.Companion.Video;
using PelvaLia.Core.Control;

namespace PelvaLia.Core.State;

/// <summary>OS-bound companion wiring injected by the host apps. Core keeps the protocol/runtime engine.</summary>
public sealed class CompanionPlatform
{
    /// <summary>
    /// Every member is optional; hosts leave unsupported parts null.
    /// </summary>
    public ICompanionSecretStore? Secrets { get; init; }

    public ICompanionReadyStore? ReadyStore { get; init; }

    public ICompanionVideoDecoder? VideoDecoder { get; init; }
    public Func<CompanionControlServerOptions>? ControlOptions { get; init; }
    public IWalkieAudio? WalkieAudio { get; init; }
}

/// <summary>
/// The parts of the companion service for one running studio. Disposing stops the master controller and clock sync,
/// then releases the video receiver, the control server and the camera manager.
/// </summary>
public sealed class CompanionHost : IAsyncDisposable
{
    public required CompanionKeyStore Keys { get; init; }
    public required CompanionTlsIdentity Tls { get; init; }
    public required CompanionCameraManager Manager { get; init; }
    public required CompanionControlServer Server { get; init; }
    public required CompanionModesManager Modes { get; init; }
    public required MasterModeController Master { get; init; }
    public required CommandDeckStore Decks { get; init; }
    public required CommandDeckBuilder DeckBuilder { get; init; }
    public CompanionVideoReceiver? Video { get; init; }
    public required CompanionControlCommands Commands { get; init; }
    public WalkieTalkieService? Walkie { get; init; }

    public async ValueTask DisposeAsync()
    {
        // Shutdown order: the master controller and clock sync stop before any part is released.
        Master.Dispose();
        Manager.StopClockSync();

        // Video is optional; a host without a video receiver leaves it null, and this step is
        // skipped.
        if (Video is not null)
        {
            await Video.DisposeAsync();
        }

        await Server.DisposeAsync();
        // The camera manager is released last, after the video receiver and control server.
        Manager.Dispose();
    }
}
