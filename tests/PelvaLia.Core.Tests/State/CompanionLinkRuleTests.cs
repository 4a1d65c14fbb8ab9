/*
 * Drives the companion link end to end over the loopback TCP port, the way a phone would. The
 * Phone helper connects, waits for the studio's "hello", sends a registration request and then
 * reads and writes length-prefixed frames of encoded NetworkMessage. The first test follows the
 * manager's pending registrations through accept and reject and through a second attempt by a
 * refused device id. The second test attaches a WalkieTalkieService over a counting speaker and
 * checks that messages and unread counts follow talks, not packets. Until and Phone.Next bound
 * every wait, at about 5 s and 10 s.
 */
using System.Net.Sockets;
using PelvaLia.Core.Companion.Link;
using PelvaLia.Core.Companion.Modes;
using PelvaLia.Core.Companion.Wire;
using PelvaLia.Core.Net;

namespace PelvaLia.Core.Tests.State;

/// <summary>Phones on the companion link as StartCompanionAsync joins it: registration answers the
/// licence's module gate, the operator's accept and reject, and incoming walkie talk.</summary>
public class CompanionLinkRuleTests
{
    [Fact]
    public async Task Registration_offers_what_the_trial_owns_and_the_operator_accepts_or_refuses()
    {
        await using var app = await AppFixture.StartedAsync();
        var manager = app.Studio.Companion!.Manager;
        await using var stage = await Phone.RegisterAsync(app, "Stage", "camera,teleprompter");
        await using var pulpit = await Phone.RegisterAsync(app, "Pulpit", "camera");
        await using var lobby = await Phone.RegisterAsync(app, "Lobby", "camera");
        // Registrations arrive asynchronously over TCP, so the test waits until all three are
        // pending before it reads the list.
        await Until(() => manager.PendingRegistrations.Count == 3);

        // The trial owns no Creators pack, so the teleprompter is not offered, only the camera.
        var asked = manager.PendingRegistrations.Single(p => p.DeviceId == stage.Id);
        Assert.Equal(new[] { CompanionMode.Camera }, asked.RequestedModes);
        // The fixture's unlock state is checked too, so the missing mode is traced to the licence
        // and not to the request.
        Assert.False(app.Unlocked("teleprompter"));

        foreach (var phone in new[] { stage, pulpit })
        {
            var p = manager.PendingRegistrations.Single(r => r.DeviceId == phone.Id);
            // Each phone is accepted with exactly the modes it was offered, in group "C".
            manager.AcceptRegistration(p.Id, p.RequestedModes.ToHashSet(), "C");
        }
        // With Stage and Pulpit accepted, Single both picks Lobby and proves exactly one request
        // was left.
        manager.RejectRegistration(manager.PendingRegistrations.Single().Id);

        // Each accepted phone is told its name: its group's letter and its number.
        var named = (await stage.Next("companionRegistrationAccepted"))["cameraName"];
        // The name is the group letter followed by one or more digits, for example "C1".
        Assert.Matches("^C[0-9]+$", named);
        Assert.Equal(manager.Camera(stage.Id)!.AssignedName, named);
        await pulpit.Next("companionRegistrationAccepted");
        Assert.True(manager.Camera(pulpit.Id)!.IsConnected);
        Assert.Equal("Registration rejected", (await lobby.Next("companionRegistrationRejected"))["reason"]);

        // The refused phone asking again is turned away without a new request.
        await using var again = await Phone.RegisterAsync(app, "Lobby", "camera", lobby.Id);
        Assert.Equal("Request was rejected", (await again.Next("companionRegistrationRejected"))["reason"]);
        // The list stays empty, so the second attempt created no new request.
        Assert.Empty(manager.PendingRegistrations);
        Assert.Null(manager.Camera(lobby.Id));
    }

