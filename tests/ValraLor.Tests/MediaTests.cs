/*
 * Tests the media paths between native clients of one running server. Most tests use
 * RoomOfTwoAsync, which joins A and B to one room, and StartSharingAsync, which makes one member
 * the screen sharer and returns the media revision that later frames must carry. Binary packets
 * are told apart by their first byte: 5 for media frames, 4 for file packets and 3 for audio, as
 * the helpers and predicates use them. Tests that expect a packet to be dropped send it and then
 * check with NothingAsync that nothing of that type arrives within a time window.
 */
using System.Security.Cryptography;
using FsCSDMO;
using Newtonsoft.Json.Linq;

namespace ValraLor.Tests;

/// <summary>Screen sharing, camera, remote control, clipboard, file transfer and the audio channel.</summary>
public sealed class MediaTests
{
    private static async Task<(ServerHarness Server, NativeClient A, NativeClient B)> RoomOfTwoAsync()
    {
        var server = await ServerHarness.StartAsync();
        var (a, _) = await NativeClient.ConnectAsync(server, "A");
        var (b, _) = await NativeClient.ConnectAsync(server, "B");
        // B's arrival is waited for as a READY naming B's id on A's connection, so both members
        // are in the room before the test sends anything.
        await a.ExpectAsync("READY", m => (Guid?)m["ClientId"] == b.ClientId);
        return (server, a, b);
    }

    private static async Task<long> StartSharingAsync(NativeClient sharer, NativeClient viewer)
    {
        await sharer.SendJsonAsync(new { Action = "SCREEN_SHARE_REQUEST" });
        // The viewer's MEDIA_STATE naming the sharer confirms the share started; its MediaRevision
        // is returned for stamping frames.
        JObject state = await viewer.ExpectAsync("MEDIA_STATE", m => (Guid?)m["CurrentSharerId"] == sharer.ClientId);
        Assert.Equal("ScreenShare", (string?)state["RoomMediaMode"]);
        return (long)state["MediaRevision"]!;
    }

    [Fact]
    public async Task ScreenShareFramesReachTheRoomWithTheServerSetSender()
    {
        var (server, a, b) = await RoomOfTwoAsync();
        await using var s = server; await using var sa = a; await using var sb = b;
        long revision = await StartSharingAsync(a, b);

        // The frame claims a random sender id. The relayed header must name A instead, showing the
        // server sets the sender itself.
        byte[] frame = MediaV2Protocol.CreateFrame(MediaKind.ScreenShare, Guid.NewGuid(), revision, 1, new byte[] { 1, 2, 3 });
        await a.SendAsync(frame);
        byte[] received = await b.ExpectBinaryAsync(5);
        Assert.True(MediaV2Protocol.TryParseHeader(received, out var header));
        Assert.Equal(a.ClientId, header.SenderId);
        // Bytes from index 49 onward are the payload, as this test reads the frame layout: the
        // three bytes sent arrive unchanged.
        Assert.Equal(new byte[] { 1, 2, 3 }, received[49..]);

        await b.SendJsonAsync(new { Action = "SCREEN_KEYFRAME_REQUEST" });
        await a.ExpectAsync("SCREEN_KEYFRAME_REQUEST");

        await a.SendJsonAsync(new { Action = "SCREEN_SHARE_STOP" });
        // When the share stops, the room mode returns to "Cameras" and the sharer id becomes
        // Guid.Empty.
        JObject stopped = await b.ExpectAsync("MEDIA_STATE", m => (string?)m["RoomMediaMode"] == "Cameras");
        Assert.Equal(Guid.Empty, (Guid)stopped["CurrentSharerId"]!);
    }

    [Fact]
    public async Task MediaGateDropsFramesFromNonSharersOversizedAndTooFast()
    {
        var (server, a, b) = await RoomOfTwoAsync();
        await using var s = server; await using var sa = a; await using var sb = b;
        long revision = await StartSharingAsync(a, b);

        // Three frames that must all be dropped: one from B, which is not the sharer; one with a
        // revision that does not match; and one with a 3,000,001-byte payload.
        await b.SendAsync(MediaV2Protocol.CreateFrame(MediaKind.ScreenShare, b.ClientId, revision, 1, new byte[10]));
        await a.SendAsync(MediaV2Protocol.CreateFrame(MediaKind.ScreenShare, a.ClientId, revision + 1, 1, new byte[10]));
        await a.SendAsync(MediaV2Protocol.CreateFrame(MediaKind.ScreenShare, a.ClientId, revision, 1, new byte[3_000_001]));
        // The first window of 700 ms covers the time for any relay; B is then checked for a
        // further 300 ms.
        Assert.True(await a.NothingAsync(p => p[0] == 5, TimeSpan.FromMilliseconds(700)));
        Assert.True(await b.NothingAsync(p => p[0] == 5, TimeSpan.FromMilliseconds(300)));

        // A burst of 30 frames with no pause between them exercises the rate limit.
        for (int i = 0; i < 30; i++)
            await a.SendAsync(MediaV2Protocol.CreateFrame(MediaKind.ScreenShare, a.ClientId, revision, (ulong)i, new byte[] { (byte)i }));
        int relayed = 0;
        // The predicate counts every media packet and returns true, so NothingAsync reports false
        // while frames keep arriving. The loop ends after 400 ms with no frame. Between 1 and 20
        // relayed shows that some frames passed and the burst was thinned.
        while (!await b.NothingAsync(p => p[0] == 5 && ++relayed > 0, TimeSpan.FromMilliseconds(400))) { }
        Assert.InRange(relayed, 1, 20);
    }

