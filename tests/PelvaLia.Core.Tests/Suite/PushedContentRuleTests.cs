/*
 * Checks PushedContentReceiver, which rebuilds media pushed by the suite from begin, chunk and end
 * messages given as string dictionaries. It raises ItemReady only for an item whose chunks all
 * arrived, and writes the file into its own folder under a name it picks, keeping only the
 * extension. Blank text and a zero chunk count produce no item and leave nothing in flight.
 */
using PelvaLia.Core.Suite;

namespace PelvaLia.Core.Tests.Suite;

/// <summary>Pushed media from the suite: assembled whole or not at all, into a file name the sender cannot choose.</summary>
public class PushedContentRuleTests
{
    /// <summary>
    /// D turns key-value pairs into the message dictionary the handlers take.
    /// </summary>
    static Dictionary<string, string> D(params (string K, string V)[] kv) => kv.ToDictionary(x => x.K, x => x.V);

    [Fact]
    public void Chunks_are_assembled_in_order_and_a_missing_chunk_drops_the_item()
    {
        var folder = Path.Combine(Path.GetTempPath(), "pelvalia-push-" + Guid.NewGuid().ToString("N"));
        var receiver = new PushedContentReceiver(new SuiteOptions(), folder);
        var items = new List<PushedItem>();
        receiver.ItemReady += items.Add;

        // The filename tries to climb out of the folder, yet the item must land directly in the
        // folder with only ".png" kept. Sequence 2 of total 3 becomes the " (2/3)" title suffix.
        receiver.HandleMediaBegin(D(("pushId", "a"), ("chunkCount", "2"), ("filename", "../../evil.png"), ("title", "Choir"), ("sequence", "2"), ("total", "3")));
        // Chunk 1 arrives before chunk 0 and the file must still read "abcd", so chunks are placed
        // by index, not by arrival order.
        receiver.HandleMediaChunk(D(("pushId", "a"), ("index", "1"), ("data", Convert.ToBase64String("cd"u8.ToArray()))));
        receiver.HandleMediaChunk(D(("pushId", "a"), ("index", "0"), ("data", Convert.ToBase64String("ab"u8.ToArray()))));
        receiver.HandleMediaEnd(D(("pushId", "a")));
        // Item b declares two chunks but sends only index 0, so its end drops it and ItemReady
        // fires for a alone.
        receiver.HandleMediaBegin(D(("pushId", "b"), ("chunkCount", "2")));
        receiver.HandleMediaChunk(D(("pushId", "b"), ("index", "0"), ("data", "AA==")));
        receiver.HandleMediaEnd(D(("pushId", "b")));

        var item = Assert.Single(items);
        Assert.Equal("Choir (2/3)", item.Title);
        Assert.Equal("abcd", File.ReadAllText(item.Path!));
        Assert.Equal(folder, Path.GetDirectoryName(item.Path));
        Assert.Equal(".png", Path.GetExtension(item.Path));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void Blank_text_and_an_absurd_chunk_count_are_ignored()
    {
        var receiver = new PushedContentReceiver(new SuiteOptions(), Path.GetTempPath());
        var items = new List<PushedItem>();
        receiver.ItemReady += items.Add;
        receiver.HandleText(D(("text", "   ")));
        receiver.HandleMediaBegin(D(("pushId", "x"), ("chunkCount", "0")));
        Assert.Empty(items);
        Assert.Equal(0, receiver.InFlight);
    }
}
