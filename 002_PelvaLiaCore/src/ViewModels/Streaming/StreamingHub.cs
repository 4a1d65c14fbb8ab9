namespace PelvaLia.Core.ViewModels.Streaming;

using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using PelvaLia.Core.State;
using PelvaLia.Core.Streaming;

/// <summary>
/// The edge between the core's pages and the host that owns the sockets.
/// </summary>
public static class StreamingHub
{
	/// <summary>
	/// Every hook here stays null until the host sets it, so callers check before use.
	/// </summary>
	public static StreamingService? Service { get; set; }
	public static PelvaLia.Core.Streaming.IBrowserLauncher? Browser { get; set; }

	public static IProtocolActivations? Activations { get; set; }

	/// <summary>The live stream's measured state.</summary>
	public static IBroadcastLiveInfo? Live { get; set; }

	/// <summary>The server's most recent report, when it has stepped the ladder at least once.</summary>
	public static Func<AdaptiveBitrateEvent?>? LastAdaptive { get; set; }
	public static Func<int, CancellationToken, Task<SpeedTestResult>>? SpeedTest { get; set; }
	/// <summary>Forgotten ids, which are remembered for the session rather than saved.</summary>
	private static readonly ConcurrentDictionary<Guid, byte> Forgotten = new();
	/// <summary>
	/// The byte value is never read; the dictionary serves as a concurrent set. Forgetting an id
	/// twice, or remembering one that was never forgotten, changes nothing.
	/// </summary>
	public static void ForgetTest(Guid id) => Forgotten[id] = 0;
	public static void Remember(Guid id) => Forgotten.TryRemove(id, out _);
	public static bool IsForgotten(Guid id) => Forgotten.ContainsKey(id);

	/// <summary>The connected destinations, one per studio.</summary>
	private static readonly ConditionalWeakTable<Studio, DestinationBook> Books = new();
	/// <summary>
	/// Every caller gets the same book for a given studio, and the table does not keep the studio
	/// alive, so the book goes once the studio is collected.
	/// </summary>
	public static DestinationBook BookFor(Studio studio) => Books.GetValue(studio, s => new DestinationBook(s));

	/// <summary>Sign in to SnapSplash, which the skin owns the browser for.</summary>
	public static SnapSplashClient? SnapSplash { get; set; }
	/// <summary>The stream chat watcher.</summary>
	public static StreamChatWatcher? Chat { get; set; }
	/// <summary>Books one stream on a YouTube channel.</summary>
	public static Func<DateTime, CancellationToken, Task<string>>? Schedule { get; set; }

	/// <summary>Sends the title and description already on this page to YouTube, keeping the chosen audience.</summary>
	public static Func<CancellationToken, Task<string>>? UpdateLive { get; set; }
	/// <summary>The encoders' own key-frame timing.</summary>
	public static Func<(double Hold, string Slowest)?>? StreamHold { get; set; }
	/// <summary>Reports a clock reading arriving or going stale, so the switcher asks for a new one.</summary>
	public static Action? StreamSyncChanged { get; set; }
	/// <summary>YouTube's own stream list, read when the page opens.</summary>
	public static Func<CancellationToken, Task<IReadOnlyList<UpcomingEvent>>>? UpcomingEvents { get; set; }
	public static Func<string, CancellationToken, Task<string>>? AttachEvent { get; set; }
	/// <summary>What is on this page now, for seeding the form.</summary>
	public static Func<BroadcastDetails?>? CurrentDetails { get; set; }
	public static Action<string>? OpenUrl { get; set; }
}
