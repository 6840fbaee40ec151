/*
 * Drives the web gateway from the browser side. Each test starts the server with the gateway on
 * and, in most tests, opens the trial room through a native owner who allows web viewers. Browsers
 * then join over the WebSocket path with a JSON join message. The tests check what crosses between
 * browser and native clients: JSON actions, binary messages whose first byte names their kind,
 * file transfers and changes of room state. JoinAsync builds the join message, GrantedViewerAsync
 * adds the owner's communication grant used by the chat, media and upload tests, and
 * development-mode tests let the first browser own the room instead.
 */
using System.Net.WebSockets;
using System.Text;
using FsCSDMO;
using Newtonsoft.Json.Linq;

namespace ValraLor.Tests;

/// <summary>The browser side of the web gateway over /ws, against the running server.</summary>
public sealed class WebGatewayTests
{
    /// <summary>
    /// The native owner connects first and opens the trial room to browsers; no reply is awaited
    /// for that action, so a fixed 300 ms pause follows.
    /// </summary>
    private static async Task<(ServerHarness Server, NativeClient Owner)> RoomWithWebViewersAsync(IDictionary<string, string>? environment = null)
    {
        var server = await ServerHarness.StartAsync(environment, webGateway: true);
        var (owner, _) = await NativeClient.ConnectAsync(server, "Owner");
        await owner.SendJsonAsync(new { Action = "WEB_VIEWERS_ALLOW" });
        await Task.Delay(300);
        return (server, owner);
    }

    private static Task<(WebViewer Viewer, JObject Reply)> JoinAsync(ServerHarness server, string name = "Browser", object? extra = null)
    {
        var join = JObject.FromObject(new { RoomId = ServerHarness.TrialRoom, DisplayName = name });
        // Merge adds the extra fields and replaces fields of the same name, so an extra
        // DisplayName would win over name.
        if (extra != null)
            join.Merge(JObject.FromObject(extra));
        return WebViewer.JoinAsync(server, join);
    }

