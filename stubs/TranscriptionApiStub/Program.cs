// Local stand-in for the transcription/translation API, used in tests and development only; it is
// not the real service. It recognises no speech and translates nothing: transcripts describe the
// received audio (length, loudness) and "translations" are the input text with a language marker.
// Start: dotnet run --project stubs/TranscriptionApiStub -- --urls http://127.0.0.1:5099
// and set Transcription.BaseUrl to http://127.0.0.1:5099/v1.
using System.Buffers.Binary;
using System.Net.WebSockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
app.UseWebSockets();

var json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
var utteranceCounter = 0;

// Any Authorization value that begins with "Bearer " passes here, whatever key follows; the real
// service checks the key itself.
static bool HasBearer(HttpContext context)
    => context.Request.Headers.Authorization.ToString().StartsWith("Bearer ", StringComparison.Ordinal);

// Realtime transcription: {BaseUrl}/realtime?intent=transcription
app.Map("/v1/realtime", async context =>
{
    if (!HasBearer(context)) { context.Response.StatusCode = 401; return; }
    if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }

    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    var audio = new MemoryStream();   // 24 kHz mono s16le since the last commit
    string? language = null;
    var buffer = new byte[64 * 1024];
    var message = new MemoryStream();

    // Unlike the real service, this loop sends no session event on connect, acknowledges neither
    // updates nor commits, and ignores unknown message types without an error event. Its only
    // replies are the delta and completed events after a commit.
    while (socket.State == WebSocketState.Open)
    {
        message.SetLength(0);
        WebSocketReceiveResult received;
        do
        {
            received = await socket.ReceiveAsync(buffer, context.RequestAborted);
            if (received.MessageType == WebSocketMessageType.Close)
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
                return;
            }
            message.Write(buffer, 0, received.Count);
        } while (!received.EndOfMessage);

        var root = JsonNode.Parse(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
        switch ((string?)root?["type"])
        {
            case "session.update":
                language = (string?)root?["session"]?["audio"]?["input"]?["transcription"]?["language"];
                break;
            case "input_audio_buffer.append":
                audio.Write(Convert.FromBase64String((string?)root?["audio"] ?? ""));
                break;
            case "input_audio_buffer.commit":
                var (durationMs, rms) = Measure(audio.GetBuffer().AsSpan(0, (int)audio.Length));
                audio.SetLength(0);
                var n = Interlocked.Increment(ref utteranceCounter);
                var itemId = $"item_stub_{n}";
                string[] deltas =
                [
                    $" Utterance {n}" + (language is null ? "" : $" in {language}"),
                    $" lasted {durationMs} milliseconds.",
                    $" Its loudness was {rms}.",
                ];
                foreach (var delta in deltas)
                {
                    await Send(socket, new JsonObject
                    {
                        ["type"] = "conversation.item.input_audio_transcription.delta",
                        ["item_id"] = itemId,
                        ["delta"] = delta,
                    });
                }
                await Send(socket, new JsonObject
                {
                    ["type"] = "conversation.item.input_audio_transcription.completed",
                    ["item_id"] = itemId,
                    ["transcript"] = string.Concat(deltas),
                });
                break;
        }
    }
});

// Translation: the target codes come from the system text, the text from the user message.
app.MapPost("/v1/chat/completions", async context =>
{
    if (!HasBearer(context)) { context.Response.StatusCode = 401; return; }

    var request = await JsonNode.ParseAsync(context.Request.Body);
    var system = (string?)request?["messages"]?[0]?["content"] ?? "";
    var text = (string?)request?["messages"]?[1]?["content"] ?? "";
    const string marker = "languages: ";
    var start = system.IndexOf(marker, StringComparison.Ordinal);
    var codes = start < 0
        ? []
        : system[(start + marker.Length)..].Split('.')[0].Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

    var translations = new JsonObject();
    foreach (var code in codes)
    {
        translations[code] = $"[{code}] {text}";   // ⟦n⟧ tokens pass through unchanged
    }

    var reply = new JsonObject
    {
        ["choices"] = new JsonArray(new JsonObject
        {
            ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = translations.ToJsonString(json) },
        }),
    };
    context.Response.ContentType = "application/json";
    await context.Response.WriteAsync(reply.ToJsonString(json));
});

app.Run();

// Duration in ms at 24 kHz mono s16le (2 bytes per sample) and RMS of the samples, rounded.
static (long DurationMs, long Rms) Measure(ReadOnlySpan<byte> pcm)
{
    var samples = pcm.Length / 2;
    double sum = 0;
    for (var i = 0; i < samples; i++)
    {
        double s = BinaryPrimitives.ReadInt16LittleEndian(pcm.Slice(i * 2, 2));
        sum += s * s;
    }
    return (samples * 1000L / 24000, samples == 0 ? 0 : (long)Math.Round(Math.Sqrt(sum / samples)));
}

static Task Send(WebSocket socket, JsonObject message)
    => socket.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);
