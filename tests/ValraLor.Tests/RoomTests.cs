/*
 * End-to-end tests that start a fresh server through ServerHarness per test and drive it with
 * NativeClient connections. They check admission replies, room broadcasts, owner-only controls,
 * lockouts and room closing. Clients connect in order, and the first one is the owner. Because
 * NativeClient's Expect helpers discard what they skip, the sequence of expectations on each
 * client is itself part of each check. One test instead reaches the server class's private static
 * room state by reflection to run the expiry monitor in-process.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace ValraLor.Tests;

/// <summary>Admission to the trial room and life in the room, through the running server.</summary>
public sealed class RoomTests
{
    /// <summary>
    /// Matches messages whose ClientId is the given client's, which is Guid.Empty unless that
    /// client received its own READY.
    /// </summary>
    private static Func<JObject, bool> From(NativeClient client) => m => (Guid?)m["ClientId"] == client.ClientId;

    [Fact]
    public async Task VersionCheckAnswersClientVersion()
    {
        await using var server = await ServerHarness.StartAsync();
        await using var client = await NativeClient.OpenAsync(server.MainPort);
        // A one-shot request on a bare connection: no CONNECT is sent, only the secret.
        await client.SendJsonAsync(new { Action = "GET_CLIENT_VERSION", Secret = ServerHarness.Secret });
        JObject reply = await client.ReceiveJsonAsync();
        Assert.Equal("CLIENT_VERSION", (string?)reply["Action"]);
        Assert.False(string.IsNullOrEmpty((string?)reply["UpdateDownloadUrl"]));
    }

    [Fact]
    public async Task OwnerOpensTrialRoomAndGuestJoins()
    {
        await using var server = await ServerHarness.StartAsync();
        var (owner, ready) = await NativeClient.ConnectAsync(server, "Owner");
        await using var _ = owner;
        Assert.Equal("READY", (string?)ready["Action"]);
        Assert.True((bool)ready["IsRoomOwner"]!);
        Assert.False(string.IsNullOrEmpty((string?)ready["AudioSessionToken"]));

        var (guest, guestReady) = await NativeClient.ConnectAsync(server, "Guest");
        await using var __ = guest;
        Assert.Equal("READY", (string?)guestReady["Action"]);
        Assert.False((bool)guestReady["IsRoomOwner"]!);
        // The owner's copied READY must come before MEDIA_STATE, since the first ExpectAsync
        // discards everything up to the owner's READY.
        await guest.ExpectAsync("READY", From(owner));
        await guest.ExpectAsync("MEDIA_STATE");
        JObject announced = await owner.ExpectAsync("READY", From(guest));
        // The owner's copy of the guest's READY must hold the token as JSON null, not a value.
        Assert.Equal(JTokenType.Null, announced["AudioSessionToken"]!.Type);
    }

    [Fact]
    public async Task AdmissionRefusesOtherRoomsOldClientsAndTheSixthParticipant()
    {
        await using var server = await ServerHarness.StartAsync();
        // ConnectAsync returns as soon as the refusal arrives, leaving Ready unset, and the
        // connection is closed at once.
        var (other, otherReply) = await NativeClient.ConnectAsync(server, "A", new { RoomId = "555" });
        await other.DisposeAsync();
        Assert.Equal("ROOM_UNAVAILABLE", (string?)otherReply["Action"]);
        Assert.Contains("The only room available is 123456789", (string?)otherReply["ChatMessage"]);

        // ProtocolVersion 0 overrides the default 1 that ConnectAsync sends.
        var (old, oldReply) = await NativeClient.ConnectAsync(server, "B", new { ProtocolVersion = 0 });
        await old.DisposeAsync();
        Assert.Equal("UPDATE_REQUIRED", (string?)oldReply["Action"]);

        var members = new List<NativeClient>();
        // Five admitted connections, the first the owner, stay open so the sixth finds the room
        // full.
        for (int i = 0; i < 5; i++)
        {
            var (member, reply) = await NativeClient.ConnectAsync(server, "M" + i);
            members.Add(member);
            Assert.Equal("READY", (string?)reply["Action"]);
        }
        var (sixth, sixthReply) = await NativeClient.ConnectAsync(server, "M5");
        Assert.Equal("CAPACITY_ERROR", (string?)sixthReply["Action"]);
        await sixth.DisposeAsync();
        foreach (var member in members)
            await member.DisposeAsync();
    }

    [Fact]
    public async Task RoomPinGuardsJoinsAndRepeatedFailuresLockTheClientOut()
    {
        await using var server = await ServerHarness.StartAsync();
        var (owner, _) = await NativeClient.ConnectAsync(server, "Owner");
        await using var ownerScope = owner;
        await owner.SendJsonAsync(new { Action = "ROOM_PIN_SET", RoomPin = "4711" });
        // ROOM_PIN_SET has no awaited acknowledgement, so 300 ms is allowed for the server to
        // apply it before anyone joins.
        await Task.Delay(300);

        var installation = Guid.NewGuid();
        async Task<string?> Join(string? pin)
        {
            // Each attempt is a fresh connection closed right after its reply, so the guest never
            // stays in the room; a null pin is dropped by Merge, so the first attempt sends no pin
            // at all.
            var (client, reply) = await NativeClient.ConnectAsync(server, "Guest", new { RoomPin = pin, ClientInstallationId = installation }, "127.0.0.2");
            await client.DisposeAsync();
            return (string?)reply["Action"];
        }
        Assert.Equal("ROOM_PIN_REQUIRED", await Join(null));
        Assert.Equal("ROOM_PIN_INVALID", await Join("1234"));
        Assert.Equal("READY", await Join("4711"));

        string? last = null;
        // Up to twelve wrong pins, stopping at the first CLIENT_LOCKED; only that the lock comes
        // within twelve attempts is asserted.
        for (int i = 0; i < 12 && last != "CLIENT_LOCKED"; i++)
            last = await Join("0000");
        Assert.Equal("CLIENT_LOCKED", last);
        // Once locked, even the correct pin is refused, and the reply gives a positive wait.
        var (locked, lockedReply) = await NativeClient.ConnectAsync(server, "Guest", new { RoomPin = "4711", ClientInstallationId = installation }, "127.0.0.2");
        await locked.DisposeAsync();
        Assert.Equal("CLIENT_LOCKED", (string?)lockedReply["Action"]);
        Assert.True((int)lockedReply["RetryAfterSeconds"]! > 0);

        await owner.SendJsonAsync(new { Action = "ROOM_PIN_SET", RoomPin = "" });
        // Same pause, here for clearing the pin with an empty string.
        await Task.Delay(300);
        // Other uses the default address and a fresh installation id, so neither locked identifier
        // applies; READY shows no pin is demanded any more.
        var (free, freeReply) = await NativeClient.ConnectAsync(server, "Other");
        await free.DisposeAsync();
        Assert.Equal("READY", (string?)freeReply["Action"]);
    }

    [Fact]
    public async Task ChatTypingAndPingReachTheRightMembers()
    {
        await using var server = await ServerHarness.StartAsync();
        var (a, _) = await NativeClient.ConnectAsync(server, "A");
        var (b, _) = await NativeClient.ConnectAsync(server, "B");
        var (c, _) = await NativeClient.ConnectAsync(server, "C");
        await using var sa = a; await using var sb = b; await using var sc = c;

        // A chat without a target goes to every other member.
        await a.SendJsonAsync(new { Action = "CHAT", ChatMessage = "hello all" });
        Assert.Equal("hello all", (string?)(await b.ExpectAsync("CHAT", From(a)))["ChatMessage"]);
        Assert.Equal("hello all", (string?)(await c.ExpectAsync("CHAT", From(a)))["ChatMessage"]);

        // c is checked indirectly: its next CHAT from a must be "after"; had "only b" reached c,
        // ExpectAsync would return it first and the assertion would fail.
        await a.SendJsonAsync(new { Action = "CHAT", ChatMessage = "only b", TargetClientId = b.ClientId });
        Assert.Equal("only b", (string?)(await b.ExpectAsync("CHAT", From(a)))["ChatMessage"]);
        await a.SendJsonAsync(new { Action = "CHAT", ChatMessage = "after" });
        Assert.Equal("after", (string?)(await c.ExpectAsync("CHAT", From(a)))["ChatMessage"]);
        await a.SendJsonAsync(new { Action = "CHAT_TYPING_START" });
        await c.ExpectAsync("CHAT_TYPING_START", From(a));
        await a.SendJsonAsync(new { Action = "PING" });
        await a.ExpectAsync("PONG");
    }

    [Fact]
    public async Task DisplayNameAndSpokenLanguageReachOthersNormalised()
    {
        await using var server = await ServerHarness.StartAsync();
        var (a, _) = await NativeClient.ConnectAsync(server, "A");
        var (b, _) = await NativeClient.ConnectAsync(server, "B");
        await using var sa = a; await using var sb = b;
        // Expected normalisation: "  Alice  " arrives as "Alice", and "DE" as "de".
        await a.SendJsonAsync(new { Action = "UPDATE_DISPLAY_NAME", DisplayName = "  Alice  " });
        Assert.Equal("Alice", (string?)(await b.ExpectAsync("UPDATE_DISPLAY_NAME", From(a)))["DisplayName"]);
        await a.SendJsonAsync(new { Action = "UPDATE_SPOKEN_LANGUAGE", SpokenLanguage = "DE" });
        Assert.Equal("de", (string?)(await b.ExpectAsync("UPDATE_SPOKEN_LANGUAGE", From(a)))["SpokenLanguage"]);
    }

    [Fact]
    public async Task OwnerKicksAndMutesWhileGuestsCannot()
    {
        await using var server = await ServerHarness.StartAsync();
        var (owner, _) = await NativeClient.ConnectAsync(server, "Owner");
        var (guest, _) = await NativeClient.ConnectAsync(server, "Guest");
        // A fixed installation id lets the rejoin at the end be recognised as the kicked client.
        var guestInstallation = Guid.NewGuid();
        var (target, _) = await NativeClient.ConnectAsync(server, "Target", new { ClientInstallationId = guestInstallation });
        await using var so = owner; await using var sg = guest; await using var st = target;

        await guest.SendJsonAsync(new { Action = "MUTE_PARTICIPANT_MICROPHONE", TargetClientId = target.ClientId });
        // A guest's request must have no effect: the target watches 500 ms for any audio-state
        // message, discarding everything else meanwhile.
        Assert.True(await target.NothingAsync(NativeClient.Json("PARTICIPANT_AUDIO_STATE"), TimeSpan.FromMilliseconds(500)));

        await owner.SendJsonAsync(new { Action = "MUTE_PARTICIPANT_MICROPHONE", TargetClientId = target.ClientId });
        // The owner's mute reaches other members, not only the target.
        JObject muted = await guest.ExpectAsync("PARTICIPANT_AUDIO_STATE");
        Assert.True((bool)muted["MicrophoneMutedByOwner"]!);
        await target.SendJsonAsync(new { Action = "UNMUTE_SELF_MICROPHONE" });
        // The filter skips any remaining muted states until the target's self-unmute shows the
        // owner flag cleared.
        JObject unmuted = await guest.ExpectAsync("PARTICIPANT_AUDIO_STATE", m => !(bool)m["MicrophoneMutedByOwner"]!);
        Assert.Equal(target.ClientId, (Guid)unmuted["TargetClientId"]!);

        await guest.SendJsonAsync(new { Action = "KICK_PARTICIPANT", TargetClientId = target.ClientId });
        Assert.True(await target.NothingAsync(NativeClient.Json("KICKED"), TimeSpan.FromMilliseconds(500)));
        await owner.SendJsonAsync(new { Action = "KICK_PARTICIPANT", TargetClientId = target.ClientId });
        // One kick gives the target KICKED and the rest a BYEBYE naming the target.
        await target.ExpectAsync("KICKED");
        await guest.ExpectAsync("BYEBYE", m => (Guid?)m["ClientId"] == target.ClientId);

        var (again, againReply) = await NativeClient.ConnectAsync(server, "Target", new { ClientInstallationId = guestInstallation });
        await again.DisposeAsync();
        // Rejoining with the same installation id is refused as banned from the room.
        Assert.Equal("ROOM_KICK_BANNED", (string?)againReply["Action"]);
    }

    [Fact]
    public async Task RecordingNoticeReachesTheRoomAndLaterJoiners()
    {
        await using var server = await ServerHarness.StartAsync();
        var (owner, _) = await NativeClient.ConnectAsync(server, "Owner");
        var (guest, _) = await NativeClient.ConnectAsync(server, "Guest");
        await using var so = owner; await using var sg = guest;
        await owner.SendJsonAsync(new { Action = "RECORDING_STARTED" });
        await guest.ExpectAsync("RECORDING_STARTED");
        var (late, _) = await NativeClient.ConnectAsync(server, "Late");
        await using var sl = late;
        // A member joining while recording is on receives RECORDING_STARTED after its admission.
        await late.ExpectAsync("RECORDING_STARTED");
        await owner.SendJsonAsync(new { Action = "RECORDING_STOPPED" });
        await late.ExpectAsync("RECORDING_STOPPED");
    }

    [Fact]
    public async Task LeavingTellsTheRoomAndTheOwnerLeavingClosesIt()
    {
        await using var server = await ServerHarness.StartAsync();
        var ownerInstallation = Guid.NewGuid();
        var (owner, _) = await NativeClient.ConnectAsync(server, "Owner", new { ClientInstallationId = ownerInstallation });
        var (guest, _) = await NativeClient.ConnectAsync(server, "Guest");
        var (leaver, _) = await NativeClient.ConnectAsync(server, "Leaver");
        await using var sg = guest;

        await leaver.SendJsonAsync(new { Action = "BYEBYE" });
        await guest.ExpectAsync("BYEBYE", m => (Guid?)m["ClientId"] == leaver.ClientId);
        await leaver.DisposeAsync();

        // A dropped owner who comes back within the grace keeps the room.
        await owner.DisposeAsync();
        // The owner counts as returning only once the server has seen the old connection drop.
        for (int i = 0; i < 200 && !server.Output.Contains("Client Owner removed from room"); i++)
            await Task.Delay(50);
        // The poll above waits at most 200 × 50 ms = 10 s for the removal line and goes on
        // regardless; the same installation id then restores ownership.
        var (back, backReply) = await NativeClient.ConnectAsync(server, "Owner", new { ClientInstallationId = ownerInstallation });
        await using var sb = back;
        Assert.True((bool)backReply["IsRoomOwner"]!);

        await back.SendJsonAsync(new { Action = "BYEBYE" });
        // An owner's explicit BYEBYE closes the room with reason OwnerLeft, unlike the
        // dropped-connection case below.
        JObject closed = await guest.ExpectAsync("ROOM_CLOSED");
        Assert.Equal("OwnerLeft", (string?)closed["RoomCloseReason"]);
    }

    [Fact]
    public async Task RoomClosesWhenTheDroppedOwnerDoesNotReturnWithinTheGrace()
    {
        await using var server = await ServerHarness.StartAsync();
        var (owner, _) = await NativeClient.ConnectAsync(server, "Owner");
        var (guest, _) = await NativeClient.ConnectAsync(server, "Guest");
        await using var sg = guest;
        await owner.DisposeAsync();
        // Dropping without BYEBYE starts the grace; the test accepts up to 90 s before ROOM_CLOSED
        // with OwnerDisconnected.
        JObject closed = await guest.ExpectAsync("ROOM_CLOSED", timeout: TimeSpan.FromSeconds(90));
        Assert.Equal("OwnerDisconnected", (string?)closed["RoomCloseReason"]);
    }

    [Fact]
    public async Task RoomThatReachesItsDurationEndsWithRoomExpired()
    {
        // The trial's duration is a day, so the room's own (private) expiry monitor runs
        // in-process here with an expiry just ahead.
        const System.Reflection.BindingFlags Private = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
        // Reads a private static field of ScreenShareServer by name; each cast that follows fixes
        // its expected type.
        object Field(string name) => typeof(ScreenShareServer).GetField(name, Private)!.GetValue(null)!;
        var rooms = (System.Collections.Concurrent.ConcurrentDictionary<string, List<ClientConnection>>)Field("rooms");
        // The MemoryStream captures whatever the monitor writes to the member; the TcpClient is
        // never connected.
        var member = new ClientConnection { RoomId = "expiring", Stream = new MemoryStream(), Client = new System.Net.Sockets.TcpClient() };
        using var cancellation = new CancellationTokenSource();
        // A separate room id "expiring" with its own cancellation source gives the monitor the
        // state of a live room without touching the trial room.
        rooms["expiring"] = [member];
        ((System.Collections.Concurrent.ConcurrentDictionary<string, CancellationTokenSource>)Field("roomCancellationTokens"))["expiring"] = cancellation;
        // The monitor is invoked directly with an expiry 100 ms ahead and awaited until it
        // finishes.
        await (Task)typeof(ScreenShareServer).GetMethod("MonitorRoomExpirationAsync", Private)!
            .Invoke(null, ["expiring", DateTimeOffset.UtcNow.AddMilliseconds(100), cancellation])!;

        byte[] sent = ((MemoryStream)member.Stream).ToArray();
        // Only the first frame is decoded: a 4-byte length at offset 0, then that many bytes of
        // JSON from offset 4.
        JObject expired = JObject.Parse(System.Text.Encoding.UTF8.GetString(sent, 4, BitConverter.ToInt32(sent)));
        Assert.Equal("ROOM_EXPIRED", (string?)expired["Action"]);
        Assert.Equal("The maximum room duration has been reached.", (string?)expired["ChatMessage"]);
        // After expiry the room must be gone from the shared dictionary.
        Assert.False(rooms.ContainsKey("expiring"));
    }

    [Theory]
    [InlineData("LIST_RESERVED_ROOMS", "RESERVATION_ERROR")]
    [InlineData("RESERVE_ROOM_NAME", "RESERVATION_ERROR")]
    [InlineData("RELEASE_ROOM_NAME", "RESERVATION_ERROR")]
    [InlineData("GENERATE_ROOM_ID", "RESERVATION_ERROR")]
    [InlineData("SET_OWNER_SECRET", "RESERVATION_ERROR")]
    [InlineData("DEMO_ROOM_REQUEST", "DEMO_UNAVAILABLE")]
    public async Task OneShotRequestsGetTheTrialAnswer(string action, string expected)
    {
        await using var server = await ServerHarness.StartAsync();
        await using var client = await NativeClient.OpenAsync(server.MainPort);
        // The same payload, with room id, supporter key and installation id, is sent for all six
        // actions; only Action differs.
        await client.SendJsonAsync(new { Action = action, Secret = ServerHarness.Secret, RoomId = "myroom", SupporterKey = Guid.NewGuid().ToString(), ClientInstallationId = Guid.NewGuid() });
        JObject reply = await client.ReceiveJsonAsync();
        Assert.Equal(expected, (string?)reply["Action"]);
        // Every refusal must carry a non-empty ChatMessage.
        Assert.False(string.IsNullOrEmpty((string?)reply["ChatMessage"]));
    }
}