    [Fact]
    public async Task SilentSharerIsEndedAfterFifteenSeconds()
    {
        var (server, a, b) = await RoomOfTwoAsync();
        await using var s = server; await using var sa = a; await using var sb = b;
        await StartSharingAsync(a, b);
        // The timeout of 30 s leaves room past the 15-second silence after which the server ends a
        // share that sends no frames.
        JObject ended = await a.ExpectAsync("SCREEN_SHARE_ENDED", timeout: TimeSpan.FromSeconds(30));
        Assert.Equal("No picture arrived for 15 seconds.", (string?)ended["ChatMessage"]);
        await b.ExpectAsync("MEDIA_STATE", m => (string?)m["RoomMediaMode"] == "Cameras");
    }

    [Fact]
    public async Task CameraIntentActivatesTheCameraAndItsFramesReachOthers()
    {
        var (server, a, b) = await RoomOfTwoAsync();
        await using var s = server; await using var sa = a; await using var sb = b;
        await a.SendJsonAsync(new { Action = "CAMERA_INTENT_SET", CameraDesired = true });
        // Setting the camera intent alone puts A in CameraParticipantIds; that state's revision is
        // then used for A's camera frame.
        JObject state = await b.ExpectAsync("MEDIA_STATE", m => m["CameraParticipantIds"]!.Any(id => (Guid)id == a.ClientId));
        await a.SendAsync(MediaV2Protocol.CreateFrame(MediaKind.Camera, a.ClientId, (long)state["MediaRevision"]!, 1, new byte[] { 9 }));
        byte[] frame = await b.ExpectBinaryAsync(5);
        Assert.True(MediaV2Protocol.TryParseHeader(frame, out var header));
        Assert.Equal(MediaKind.Camera, header.Kind);
    }

    [Fact]
    public async Task RemoteControlAndClipboardPassOnlyFromTheAllowedController()
    {
        var server = await ServerHarness.StartAsync();
        var (sharer, _) = await NativeClient.ConnectAsync(server, "Sharer");
        var (controller, _) = await NativeClient.ConnectAsync(server, "Controller");
        var (other, _) = await NativeClient.ConnectAsync(server, "Other");
        await using var s = server; await using var s1 = sharer; await using var s2 = controller; await using var s3 = other;
        await StartSharingAsync(sharer, controller);

        await sharer.SendJsonAsync(new { Action = "REMOTECONTROL_ALLOW", TargetClientId = controller.ClientId });
        await controller.ExpectAsync("REMOTECONTROL_ALLOW");
        // The non-controller's move is sent first. The first RC_MOUSEMOVE the sharer receives must
        // carry the controller's id, so the other move was not forwarded.
        await other.SendJsonAsync(new { Action = "RC_MOUSEMOVE", CursorX = 0.1, CursorY = 0.1 });
        await controller.SendJsonAsync(new { Action = "RC_MOUSEMOVE", CursorX = 0.5, CursorY = 0.5 });
        JObject move = await sharer.ExpectAsync("RC_MOUSEMOVE");
        Assert.Equal(controller.ClientId, (Guid)move["ClientId"]!);

        var requestId = Guid.NewGuid();
        await controller.SendJsonAsync(new { Action = "RC_COPY_REQUEST", ClipboardRequestId = requestId });
        await sharer.ExpectAsync("RC_COPY_REQUEST", m => (Guid?)m["ClipboardRequestId"] == requestId);
        // The copy response is routed by TargetClientId to the controller with the text unchanged.
        await sharer.SendJsonAsync(new { Action = "RC_COPY_RESPONSE", ClipboardRequestId = requestId, TargetClientId = controller.ClientId, ChatMessage = "copied text" });
        Assert.Equal("copied text", (string?)(await controller.ExpectAsync("RC_COPY_RESPONSE"))["ChatMessage"]);

        // A paste one byte over 4 MiB is dropped. The "small" paste sent after it must be the
        // first RC_PASTE_TEXT the sharer sees.
        await controller.SendJsonAsync(new { Action = "RC_PASTE_TEXT", ChatMessage = new string('x', 4 * 1024 * 1024 + 1) });
        await controller.SendJsonAsync(new { Action = "RC_PASTE_TEXT", ChatMessage = "small" });
        Assert.Equal("small", (string?)(await sharer.ExpectAsync("RC_PASTE_TEXT"))["ChatMessage"]);

        await sharer.SendJsonAsync(new { Action = "REMOTECONTROL_REVOKE" });
        await controller.ExpectAsync("REMOTECONTROL_REVOKE");
        await controller.SendJsonAsync(new { Action = "RC_KEYDOWN" });
        // After REMOTECONTROL_REVOKE the former controller's input no longer reaches the sharer.
        Assert.True(await sharer.NothingAsync(NativeClient.Json("RC_KEYDOWN"), TimeSpan.FromMilliseconds(500)));
    }