    [Fact]
    public async Task ViewerPageAssetsVersionLegalAndQrCodeAreServed()
    {
        await using var server = await ServerHarness.StartAsync(new Dictionary<string, string>
        {
            ["FSRDP_TERMS_URL"] = "https://terms.example/tos",
            ["FSRDP_IMPRINT_URL"] = "https://terms.example/imprint",
        }, webGateway: true);
        // The callback accepts the self-signed certificate the harness created.
        using var http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true })
        {
            BaseAddress = new Uri($"https://127.0.0.1:{server.WebPort}"),
        };
        string page = await http.GetStringAsync("/");
        // The page carries the server version in place of its version placeholder.
        Assert.Contains("1.0.0.0", page);
        Assert.DoesNotContain("__ALREDEX_VERSION__", page);
        // Every bundled asset, the vendored Bootstrap files included, must answer 200.
        foreach (string asset in new[] { "/app.js", "/i18n.js", "/style.css", "/alredex.jpg", "/alredex-logo.png", "/favicon.ico", "/vendor/bootstrap-5.3.3/bootstrap.min.css", "/vendor/bootstrap-5.3.3/bootstrap.min.js" })
            Assert.Equal(System.Net.HttpStatusCode.OK, (await http.GetAsync(asset)).StatusCode);
        Assert.Equal("1.0.0.0", await http.GetStringAsync("/version"));

        JObject legal = JObject.Parse(await http.GetStringAsync("/legal"));
        Assert.Equal("https://terms.example/tos", (string?)legal["termsUrl"]);
        Assert.Equal("https://terms.example/imprint", (string?)legal["imprintUrl"]);
        // A link that is not configured comes back as an empty string rather than a missing field.
        Assert.Equal("", (string?)legal["privacyUrl"]);

        string longRoom = new string('7', 40);
        string qr = await http.GetStringAsync($"/qr?room={longRoom}&ui=de");
        Assert.Contains("<svg", qr);
        // A 40-character room id gives the same QR code as its first 32 characters, so longer ids
        // are cut to 32, while the ui parameter changes the output.
        Assert.Equal(qr, await http.GetStringAsync($"/qr?room={longRoom[..32]}&ui=de"));
        Assert.NotEqual(qr, await http.GetStringAsync($"/qr?room={longRoom[..32]}&ui=en"));
    }

    [Fact]
    public async Task ViewerJoinsAndWatchesTheRoom()
    {
        var (server, owner) = await RoomWithWebViewersAsync();
        await using var s = server; await using var so = owner;
        // A join's first reply is either WEB_SESSION_STATE or, as the refusal test shows, an error
        // carrying a message field.
        var (viewer, reply) = await JoinAsync(server);
        await using var sv = viewer;
        Assert.Equal("WEB_SESSION_STATE", (string?)reply["Action"]);
        // The browser learns of the existing owner through READY, and the owner learns of the
        // browser the same way.
        await viewer.ExpectAsync("READY", m => (Guid?)m["ClientId"] == owner.ClientId);
        await viewer.ExpectAsync("MEDIA_STATE");
        await owner.ExpectAsync("READY", m => (bool?)m["IsWebViewer"] == true);

        await owner.SendJsonAsync(new { Action = "CAMERA_INTENT_SET", CameraDesired = true });
        // The frame must carry the MediaRevision from the state that lists the camera, so it is
        // taken from that message.
        JObject cameras = await viewer.ExpectAsync("MEDIA_STATE", m => m["CameraParticipantIds"]!.Any());
        await owner.SendAsync(MediaV2Protocol.CreateFrame(MediaKind.Camera, owner.ClientId, (long)cameras["MediaRevision"]!, 1, new byte[] { 0xFF, 0xD8, 5 }));
        // Camera tiles reach the browser as kind 6: a UInt16 read with BitConverter at bytes 1 and
        // 2 gives the length of the UTF-8 client id that follows, and the payload ends the
        // message.
        byte[] tile = await viewer.ExpectBinaryAsync(6);
        Assert.Equal(owner.ClientId.ToString(), Encoding.UTF8.GetString(tile, 3, BitConverter.ToUInt16(tile, 1)));
        Assert.Equal(new byte[] { 0xFF, 0xD8, 5 }, tile[^3..]);

        await owner.SendJsonAsync(new { Action = "SCREEN_SHARE_REQUEST" });
        JObject state = await viewer.ExpectAsync("MEDIA_STATE", m => (Guid?)m["CurrentSharerId"] == owner.ClientId);
        await owner.SendAsync(MediaV2Protocol.CreateFrame(MediaKind.ScreenShare, owner.ClientId, (long)state["MediaRevision"]!, 1, new byte[] { 0xFF, 0xD8, 7 }));
        byte[] frame = await viewer.ExpectBinaryAsync(12);
        // Screen frames reach the browser as kind 12 followed directly by the payload, with no
        // sender header.
        Assert.Equal(new byte[] { 12, 0xFF, 0xD8, 7 }, frame);

        await owner.SendJsonAsync(new { Action = "CHAT", ChatMessage = "hi browser" });
        Assert.Equal("hi browser", (string?)(await viewer.ExpectAsync("CHAT"))["ChatMessage"]);
    }

    [Fact]
    public async Task JoinRefusalsForNamesTermsPinsAndRepeatedFailures()
    {
        var (server, owner) = await RoomWithWebViewersAsync(new Dictionary<string, string> { ["FSRDP_TERMS_URL"] = "https://terms.example/tos" });
        await using var s = server; await using var so = owner;

        // Refused joins still get a reply over the socket; each viewer is closed at once because
        // only the reply is checked.
        var (noName, noNameReply) = await JoinAsync(server, "");
        await noName.DisposeAsync();
        Assert.Equal("Room ID and display name are required.", (string?)noNameReply["message"]);

        // FSRDP_TERMS_URL is set, so a join without AcceptedTermsUrl is refused.
        var (noTerms, noTermsReply) = await JoinAsync(server);
        await noTerms.DisposeAsync();
        Assert.Equal("Please accept the terms of use.", (string?)noTermsReply["message"]);

        // No reply is awaited for setting the PIN, so a fixed pause follows.
        await owner.SendJsonAsync(new { Action = "ROOM_PIN_SET", RoomPin = "2468" });
        await Task.Delay(300);
        var terms = new { AcceptedTermsUrl = "https://terms.example/tos" };
        var (noPin, noPinReply) = await JoinAsync(server, extra: terms);
        await noPin.DisposeAsync();
        Assert.StartsWith("This room requires a PIN.", (string?)noPinReply["message"]);
        // AcceptedTermsUrl repeats the configured terms link, and Password carries the PIN.
        var (withPin, withPinReply) = await JoinAsync(server, extra: new { terms.AcceptedTermsUrl, Password = "2468" });
        await withPin.DisposeAsync();
        Assert.Equal("WEB_SESSION_STATE", (string?)withPinReply["Action"]);

        string? message = null;
        // Wrong PINs are sent until the server starts refusing for too many attempts, at most 11
        // times; the assertion fails if that message never comes.
        for (int i = 0; i < 11 && message != "Too many attempts. Please try again later."; i++)
        {
            var (wrong, wrongReply) = await JoinAsync(server, extra: new { terms.AcceptedTermsUrl, Password = "0000" });
            await wrong.DisposeAsync();
            message = (string?)wrongReply["message"];
        }
        Assert.Equal("Too many attempts. Please try again later.", message);
    }

    private static async Task<(WebViewer Viewer, JObject Grant)> GrantedViewerAsync(ServerHarness server, NativeClient owner)
    {
        var (viewer, _) = await JoinAsync(server);
        await owner.SendJsonAsync(new { Action = "WEB_COMMUNICATION_ALLOW", TargetClientId = viewer.ClientId });
        JObject grant = await viewer.ExpectAsync("WEB_COMMUNICATION_GRANTED");
        return (viewer, grant);
    }

    [Fact]
    public async Task CommunicationGrantIsGivenRevokedAndRestoredOnReconnect()
    {
        var (server, owner) = await RoomWithWebViewersAsync();
        await using var s = server; await using var so = owner;
        var (viewer, grant) = await GrantedViewerAsync(server, owner);
        // A grant allows chat and microphone and carries a token for reconnecting.
        Assert.True((bool)grant["ChatAllowed"]! && (bool)grant["MicrophoneAllowed"]!);
        Assert.False(string.IsNullOrEmpty((string?)grant["CommunicationGrantToken"]));

        await viewer.DisposeAsync();
        // Rejoining with the grant id and token restores the grant, which WEB_COMMUNICATION_STATE
        // announces.
        var (back, _) = await JoinAsync(server, extra: new { CommunicationGrantId = (Guid)grant["CommunicationGrantId"]!, CommunicationGrantToken = (string?)grant["CommunicationGrantToken"] });
        await using var sb = back;
        JObject restored = await back.ExpectAsync("WEB_COMMUNICATION_STATE");
        Assert.True((bool)restored["ChatAllowed"]!);

        await owner.SendJsonAsync(new { Action = "WEB_COMMUNICATION_REVOKE", TargetClientId = back.ClientId });
        // Revoking pushes a new state with chat and microphone both off.
        JObject revoked = await back.ExpectAsync("WEB_COMMUNICATION_STATE", m => (bool?)m["ChatAllowed"] == false);
        Assert.False((bool)revoked["MicrophoneAllowed"]!);
    }

    [Fact]
    public async Task ViewerChatTypingAndClickReachNativeMembers()
    {
        var (server, owner) = await RoomWithWebViewersAsync();
        var (guest, _) = await NativeClient.ConnectAsync(server, "Guest");
        await using var s = server; await using var so = owner; await using var sg = guest;
        var (viewer, _) = await GrantedViewerAsync(server, owner);
        await using var sv = viewer;

        await viewer.SendJsonAsync(new { Action = "WEB_CHAT", ChatMessage = "from the browser" });
        JObject chat = await guest.ExpectAsync("CHAT");
        Assert.Equal("from the browser", (string?)chat["ChatMessage"]);
        // Chat from a browser is marked IsWebViewer for native members.
        Assert.True((bool)chat["IsWebViewer"]!);

        // ToRoomOwner addresses the owner, and TargetClientId addresses a single member.
        await viewer.SendJsonAsync(new { Action = "WEB_CHAT", ChatMessage = "to the owner", ToRoomOwner = true });
        Assert.Equal("to the owner", (string?)(await owner.ExpectAsync("CHAT", m => (string?)m["ChatMessage"] == "to the owner"))["ChatMessage"]);
        await viewer.SendJsonAsync(new { Action = "WEB_CHAT", ChatMessage = "private", TargetClientId = guest.ClientId });
        await guest.ExpectAsync("CHAT", m => (string?)m["ChatMessage"] == "private");
        await viewer.SendJsonAsync(new { Action = "WEB_CHAT_TYPING_START" });
        await guest.ExpectAsync("CHAT_TYPING_START", m => (Guid?)m["ClientId"] == viewer.ClientId);
        // CursorX 2.0 arrives as 1.0, so coordinates are clamped at 1, while 0.25 passes
        // unchanged.
        await viewer.SendJsonAsync(new { Action = "WEB_CLICK", CursorX = 2.0, CursorY = 0.25 });
        JObject click = await guest.ExpectAsync("CLICK");
        Assert.Equal(1.0, (double)click["CursorX"]!);
        Assert.Equal(0.25, (double)click["CursorY"]!);
    }

    [Fact]
    public async Task ViewerMicrophoneCameraAndScreenReachTheRoomAndRoomAudioReachesTheViewer()
    {
        var (server, owner) = await RoomWithWebViewersAsync();
        await using var s = server; await using var so = owner;
        var (ownerAudio, _) = await owner.ConnectAudioAsync(server);
        await using var sa = ownerAudio;
        var (viewer, _) = await GrantedViewerAsync(server, owner);
        await using var sv = viewer;

        // Browser microphone audio is kind 4; the owner's audio connection gets it as kind 3 with
        // the browser's client id in bytes 1 to 16.
        await viewer.SendBinaryAsync([4, 1, 2, 3, 4]);
        byte[] audio = await ownerAudio.ExpectBinaryAsync(3);
        Assert.Equal(viewer.ClientId, new Guid(audio.AsSpan(1, 16)));
        // Room audio sent as kind 3 reaches the browser as kind 2, ending with the same payload.
        await ownerAudio.SendAsync([3, 9, 9, 9, 9]);
        byte[] roomAudio = await viewer.ExpectBinaryAsync(2);
        Assert.Equal(new byte[] { 9, 9, 9, 9 }, roomAudio[^4..]);

        await viewer.SendJsonAsync(new { Action = "WEB_CAMERA_INTENT_SET", CameraDesired = true });
        await owner.ExpectAsync("MEDIA_STATE", m => m["CameraParticipantIds"]!.Any(id => (Guid)id == viewer.ClientId));
        // Camera bytes (kind 5) and screen bytes (kind 7) from the browser reach the owner as
        // kind-5 media frames whose header names the browser as sender.
        await viewer.SendBinaryAsync([5, 0xFF, 0xD8, 1]);
        byte[] camera = await owner.ExpectBinaryAsync(5);
        Assert.True(MediaV2Protocol.TryParseHeader(camera, out var cameraHeader));
        Assert.Equal((MediaKind.Camera, viewer.ClientId), (cameraHeader.Kind, cameraHeader.SenderId));

        await viewer.SendJsonAsync(new { Action = "WEB_SCREEN_SHARE_REQUEST" });
        await owner.ExpectAsync("MEDIA_STATE", m => (Guid?)m["CurrentSharerId"] == viewer.ClientId);
        await viewer.SendBinaryAsync([7, 0xFF, 0xD8, 2]);
        byte[] screen = await owner.ExpectBinaryAsync(5);
        Assert.True(MediaV2Protocol.TryParseHeader(screen, out var screenHeader));
        Assert.Equal(MediaKind.ScreenShare, screenHeader.Kind);
        // The owner takes over the screen, after which the browser can ask the owner for a
        // keyframe.
        await owner.SendJsonAsync(new { Action = "SCREEN_SHARE_REQUEST" });
        await viewer.ExpectAsync("MEDIA_STATE", m => (Guid?)m["CurrentSharerId"] == owner.ClientId);
        await viewer.SendJsonAsync(new { Action = "SCREEN_KEYFRAME_REQUEST" });
        Assert.Equal(viewer.ClientId, (Guid)(await owner.ExpectAsync("SCREEN_KEYFRAME_REQUEST"))["ClientId"]!);

        await owner.SendJsonAsync(new { Action = "MUTE_PARTICIPANT_MICROPHONE", TargetClientId = viewer.ClientId });
        await viewer.ExpectAsync("PARTICIPANT_AUDIO_STATE");
        await viewer.SendBinaryAsync([4, 5, 5, 5, 5]);
        // After the owner mutes the browser, its microphone packets are dropped: no kind-3 packet
        // reaches the owner within 500 ms.
        Assert.True(await ownerAudio.NothingAsync(p => p[0] == 3, TimeSpan.FromMilliseconds(500)));
        await viewer.SendJsonAsync(new { Action = "WEB_SELF_AUDIO_STATE", MicrophoneLive = false, SpeakerLive = true });
        // The browser's own audio state reaches the owner as SELF_AUDIO_STATE naming the browser.
        Assert.Equal(viewer.ClientId, (Guid)(await owner.ExpectAsync("SELF_AUDIO_STATE"))["TargetClientId"]!);
    }

    [Fact]
    public async Task UploadsReachNativesAndRoomImagesAreMirroredToViewers()
    {
        var (server, owner) = await RoomWithWebViewersAsync();
        await using var s = server; await using var so = owner;
        var (viewer, _) = await GrantedViewerAsync(server, owner);
        await using var sv = viewer;

        byte[] content = Encoding.UTF8.GetBytes("uploaded file content");
        byte[] name = Encoding.UTF8.GetBytes("report.txt");
        // An upload starts with kind 8, holding the 8-byte size from BitConverter and the UTF-8
        // file name; kind 9 carries content and kind 10 ends it.
        await viewer.SendBinaryAsync([8, .. BitConverter.GetBytes((long)content.Length), .. name]);
        await viewer.SendBinaryAsync([9, .. content]);
        await viewer.SendBinaryAsync([10]);
        // The owner gets three kind-4 messages: the start, with the browser's display name as
        // sender, then the content from offset 10, then the SHA-256 of the content from offset 10.
        byte[] start = await owner.ExpectBinaryAsync(4);
        Assert.True(FileTransferProtocol.TryParseStart(start, out var parsed));
        Assert.Equal(("report.txt", "Browser", content.Length), (parsed!.FileName, parsed.SenderName, (int)parsed.TotalSize));
        Assert.Equal(content, (await owner.ExpectBinaryAsync(4))[10..]);
        Assert.Equal(System.Security.Cryptography.SHA256.HashData(content), (await owner.ExpectBinaryAsync(4))[10..]);

        byte[] image = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3];
        // An image sent by the native owner as transfer 42 is mirrored to the browser as one
        // kind-3 message that holds the file name and ends with all the image bytes.
        await owner.SendAsync(FileTransferProtocol.CreateStart(42, "Owner", "picture.png", image.Length));
        await owner.SendAsync(FileTransferProtocol.CreateChunk(42, image));
        await owner.SendAsync(FileTransferProtocol.CreateEnd(42, System.Security.Cryptography.SHA256.HashData(image)));
        byte[] mirrored = await viewer.ExpectBinaryAsync(3);
        Assert.Equal(image, mirrored[^image.Length..]);
        Assert.Contains("picture.png", Encoding.UTF8.GetString(mirrored));
    }

    private static readonly Dictionary<string, string> DevelopmentMode = new() { ["FSRDP_DEV_MODE"] = "true" };

    [Fact]
    public async Task WebOwnerBroadcastsToReceiveOnlyViewers()
    {
        // In development mode the first browser to join becomes room owner, with no native client
        // needed.
        await using var server = await ServerHarness.StartAsync(DevelopmentMode, webGateway: true);
        var (webOwner, ownerState) = await JoinAsync(server, "Web owner");
        await using var sw = webOwner;
        Assert.True((bool)ownerState["IsRoomOwner"]!);
        var (sharer, _) = await NativeClient.ConnectAsync(server, "Sharer");
        await using var ss = sharer;

        await webOwner.SendJsonAsync(new { Action = "WEB_BROADCAST_START" });
        Assert.True((bool)(await sharer.ExpectAsync("BROADCAST_STATE"))["BroadcastActive"]!);
        // Broadcast watchers join with Broadcast set and are flagged IsBroadcastViewer; their
        // display name plays no part in the checks.
        var (watcher, watcherState) = await JoinAsync(server, "ignored", new { Broadcast = true });
        await using var sv = watcher;
        Assert.True((bool)watcherState["IsBroadcastViewer"]!);

        await sharer.SendJsonAsync(new { Action = "SCREEN_SHARE_REQUEST" });
        JObject state = await sharer.ExpectAsync("MEDIA_STATE", m => (Guid?)m["CurrentSharerId"] == sharer.ClientId);
        // A chat goes out before the screen frame, and the watcher's awaited binary is the kind-12
        // screen frame.
        await sharer.SendJsonAsync(new { Action = "CHAT", ChatMessage = "not for watchers" });
        await sharer.SendAsync(MediaV2Protocol.CreateFrame(MediaKind.ScreenShare, sharer.ClientId, (long)state["MediaRevision"]!, 1, new byte[] { 1 }));
        await watcher.ExpectBinaryAsync(12);

        await webOwner.SendJsonAsync(new { Action = "WEB_BROADCAST_STOP" });
        // Stopping the broadcast tells each watcher and ends its connection within 5 s.
        await watcher.ExpectAsync("BROADCAST_ENDED", m => true);
        Assert.True(await watcher.EndsAsync(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public async Task NativeOwnerRevokesKicksAndClosesForViewers()
    {
        var (server, owner) = await RoomWithWebViewersAsync();
        await using var s = server; await using var so = owner;
        var (first, _) = await JoinAsync(server, "First");
        await owner.SendJsonAsync(new { Action = "KICK_PARTICIPANT", TargetClientId = first.ClientId });
        await first.ExpectAsync("KICKED");
        // A kicked browser is told and disconnected, and its next join is refused.
        Assert.True(await first.EndsAsync(TimeSpan.FromSeconds(5)));
        var (banned, bannedReply) = await JoinAsync(server, "First");
        await banned.DisposeAsync();
        Assert.StartsWith("You were removed from this room.", (string?)bannedReply["message"]);
    }

    [Fact]
    public async Task RevokingWebViewersAndClosingTheRoomEndViewerSessions()
    {
        var server = await ServerHarness.StartAsync(webGateway: true);
        await using var s = server;
        var (owner, _) = await NativeClient.ConnectAsync(server, "Owner");
        await owner.SendJsonAsync(new { Action = "WEB_VIEWERS_ALLOW" });
        await Task.Delay(300);
        var (viewer, _) = await JoinAsync(server, "Viewer", new { });
        // Revoking web access tells the browser and ends its session.
        await owner.SendJsonAsync(new { Action = "WEB_VIEWERS_REVOKE" });
        await viewer.ExpectAsync("WEB_VIEWERS_REVOKE");
        Assert.True(await viewer.EndsAsync(TimeSpan.FromSeconds(5)));

        await owner.SendJsonAsync(new { Action = "WEB_VIEWERS_ALLOW" });
        await Task.Delay(300);
        var (second, _) = await JoinAsync(server, "Second");
        // BYEBYE from the native owner closes the room for browsers with the reason OwnerLeft.
        await owner.SendJsonAsync(new { Action = "BYEBYE" });
        Assert.Equal("OwnerLeft", (string?)(await second.ExpectAsync("ROOM_CLOSED"))["RoomCloseReason"]);
        Assert.True(await second.EndsAsync(TimeSpan.FromSeconds(5)));
        await owner.DisposeAsync();
    }

    [Fact]
    public async Task WebOwnerOpensTheRoomInDevelopmentModeAndLeavingClosesIt()
    {
        await using var server = await ServerHarness.StartAsync(DevelopmentMode, webGateway: true);
        var (webOwner, ownerState) = await JoinAsync(server, "Web owner");
        Assert.True((bool)ownerState["IsRoomOwner"]!);
        var (guest, guestState) = await JoinAsync(server, "Guest");
        await using var sg = guest;
        Assert.False((bool)guestState["IsRoomOwner"]!);

        // When the web owner leaves, the room closes for the others with a chat notice.
        await webOwner.DisposeAsync();
        JObject closed = await guest.ExpectAsync("ROOM_CLOSED");
        Assert.Equal("The room was closed because its owner left.", (string?)closed["ChatMessage"]);
    }

    [Fact]
    public async Task RoomOfADroppedWebOwnerClosesAfterTheGrace()
    {
        await using var server = await ServerHarness.StartAsync(DevelopmentMode, webGateway: true);
        var (webOwner, _) = await JoinAsync(server, "Web owner");
        var (guest, _) = await JoinAsync(server, "Guest");
        await using var sg = guest;
        // Abort drops the connection without a clean leave, so the room does not close right away.
        webOwner.Abort();
        var dropped = DateTime.UtcNow;
        Assert.Equal("OwnerLeft", (string?)(await guest.ExpectAsync("ROOM_CLOSED", timeout: TimeSpan.FromSeconds(60)))["RoomCloseReason"]);
        // The room stays open for a grace period of more than 40 s, and the close must come within
        // 60 s.
        Assert.True(DateTime.UtcNow - dropped > TimeSpan.FromSeconds(40));
        await webOwner.DisposeAsync();
    }
}