    [Fact]
    public async Task A_phone_that_starts_talking_leaves_one_unread_message_per_talk()
    {
        await using var app = await AppFixture.StartedAsync();
        var manager = app.Studio.Companion!.Manager;
        var played = new Speaker();
        // As StartCompanionAsync makes it when the platform has walkie audio.
        var walkie = new WalkieTalkieService(manager, played, 1000, 20);
        walkie.Attach();
        await using var phone = await Phone.RegisterAsync(app, "Stage", "camera");
        await Until(() => manager.PendingRegistrations.Count == 1);
        var pending = manager.PendingRegistrations.Single();
        manager.AcceptRegistration(pending.Id, pending.RequestedModes.ToHashSet(), "C");
        await phone.Next("companionRegistrationAccepted");

        // One packet of 160 silent samples at 16000 Hz, which is 10 ms of audio, base64-encoded
        // because payload values are strings.
        var voice = Convert.ToBase64String(PelvaLia.Core.Audio.WalkiePacket.Encode(16000, new float[160]));
        await phone.Send("companionWalkieStart");
        // A packet too short to hold audio is dropped and starts nothing.
        await phone.Send("companionWalkieAudioData", ("audioData", Convert.ToBase64String(new byte[6])));
        await phone.Send("companionWalkieAudioData", ("audioData", voice));
        await phone.Send("companionWalkieAudioData", ("audioData", voice));
        // The 6-byte packet is not counted, so reaching 2 means both real packets were played and
        // the short one was dropped.
        await Until(() => played.Packets == 2);

        // Two packets in one talk still give one message.
        var message = Assert.Single(walkie.Messages);
        Assert.False(message.IsOutgoing);
        Assert.Equal(phone.Id, message.CameraId);
        // Contains rather than Equal: the sender name holds the assigned name but may carry more
        // text.
        Assert.Contains(manager.Camera(phone.Id)!.AssignedName, message.SenderName);
        Assert.Equal(1, walkie.UnreadCount(phone.Id));
        Assert.Single(walkie.VisibleBubbles(phone.Id));

        // After Stop, the next audio packet begins a second talk, which is what raises the unread
        // count to 2.
        await phone.Send("companionWalkieStop");
        await phone.Send("companionWalkieAudioData", ("audioData", voice));
        await Until(() => played.Packets == 3);
        Assert.Equal(2, walkie.UnreadCount(phone.Id));
        // MarkRead clears the phone's count back to 0.
        walkie.MarkRead(phone.Id);
        Assert.Equal(0, walkie.UnreadCount(phone.Id));
    }

    /// <summary>
    /// Polls up to 200 times at 25 ms, about 5 s, then asserts once more, so a condition that never
    /// holds fails the test instead of ending the loop quietly.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(25);
        Assert.True(done());
    }

    /// <summary>The walkie speaker: counts what it is handed to play.</summary>
    private sealed class Speaker : IWalkieAudio
    {
        private int _packets;
        /// <summary>
        /// Play may run on a different thread from the test's polling loop, so the count is written
        /// with Interlocked and read with Volatile.
        /// </summary>
        public int Packets => Volatile.Read(ref _packets);
        public void Play(Guid fromDevice, uint sampleRate, float[] samples) => Interlocked.Increment(ref _packets);
        public void StopPlaying(Guid fromDevice) { }
    }

    /// <summary>A phone on the loopback companion port, speaking the framed JSON messages.</summary>
    private sealed class Phone : IAsyncDisposable
    {
        private readonly TcpClient _tcp = new();
        /// <summary>
        /// Set only in RegisterAsync, right after the connection opens; the constructor is only
        /// used there, so Send and Next always have a stream.
        /// </summary>
        private NetworkStream _stream = null!;
        public Guid Id { get; private init; }

        public static async Task<Phone> RegisterAsync(AppFixture app, string name, string modes, Guid? id = null)
        {
            // Passing an id lets a new connection claim an existing device id, as the refused
            // Lobby phone does.
            var phone = new Phone { Id = id ?? Guid.NewGuid() };
            await phone._tcp.ConnectAsync(System.Net.IPAddress.Loopback, app.Studio.Companion!.Server.PlainPort);
            phone._stream = phone._tcp.GetStream();
            // The studio speaks first; the request is sent only after its "hello" has been read.
            await phone.Next("hello");
            await phone.Send("companionRegisterRequest", ("deviceId", phone.Id.ToString()), ("deviceName", name),
                ("requestedModes", modes));
            return phone;
        }

        /// <summary>
        /// Every message gets a fresh Guid, and payload keys must be distinct because ToDictionary
        /// throws on a duplicate.
        /// </summary>
        public Task Send(string type, params (string Key, string Value)[] payload) =>
            LengthPrefixedFramer.WriteFrameAsync(_stream,
                NetworkMessage.Create(type, Guid.NewGuid(), payload.ToDictionary(p => p.Key, p => p.Value)).Encode());

        /// <summary>The next message of this type; others on the way are passed over.</summary>
        public async Task<NetworkMessage> Next(string type)
        {
            // One 10 s deadline covers the whole search, however many other messages are skipped.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            while (true)
            {
                // The reader is given 1 << 20 (1,048,576) through a callback, and a null frame
                // means the link closed, reported with the awaited type.
                var frame = await LengthPrefixedFramer.ReadFrameAsync(_stream, () => 1 << 20, cts.Token)
                    ?? throw new IOException("The studio closed the link before " + type);
                // Frames that fail to decode or carry another type are dropped, and the loop reads
                // on.
                if (NetworkMessage.TryDecode(frame, out var message, true) && message!.Type == type) return message;
            }
        }

        public ValueTask DisposeAsync()
        {
            // Disposing the client closes the connection and the stream taken from it.
            _tcp.Dispose();
            return ValueTask.CompletedTask;
        }
    }
}
