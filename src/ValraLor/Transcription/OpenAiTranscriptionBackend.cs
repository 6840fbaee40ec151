/*
 * Connects to a realtime transcription service over a WebSocket and translates text through an
 * HTTP chat-completions endpoint; both use the settings' API key, base URL and optional proxy.
 * Opening a session connects, sends the session configuration within a 15-second limit, and only
 * then starts a background receive loop. The nested session upsamples each 16 kHz chunk to 24 kHz
 * and sends it as base64 JSON. A commit asks the service to transcribe the buffered audio, and
 * delta, completed and error events go to the listener. Sends are serialized, and the first
 * failure ends the session and notifies the listener once.
 */
using System.Net.WebSockets;
using System.Text;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;

namespace ValraLor.Transcription;

internal sealed class OpenAiTranscriptionBackend : ITranscriptionBackend, IAsyncDisposable
{
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan TranslateTimeout = TimeSpan.FromSeconds(20);

    private readonly TranscriptionSettings _settings;
    private readonly HttpClient _httpClient;
    private readonly System.Net.IWebProxy? _proxy;

    public OpenAiTranscriptionBackend(TranscriptionSettings settings)
    {
        _settings = settings;
        // An empty or missing proxy URL means no proxy. The same proxy object is used by the HTTP
        // handler and by every session socket.
        _proxy = string.IsNullOrEmpty(settings.ProxyUrl)
            ? null
            : new System.Net.WebProxy(settings.ProxyUrl);

        var handler = new SocketsHttpHandler();
        if (_proxy is not null)
        {
            handler.Proxy = _proxy;
            handler.UseProxy = true;
        }

        // The 20-second timeout covers every translation request sent through this client, on top
        // of the caller's token.
        _httpClient = new HttpClient(handler) { Timeout = TranslateTimeout };
        // The bearer header is set once here and sent with every translation request. WebSocket
        // sessions set their own header because they don't go through this client.
        _httpClient.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", settings.ApiKey);
    }

    public async Task<ITranscriptionSession> OpenTranscriptionSessionAsync(
        string? languageHint,
        string sessionTag,
        ITranscriptListener listener,
        CancellationToken cancellationToken)
    {
        // Each session owns its own socket. The session takes over ownership once it is
        // constructed, and the catch below disposes the socket if setup fails.
        var socket = new ClientWebSocket();
        socket.Options.SetRequestHeader("Authorization", "Bearer " + _settings.ApiKey);
        if (_proxy is not null)
        {
            socket.Options.Proxy = _proxy;
        }
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);

        // The linked source is cancelled by the caller's token or after 15 s, whichever comes
        // first. It covers only the handshake and the configuration send, and is disposed when
        // this method returns, so it never affects the receive loop.
        using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        connectCts.CancelAfter(ConnectTimeout);
        OpenAiSession session;
        try
        {
            await socket.ConnectAsync(BuildRealtimeUri(), connectCts.Token);

            session = new OpenAiSession(socket, listener, _settings, languageHint, sessionTag);
            await session.SendSessionConfigurationAsync(connectCts.Token);
        }
        catch
        {
            // A failed or cancelled handshake or configuration send releases the socket.
            socket.Dispose();
            throw;
        }
        // The loop starts only after the configuration send has succeeded. No events are read
        // before the session is configured, and a failed setup never leaves a loop running on a
        // disposed socket.
        session.StartReceiveLoop();

