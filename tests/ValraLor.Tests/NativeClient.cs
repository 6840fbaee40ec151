/*
 * Lets tests drive the server over its framed wire protocol the way a desktop client would.
 * OpenAsync makes the TCP connection, using TLS unless the harness runs plain. ConnectAsync then
 * sends a CONNECT built from harness constants plus caller overrides, and reads until the
 * admission reply, keeping it as Ready when it is a READY. Writes are serialised by one lock,
 * while reads assume a single reader. Every Expect or Nothing helper consumes and discards the
 * packets it passes over, so the order of expectations in a test matters.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using FsCSDMO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ValraLor.Tests;

/// <summary>
/// A desktop client as the server sees it: TLS to the main or audio port, each packet a 4-byte
/// little-endian length and a payload.
/// </summary>
internal sealed class NativeClient : IAsyncDisposable
{
    private readonly TcpClient tcp;
    private readonly Stream stream;
    /// <summary>
    /// Held across header write, payload write and flush so two concurrent SendAsync calls cannot
    /// interleave bytes and break the framing.
    /// </summary>
    private readonly SemaphoreSlim writeLock = new(1, 1);

    public JObject? Ready { get; private set; }
    /// <summary>
    /// Guid.Empty until Ready holds a ClientId, so filters on an unadmitted client only match
    /// messages whose ClientId is the empty Guid.
    /// </summary>
    public Guid ClientId => Ready?["ClientId"]?.ToObject<Guid>() ?? Guid.Empty;
    public string ComputerName { get; private set; } = "";

    private NativeClient(TcpClient tcp, Stream stream)
    {
        this.tcp = tcp;
        this.stream = stream;
    }

    public static async Task<NativeClient> OpenAsync(int port, string sourceAddress = "127.0.0.1", bool plain = false)
    {
        // Binding the local end with port 0 lets the OS pick the port while the test chooses which
        // loopback address the server sees, such as 127.0.0.2.
        var tcp = new TcpClient(new IPEndPoint(IPAddress.Parse(sourceAddress), 0));
        await tcp.ConnectAsync(IPAddress.Loopback, port);
        if (plain)
            return new NativeClient(tcp, tcp.GetStream());
        var ssl = new SslStream(tcp.GetStream(), false, (_, _, _, _) => true);
        await ssl.AuthenticateAsClientAsync("localhost");
        return new NativeClient(tcp, ssl);
    }

    /// <summary>Opens the main port and sends CONNECT; returns the client and the first reply.</summary>
    public static async Task<(NativeClient Client, JObject Reply)> ConnectAsync(
        ServerHarness server, string computerName, object? extra = null, string sourceAddress = "127.0.0.1")
    {
        var client = await OpenAsync(server.MainPort, sourceAddress, server.Plain);
        var message = JObject.FromObject(new
        {
            Action = "CONNECT",
            RoomId = ServerHarness.TrialRoom,
            ComputerName = computerName,
            DisplayName = computerName,
            Secret = ServerHarness.Secret,
            ProtocolVersion = 1,
            ClientInstallationId = Guid.NewGuid(),
        });
        // Merge replaces same-named properties, e.g. { RoomId = "555" } overrides the trial room,
        // while null values in extra are skipped under Merge's default settings.
        if (extra != null)
            message.Merge(JObject.FromObject(extra));
        // Read back after the merge so an overriding ComputerName is the one remembered and later
        // reused by ConnectAudioAsync.
        client.ComputerName = (string)message["ComputerName"]!;
        await client.SendJsonAsync(message);
        // Once admitted, room traffic may come before the client's own READY. The reply carries the
        // licence state, and the own READY (unlike the room's copy of a READY) its audio token.
        JObject reply;
        do
            reply = await client.ReceiveJsonAsync();
        // Reading continues while LicenseState is missing or JSON null, or while the message is a
        // READY without a token, i.e. another member's READY; a refusal with a licence state ends
        // it at once, and a server close makes ReceiveJsonAsync throw.
        while (reply["LicenseState"]?.Type is null or JTokenType.Null
            || (string?)reply["Action"] == "READY" && reply["AudioSessionToken"]?.Type is null or JTokenType.Null);
        // Only a READY is stored, so after any refusal Ready stays null and ClientId is
        // Guid.Empty.
        if ((string?)reply["Action"] == "READY")
            client.Ready = reply;
        return (client, reply);
    }

    public Task SendJsonAsync(object message) =>
        SendAsync(Encoding.UTF8.GetBytes(message is JObject json ? json.ToString(Formatting.None) : JsonConvert.SerializeObject(message)));

    public async Task SendAsync(byte[] payload)
    {
        await writeLock.WaitAsync();
        try
        {
            // BitConverter writes host byte order, giving the little-endian header on
            // little-endian hosts; e.g. a 300-byte payload is preceded by 2C 01 00 00.
            await stream.WriteAsync(BitConverter.GetBytes(payload.Length));
            await stream.WriteAsync(payload);
            await stream.FlushAsync();
        }
        finally
        {
            writeLock.Release();
        }
    }

    /// <summary>Next packet, or null when the server closed the connection.</summary>
    public async Task<byte[]?> ReceiveAsync(TimeSpan? timeout = null)
    {
        // One token covers header and payload, so the whole frame must arrive within the timeout,
        // ten seconds by default; its OperationCanceledException is not caught here and reaches
        // the caller.
        using var cancellation = new CancellationTokenSource(timeout ?? TimeSpan.FromSeconds(10));
        var header = new byte[4];
        try
        {
            await stream.ReadExactlyAsync(header, cancellation.Token);
            var payload = new byte[BitConverter.ToInt32(header)];
            await stream.ReadExactlyAsync(payload, cancellation.Token);
            return payload;
        }
        catch (EndOfStreamException)
        {
            // A close before or inside a frame, and socket or TLS read failures below, are
            // reported as null rather than thrown.
            return null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    public async Task<JObject> ReceiveJsonAsync(TimeSpan? timeout = null)
    {
        while (true)
        {
            byte[] packet = await ReceiveAsync(timeout) ?? throw new EndOfStreamException("The server closed the connection.");
            // Binary and empty packets are dropped, and each new read gets the full timeout again,
            // so steady binary traffic can keep this waiting past one timeout.
            if (packet.Length > 0 && packet[0] == (byte)'{')
                return JObject.Parse(Encoding.UTF8.GetString(packet));
        }
    }

    /// <summary>Reads until a JSON message with the given action arrives and returns it.</summary>
    public async Task<JObject> ExpectAsync(string action, Func<JObject, bool>? match = null, TimeSpan? timeout = null)
    {
        // One deadline spans all reads and each read gets what remains, e.g. after 3 s of
        // unrelated messages the next read gets about 7 s; expiry inside a read surfaces as
        // OperationCanceledException instead of TimeoutException.
        var deadline = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(10));
        while (true)
        {
            var left = deadline - DateTime.UtcNow;
            if (left <= TimeSpan.Zero)
                throw new TimeoutException("No " + action + " arrived.");
            JObject message = await ReceiveJsonAsync(left);
            // Non-matching messages are consumed and lost, so a later ExpectAsync cannot see them.
            if ((string?)message["Action"] == action && (match == null || match(message)))
                return message;
        }
    }

    /// <summary>Reads until a binary packet whose first byte is the given type arrives.</summary>
    public async Task<byte[]> ExpectBinaryAsync(byte type, TimeSpan? timeout = null)
    {
        var deadline = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(10));
        while (true)
        {
            var left = deadline - DateTime.UtcNow;
            if (left <= TimeSpan.Zero)
                throw new TimeoutException("No packet of type " + type + " arrived.");
            byte[] packet = await ReceiveAsync(left) ?? throw new EndOfStreamException("The server closed the connection.");
            // The first byte separates binary types from JSON, so asking for '{' never returns a
            // packet.
            if (packet.Length > 0 && packet[0] == type && !(type == (byte)'{'))
                return packet;
        }
    }

    /// <summary>True when nothing matching arrives within the time given.</summary>
    public async Task<bool> NothingAsync(Func<byte[], bool> match, TimeSpan within)
    {
        var deadline = DateTime.UtcNow + within;
        while (DateTime.UtcNow < deadline)
        {
            byte[]? packet;
            try
            {
                packet = await ReceiveAsync(deadline - DateTime.UtcNow);
            }
            catch (OperationCanceledException)
            {
                return true;
            }
            // A closed connection counts as nothing having arrived, like running out of time
            // inside a read.
            if (packet == null)
                return true;
            if (match(packet))
                return false;
        }
        return true;
    }

    public static Func<byte[], bool> Json(string action) =>
        packet => packet.Length > 0 && packet[0] == (byte)'{' && (string?)JObject.Parse(Encoding.UTF8.GetString(packet))["Action"] == action;

    /// <summary>Opens the audio port and sends AUDIO_CONNECT with this client's READY data.</summary>
    public async Task<(NativeClient Audio, JObject Reply)> ConnectAudioAsync(ServerHarness server, string? token = null)
    {
        var audio = await OpenAsync(server.AudioPort, plain: server.Plain);
        // Without a token argument this reads Ready, so it needs a prior successful ConnectAsync.
        await audio.SendJsonAsync(new
        {
            Action = nameof(FSCommunicationDTO.Actions.AUDIO_CONNECT),
            ClientId,
            RoomId = ServerHarness.TrialRoom,
            ComputerName,
            Secret = ServerHarness.Secret,
            AudioSessionToken = token ?? (string?)Ready!["AudioSessionToken"],
        });
        return (audio, await audio.ReceiveJsonAsync());
    }

    public async ValueTask DisposeAsync()
    {
        // Closing a stream whose connection the server already dropped can raise IOException; it
        // is ignored so tcp is still disposed.
        try { await stream.DisposeAsync(); } catch (IOException) { }
        tcp.Dispose();
    }
}
