/*
 * Drives a WebSocket connection to the gateway's /ws endpoint the way the viewer page does, so
 * tests can join, send and wait for replies. OpenAsync connects over ws or wss according to the
 * harness's Plain flag, and JoinAsync builds on it to send a join and keep the first relevant
 * reply. Every read passes through ReceiveAsync, and the Expect methods skip unrelated messages
 * until one matches or a shared deadline runs out. ClientWebSocket allows only one pending
 * receive, so calls on one instance must not overlap.
 */
using System.Net.WebSockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ValraLor.Tests;

/// <summary>A browser on the web gateway's /ws, as the viewer page talks to it.</summary>
internal sealed class WebViewer : IAsyncDisposable
{
    private readonly ClientWebSocket socket;

    public JObject? SessionState { get; private set; }
    /// <summary>
    /// Reads "ClientId" from the stored session state; before a successful join, or when the field
    /// is absent, it is Guid.Empty.
    /// </summary>
    public Guid ClientId => SessionState?["ClientId"]?.ToObject<Guid>() ?? Guid.Empty;

    private WebViewer(ClientWebSocket socket) => this.socket = socket;

    public static async Task<WebViewer> OpenAsync(ServerHarness server)
    {
        bool plain = server.Plain;
        var socket = new ClientWebSocket();
        // Accepts every server certificate, so wss connects whatever certificate the harness
        // presents.
        socket.Options.RemoteCertificateValidationCallback = (_, _, _, _) => true;
        await socket.ConnectAsync(new Uri($"{(plain ? "ws" : "wss")}://127.0.0.1:{server.WebPort}/ws"), CancellationToken.None);
        return new WebViewer(socket);
    }

    /// <summary>Sends JOIN and returns the first reply (WEB_SESSION_STATE on success, ERROR otherwise).</summary>
    public static async Task<(WebViewer Viewer, JObject Reply)> JoinAsync(ServerHarness server, object join)
    {
        var viewer = await OpenAsync(server);
        await viewer.SendJsonAsync(join);
        while (true)
        {
            // Once registered, room traffic (upper-case Action) may come before the session state;
            // a refusal comes before registration, with a lower-case action.
            JObject reply = await viewer.ReceiveJsonAsync();
            // Messages whose "Action" is something other than WEB_SESSION_STATE are skipped; a
            // message with no "Action" key, such as a refusal, is returned without setting
            // SessionState.
            string? action = (string?)reply["Action"];
            if (action != null && action != "WEB_SESSION_STATE")
                continue;
            if (action == "WEB_SESSION_STATE")
                viewer.SessionState = reply;
            return (viewer, reply);
        }
    }

    public Task SendJsonAsync(object message) =>
        socket.SendAsync(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message)), WebSocketMessageType.Text, true, CancellationToken.None);

    public Task SendBinaryAsync(byte[] data) =>
        socket.SendAsync(data, WebSocketMessageType.Binary, true, CancellationToken.None);

    /// <summary>Next whole message, or null when the socket ended.</summary>
    public async Task<(WebSocketMessageType Type, byte[] Data)?> ReceiveAsync(TimeSpan? timeout = null)
    {
        // One timeout, 10 seconds by default, covers every chunk of a message; on expiry the
        // cancellation propagates to the caller as an exception, not as null.
        using var cancellation = new CancellationTokenSource(timeout ?? TimeSpan.FromSeconds(10));
        using var buffer = new MemoryStream();
        var chunk = new byte[64 * 1024];
        try
        {
            while (true)
            {
                var result = await socket.ReceiveAsync(chunk, cancellation.Token);
                if (result.MessageType == WebSocketMessageType.Close)
                    return null;
                // Fragments accumulate until EndOfMessage, so messages larger than the 64 KiB
                // chunk are returned whole.
                buffer.Write(chunk, 0, result.Count);
                if (result.EndOfMessage)
                    return (result.MessageType, buffer.ToArray());
            }
        }
        catch (WebSocketException)
        {
            return null;
        }
    }

    public async Task<JObject> ReceiveJsonAsync(TimeSpan? timeout = null)
    {
        while (true)
        {
            // Binary messages are discarded here, and each read gets a fresh full timeout.
            var message = await ReceiveAsync(timeout) ?? throw new EndOfStreamException("The gateway closed the socket.");
            if (message.Type == WebSocketMessageType.Text)
                return JObject.Parse(Encoding.UTF8.GetString(message.Data));
        }
    }

    public async Task<JObject> ExpectAsync(string action, Func<JObject, bool>? match = null, TimeSpan? timeout = null)
    {
        // The deadline is shared across skipped messages: with a 10 s timeout and 3 s spent on
        // unrelated traffic, the next read gets about 7 s.
        var deadline = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(10));
        while (true)
        {
            var left = deadline - DateTime.UtcNow;
            if (left <= TimeSpan.Zero)
                throw new TimeoutException("No " + action + " arrived.");
            JObject message = await ReceiveJsonAsync(left);
            // Either key spelling is checked, so lower-case refusals can be awaited too; match
            // narrows the choice further.
            if ((string?)(message["Action"] ?? message["action"]) == action && (match == null || match(message)))
                return message;
        }
    }

    public async Task<byte[]> ExpectBinaryAsync(byte type, TimeSpan? timeout = null)
    {
        var deadline = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(10));
        while (true)
        {
            var left = deadline - DateTime.UtcNow;
            if (left <= TimeSpan.Zero)
                throw new TimeoutException("No binary frame of type " + type + " arrived.");
            var message = await ReceiveAsync(left) ?? throw new EndOfStreamException("The gateway closed the socket.");
            // The first byte is treated as the frame type, and empty binary frames are skipped.
            if (message.Type == WebSocketMessageType.Binary && message.Data.Length > 0 && message.Data[0] == type)
                return message.Data;
        }
    }

    /// <summary>True when the socket ends (closed or aborted by the server) within the time given.</summary>
    public async Task<bool> EndsAsync(TimeSpan within)
    {
        var deadline = DateTime.UtcNow + within;
        while (DateTime.UtcNow < deadline)
        {
            try
            {
                // Null means a close or a socket error; any received message is dropped and the
                // wait continues, while a timeout throws and yields false.
                if (await ReceiveAsync(deadline - DateTime.UtcNow) == null)
                    return true;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
        }
        return false;
    }

    /// <summary>Drops the connection without a close handshake, as a lost network would.</summary>
    public void Abort() => socket.Abort();

    public async ValueTask DisposeAsync()
    {
        try
        {
            // The close is capped at two seconds, and its failures are swallowed, so the socket is
            // still disposed after an abort or a server close.
            if (socket.State == WebSocketState.Open)
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", new CancellationTokenSource(2000).Token);
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException)
        {
        }
        socket.Dispose();
    }
}