        TranscriptionLog.Lifecycle(
            $"{sessionTag} session opened (model={_settings.TranscriptionModel}, " +
            $"lang={languageHint ?? "auto"}, turn_detection=off)");
        return session;
    }

    private Uri BuildRealtimeUri()
    {
        // Trailing slashes are trimmed so exactly one slash precedes "realtime". The scheme maps
        // "http" to "ws" and every other scheme, including "https", to "wss".
        var builder = new UriBuilder(_settings.BaseUrl.TrimEnd('/') + "/realtime");
        builder.Scheme = builder.Scheme == "http" ? "ws" : "wss";

        // Intent only: the actual parameters are declared per transcription session
        // after the handshake (SendSessionConfigurationAsync).
        builder.Query = "intent=transcription";
        return builder.Uri;
    }

    public async Task<IReadOnlyDictionary<string, string>> TranslateAsync(
        string text,
        string? sourceLanguage,
        IReadOnlyCollection<string> targetLanguages,
        TranslationPurpose purpose,
        CancellationToken cancellationToken)
    {
        // Keys compare case-insensitively. If the text is blank or no target languages are given,
        // the method returns this empty dictionary without sending a request.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(text) || targetLanguages.Count == 0)
        {
            return result;
        }

        var languageList = string.Join(", ", targetLanguages);
        var source = string.IsNullOrEmpty(sourceLanguage)
            ? "The source language is unknown - detect it."
            : $"The source language is '{sourceLanguage}'.";
        // Chat purpose adds instructions to keep each ⟦n⟧ placeholder token exactly once and to
        // keep line breaks, emoji and names. Any other purpose uses the short subtitle wording.
        var register = purpose == TranslationPurpose.Chat
            ? "You translate chat messages typed during a live meeting. Tokens of the form ⟦n⟧ stand for " +
              "code, quotes or links that must stay exactly as written: keep every such token unchanged, " +
              "exactly once, where it belongs in the translated sentence. Keep line breaks, emoji and names as they are. "
            : "You translate live-conversation utterances for subtitle display. ";

        // The json_object response format asks for a JSON object reply, and the reply is parsed
        // below into language-to-text pairs.
        var request = new JObject
        {
            ["model"] = _settings.TranslationModel,
            ["response_format"] = new JObject { ["type"] = "json_object" },
            ["messages"] = new JArray
            {
                new JObject
                {
                    ["role"] = "system",
                    ["content"] =
                        register +
                        $"{source} Translate the user's text into these ISO 639-1 languages: {languageList}. " +
                        "Keep the register and tone; do not expand, explain or censor. " +
                        "Respond with a single JSON object whose keys are exactly the requested language " +
                        "codes and whose values are the translations."
                },
                new JObject { ["role"] = "user", ["content"] = text }
            }
        };

        TranscriptionLog.Trace($"-> translate {text.Length} chars {sourceLanguage ?? "auto"} -> [{languageList}] " +
            $"via {_settings.TranslationModel}");
        var startedTicks = DateTime.UtcNow.Ticks;
        using var content = new StringContent(request.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json");
        using var response = await _httpClient.PostAsync(
            _settings.BaseUrl.TrimEnd('/') + "/chat/completions", content, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        // The elapsed time covers both the request and the reading of the response body. It is
        // used only in log lines.
        var elapsedMs = TimeSpan.FromTicks(DateTime.UtcNow.Ticks - startedTicks).TotalMilliseconds;
        // A non-success status is logged and thrown as HttpRequestException, with the body cut to
        // 300 characters in both.
        if (!response.IsSuccessStatusCode)
        {
            TranscriptionLog.Lifecycle($"<- translate FAILED {(int)response.StatusCode} after {elapsedMs:0} ms: {Truncate(body)}");
            throw new HttpRequestException($"Translation request failed with {(int)response.StatusCode}: {Truncate(body)}");
        }

        var completion = JObject.Parse(body);
        // If the reply has no first choice or its content is blank, the method returns an empty
        // result rather than throwing.
        var messageContent = completion.SelectToken("choices[0].message.content")?.Value<string>();
        if (string.IsNullOrWhiteSpace(messageContent))
        {
            return result;
        }

        // If the message content is not a JSON object, parsing throws and the exception leaves
        // this method.
        foreach (var property in JObject.Parse(messageContent).Properties())
        {
            // Values that are not strings, or are blank, are skipped. Keys are trimmed and
            // lower-cased, so " DE " is stored as "de". Languages the model left out are simply
            // missing, and extra keys are kept, so the count can differ from the number requested.
            var value = property.Value.Type == JTokenType.String ? property.Value.Value<string>() : null;
            if (!string.IsNullOrWhiteSpace(value))
            {
                result[property.Name.Trim().ToLowerInvariant()] = value!;
            }
        }

        TranscriptionLog.Trace($"<- translate ok: {result.Count}/{targetLanguages.Count} language(s) in {elapsedMs:0} ms");
        return result;
    }

    /// <summary>
    /// Strings of 300 characters or fewer are returned unchanged. Longer ones keep their first 300
    /// characters and get an ellipsis added.
    /// </summary>
    private static string Truncate(string value)
        => value.Length <= 300 ? value : value[..300] + "…";

    /// <summary>
    /// Only the HTTP client is released here. Each session owns its socket and is disposed on its
    /// own.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        _httpClient.Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// One live transcription connection. Callers append audio and commit it, while a background
    /// loop turns server events into listener calls. After the first failure or after disposal, no
    /// further sends are allowed.
    /// </summary>
    private sealed class OpenAiSession : ITranscriptionSession, IAsyncDisposable
    {
        private readonly ClientWebSocket _socket;
        private readonly ITranscriptListener _listener;
        private readonly TranscriptionSettings _settings;
        private readonly string? _languageHint;
        private readonly string _tag;
        /// <summary>
        /// Counts delta events since the last completed event. It is used only for tracing.
        /// </summary>
        private int _deltaCount;
        private long _appendedBytes;          // audio appended since the last commit
        /// <summary>
        /// Counts append messages sent since the last commit, for the commit trace.
        /// </summary>
        private int _appendCount;
        /// <summary>
        /// ClientWebSocket allows only one send in progress at a time. The configuration, append
        /// and commit messages therefore all pass through this one-slot semaphore.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new(1, 1);
        private readonly PcmUpsampler _upsampler = new();
        /// <summary>
        /// Cancelling this source stops the receive loop. The object also serves as the lock in
        /// Fail.
        /// </summary>
        private readonly CancellationTokenSource _lifetime = new();
        /// <summary>
        /// The flag is volatile because it is written by Fail and DisposeAsync and read by the
        /// sending callers and the receive loop.
        /// </summary>
        private volatile bool _alive = true;

        public OpenAiSession(
            ClientWebSocket socket,
            ITranscriptListener listener,
            TranscriptionSettings settings,
            string? languageHint,
            string tag)
        {
            _socket = socket;
            _listener = listener;
            _settings = settings;
            _languageHint = languageHint;
            _tag = tag;
        }

        /// <summary>
        /// The session counts as alive only while no failure or disposal has cleared the flag and
        /// the socket still reports Open.
        /// </summary>
        public bool IsAlive => _alive && _socket.State == WebSocketState.Open;

        public async Task SendSessionConfigurationAsync(CancellationToken cancellationToken)
        {
            var transcriptionConfig = new JObject
            {
                ["model"] = _settings.TranscriptionModel
            };
            // A language is sent only when a hint is given; otherwise the key is left out.
            if (!string.IsNullOrEmpty(_languageHint)) transcriptionConfig["language"] = _languageHint;
            // The declared rate is PcmUpsampler.TargetSampleRate (24000), which is why every
            // appended chunk is upsampled first. With turn detection set to null, transcription
            // happens only when CommitAsync is called.
            var message = new JObject
            {
                ["type"] = "session.update",
                ["session"] = new JObject
                {
                    ["type"] = "transcription",
                    ["audio"] = new JObject
                    {
                        ["input"] = new JObject
                        {
                            // The format is a structured object, not a string.
                            ["format"] = new JObject { ["type"] = "audio/pcm", ["rate"] = PcmUpsampler.TargetSampleRate },
                            ["transcription"] = transcriptionConfig,
                            // Explicit null disables server-side turn detection.
                            ["turn_detection"] = JValue.CreateNull()
                        }
                    }
                }
            };
            await SendJsonAsync(message, cancellationToken);
        }

        public void StartReceiveLoop()
        {
            // The task is not awaited. ReceiveLoopAsync catches its own exceptions, so failures
            // reach the listener through Fail instead.
            _ = Task.Run(ReceiveLoopAsync);
        }

        public async ValueTask AppendAudioAsync(ReadOnlyMemory<byte> pcm, CancellationToken cancellationToken)
        {
            // The upsampler carries phase and the last sample from one chunk to the next without
            // locking. Chunks must therefore be appended in order and one at a time.
            var converted = _upsampler.Upsample(pcm.Span);
            // A chunk with fewer than two bytes, or a first chunk of a single sample, produces no
            // output. No message is sent and the counters stay unchanged.
            if (converted.Length == 0)
            {
                return;
            }

            _appendCount++;
            // This counts 16 kHz input bytes, not the upsampled bytes. At 16000 samples per second
            // and 2 bytes per sample that is 32000 bytes per second, so the commit trace shows
            // 64000 bytes as 2.0 s.
            _appendedBytes += pcm.Length;
            var message = new JObject
            {
                ["type"] = "input_audio_buffer.append",
                ["audio"] = Convert.ToBase64String(converted)
            };
            await SendJsonAsync(message, cancellationToken);
        }

        public async ValueTask CommitAsync(CancellationToken cancellationToken)
        {
            TranscriptionLog.Trace($"{_tag} -> commit after {_appendCount} append(s), {_appendedBytes / 32000.0:0.0} s audio");
            // The counters are reset before the send, so they are zeroed even if the commit
            // message fails.
            _appendCount = 0;
            _appendedBytes = 0;
            await SendJsonAsync(new JObject { ["type"] = "input_audio_buffer.commit" }, cancellationToken);
        }

        private async Task SendJsonAsync(JObject message, CancellationToken cancellationToken)
        {
            // A session that has ended throws here before serializing the message or taking the
            // lock.
            if (!IsAlive)
            {
                throw new InvalidOperationException("The transcription session is closed.");
            }

            var bytes = Encoding.UTF8.GetBytes(message.ToString(Newtonsoft.Json.Formatting.None));
            // Cancellation while waiting for the lock throws before the try block, so it does not
            // end the session.
            await _sendLock.WaitAsync(cancellationToken);
            try
            {
                await _socket.SendAsync(bytes, WebSocketMessageType.Text, true, cancellationToken);
            }
            catch (Exception ex)
            {
                // Any failure of the send itself, including cancellation through the caller's
                // token, ends the session and is then rethrown.
                Fail("send failed: " + ex.Message);
                throw;
            }
            finally
            {
                _sendLock.Release();
            }
        }

        private async Task ReceiveLoopAsync()
        {
            // A message larger than 64 KiB arrives in several frames. They are gathered in the
            // stream until EndOfMessage is set.
            var buffer = new byte[64 * 1024];
            var message = new MemoryStream();
            try
            {
                while (IsAlive)
                {
                    message.SetLength(0);
                    WebSocketReceiveResult received;
                    do
                    {
                        // The lifetime token lets DisposeAsync cancel a pending receive. The
                        // OperationCanceledException is swallowed below without calling Fail.
                        received = await _socket.ReceiveAsync(buffer, _lifetime.Token);
                        if (received.MessageType == WebSocketMessageType.Close)
                        {
                            // A close frame from the service ends the session, and the reason is
                            // passed to the listener.
                            Fail("closed by service: " + (received.CloseStatusDescription ?? "no reason"));
                            return;
                        }

                        message.Write(buffer, 0, received.Count);
                    } while (!received.EndOfMessage);

                    // GetBuffer avoids a copy. The stream's length bounds the decode because the
                    // underlying buffer can be larger than the message.
                    HandleEvent(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                }
            }
            catch (OperationCanceledException)
            {
                // Session closed.
            }
            catch (Exception ex)
            {
                Fail("receive failed: " + ex.Message);
            }
        }

        private void HandleEvent(string json)
        {
            JObject root;
            try
            {
                root = JObject.Parse(json);
            }
            catch (Newtonsoft.Json.JsonException)
            {
                // Messages that are not valid JSON are dropped without ending the session.
                return;
            }

            switch (root.Value<string>("type"))
            {
                case "conversation.item.input_audio_transcription.delta":
                {
                    // Every delta event is counted, but only non-empty deltas reach the listener.
                    var delta = root.Value<string>("delta");
                    _deltaCount++;
                    TranscriptionLog.Trace($"{_tag} <- delta #{_deltaCount} ({delta?.Length ?? 0} chars)");
                    if (!string.IsNullOrEmpty(delta))
                    {
                        _listener.OnTranscriptDelta(delta);
                    }
                    break;
                }
                case "conversation.item.input_audio_transcription.completed":
                {
                    // The delta counter resets at each completed event. A blank transcript is
                    // traced but not forwarded.
                    var transcript = root.Value<string>("transcript");
                    TranscriptionLog.Trace($"{_tag} <- completed ({transcript?.Length ?? 0} chars, {_deltaCount} delta(s))");
                    _deltaCount = 0;
                    if (!string.IsNullOrWhiteSpace(transcript))
                    {
                        _listener.OnTranscriptCompleted(transcript);
                    }
                    break;
                }
                case "error":
                {
                    var message = root.SelectToken("error.message")?.Value<string>() ?? "service error";
                    TranscriptionLog.Lifecycle($"{_tag} <- ERROR type={root.SelectToken("error.type")?.Value<string>() ?? "?"} " +
                        $"code={root.SelectToken("error.code")?.Value<string>() ?? "?"}: {message}");
                    // Any error event ends the session through Fail. The listener receives the
                    // service's message, or "service error" if there is none.
                    Fail(message);
                    break;
                }
                default:
                    // Other event types are only traced.
                    TranscriptionLog.Trace($"{_tag} <- {root.Value<string>("type") ?? "(no type)"}");
                    break;
            }
        }

        private void Fail(string reason)
        {
            // The check and the clear hold one lock, so of concurrent failures only the first
            // notifies the listener.
            lock (_lifetime)
            {
                if (!_alive)
                {
                    return;
                }

                _alive = false;
            }
            TranscriptionLog.Lifecycle($"{_tag} session ended: {reason}");
            // The listener is called outside the lock. After this point IsAlive is false, so sends
            // throw and the receive loop stops after the current message.
            _listener.OnSessionFailed(reason);
        }

        public async ValueTask DisposeAsync()
        {
            // The flag is cleared directly rather than through Fail, so disposal never calls
            // OnSessionFailed. A Fail that runs afterwards sees the flag already cleared and
            // returns.
            _alive = false;
            _lifetime.Cancel();
            try
            {
                if (_socket.State == WebSocketState.Open)
                {
                    // The close handshake waits at most 3 s. Errors from it are ignored so that
                    // the socket and the other resources are always released.
                    using var closeCts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                    await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "done", closeCts.Token);
                }
            }
            catch
            {
            }

            _socket.Dispose();
            _lifetime.Dispose();
            _sendLock.Dispose();
        }
    }
}