    [Fact]
    public async Task FilePacketsReachOtherMembersUnchanged()
    {
        var (server, a, b) = await RoomOfTwoAsync();
        await using var s = server; await using var sa = a; await using var sb = b;
        byte[] content = RandomNumberGenerator.GetBytes(1000);
        // Start, chunk and end packets share transfer id 7. The end packet carries the SHA-256 of
        // the content.
        byte[][] packets =
        [
            FileTransferProtocol.CreateStart(7, "A", "notes.txt", content.Length),
            FileTransferProtocol.CreateChunk(7, content),
            FileTransferProtocol.CreateEnd(7, SHA256.HashData(content)),
        ];
        foreach (byte[] packet in packets)
            await a.SendAsync(packet);
        foreach (byte[] packet in packets)
            Assert.Equal(packet, await b.ExpectBinaryAsync(4));
    }

    [Fact]
    public async Task AudioReachesOtherMembersUnlessTheOwnerMutedTheSender()
    {
        var (server, owner, guest) = await RoomOfTwoAsync();
        var (third, _) = await NativeClient.ConnectAsync(server, "C");
        await using var s = server; await using var so = owner; await using var sg = guest; await using var st = third;
        var (ownerAudio, ownerReply) = await owner.ConnectAudioAsync(server);
        var (guestAudio, guestReply) = await guest.ConnectAudioAsync(server);
        var (thirdAudio, _) = await third.ConnectAudioAsync(server);
        await using var a1 = ownerAudio; await using var a2 = guestAudio; await using var a3 = thirdAudio;
        Assert.Equal("AUDIO_READY", (string?)ownerReply["Action"]);
        Assert.Equal("AUDIO_READY", (string?)guestReply["Action"]);

        // Byte 0 is the packet type 3 and the rest is sample data. The relayed packet holds the
        // type byte, the 16-byte id of the sender and then the same sample bytes.
        byte[] pcm = [3, 10, 20, 30, 40];
        await guestAudio.SendAsync(pcm);
        byte[] relayed = await ownerAudio.ExpectBinaryAsync(3);
        Assert.Equal(guest.ClientId, new Guid(relayed.AsSpan(1, 16)));
        Assert.Equal(pcm[1..], relayed[17..]);
        // The third member receives the same audio packet as the owner.
        await thirdAudio.ExpectBinaryAsync(3);

        await owner.SendJsonAsync(new { Action = "MUTE_PARTICIPANT_MICROPHONE", TargetClientId = guest.ClientId });
        // Waiting for C to receive the state change makes sure the mute is in force before the
        // guest sends again.
        await third.ExpectAsync("PARTICIPANT_AUDIO_STATE");
        await guestAudio.SendAsync(pcm);
        Assert.True(await thirdAudio.NothingAsync(p => p[0] == 3, TimeSpan.FromMilliseconds(500)));

        await third.SendJsonAsync(new { Action = "SELF_AUDIO_STATE", MicrophoneLive = false, SpeakerLive = true });
        // A member's own microphone and speaker state is reported to the owner with that member's
        // id in TargetClientId.
        JObject self = await owner.ExpectAsync("SELF_AUDIO_STATE");
        Assert.Equal(third.ClientId, (Guid)self["TargetClientId"]!);
    }

    [Fact]
    public async Task AudioConnectWithAWrongTokenIsRefused()
    {
        var server = await ServerHarness.StartAsync();
        var (member, _) = await NativeClient.ConnectAsync(server, "A");
        await using var s = server; await using var sm = member;
        await using var audio = await NativeClient.OpenAsync(server.AudioPort, "127.0.0.3");
        // Every field but the audio session token is correct, so the refusal is caused by the
        // token.
        await audio.SendJsonAsync(new { Action = "AUDIO_CONNECT", member.ClientId, RoomId = ServerHarness.TrialRoom, member.ComputerName, Secret = ServerHarness.Secret, AudioSessionToken = "wrong" });
        // A null receive means the audio connection ended without any reply, rather than answering
        // with AUDIO_READY.
        Assert.Null(await audio.ReceiveAsync());
    }
}
