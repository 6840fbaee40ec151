/*
 * Runs the server against a separate local process that plays the transcription and translation
 * API, and checks live subtitles and chat translation end to end. It then unit-tests the audio
 * tap, the sentence splitter and chat masking directly. StartWithTranscriptionAsync starts the API
 * process first, points the server's appsettings.json at its base URL, then starts the server in
 * that same data directory. SpeakAsync feeds a tone followed by silence over the owner's audio
 * connection so that one utterance is cut. The tests then wait for the final TRANSCRIPT messages
 * and recognise the API's replies by fixed texts, such as the "[de] " prefix on translations.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using ValraLor.Transcription;

namespace ValraLor.Tests;

/// <summary>
/// Live subtitles and chat translation through the running server and the local stand-in of the
/// transcription API (stubs/TranscriptionApiStub), then the cutting, splitting and masking rules.
/// </summary>
public sealed class TranscriptionTests
{
    /// <summary>The stand-in API as a separate process on a free port.</summary>
    private sealed class TranscriptionApi : IAsyncDisposable
    {
        private readonly Process process;
        public string BaseUrl { get; }

        private TranscriptionApi(Process process, int port)
        {
            this.process = process;
            // The /v1 path is part of the base URL the server receives through appsettings.json.
            BaseUrl = $"http://127.0.0.1:{port}/v1";
        }

        private static string Assembly
        {
            get
            {
                // Beside the server's build: <root>/src/bin/<configuration>/net10.0/ValraLor.dll.
                var configuration = Directory.GetParent(ServerHarness.ServerAssembly)!.Parent!;
                // Above the configuration folder come bin and src, and above those the repository
                // root.
                string root = configuration.Parent!.Parent!.Parent!.FullName;
                return Path.Combine(root, "stubs", "TranscriptionApiStub", "bin", configuration.Name, "net10.0", "TranscriptionApiStub.dll");
            }
        }

        public static async Task<TranscriptionApi> StartAsync()
        {
            int port = ServerHarness.FreePort();
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            // The --urls option binds the API process to the chosen loopback port only.
            foreach (string arg in new[] { Assembly, "--urls", $"http://127.0.0.1:{port}" })
                info.ArgumentList.Add(arg);
            var process = Process.Start(info)!;
            // The streams are read without any handler, so their lines are discarded while the
            // pipes keep draining.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            var api = new TranscriptionApi(process, port);
            // The delay is the loop step, so the first probe runs at once and each later one
            // follows a 100 ms pause after a refusal.
            for (var deadline = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < deadline; await Task.Delay(100))
            {
                using var probe = new TcpClient();
                try
                {
                    await probe.ConnectAsync("127.0.0.1", port);
                    return api;
                }
                catch (SocketException)
                {
                }
            }
            // On timeout the API process is killed before the exception is thrown.
            await api.DisposeAsync();
            throw new TimeoutException("The transcription API stand-in did not start.");
        }

        public async ValueTask DisposeAsync()
        {
            if (!process.HasExited)
            {
                process.Kill(true);
                await process.WaitForExitAsync();
            }
            process.Dispose();
        }
    }

    private static async Task<(ServerHarness Server, TranscriptionApi Api)> StartWithTranscriptionAsync(
        IDictionary<string, string>? environment = null, bool webGateway = false)
    {
        // The API process starts first because its URL has to be written into the server's
        // settings below.
        var api = await TranscriptionApi.StartAsync();
        string dataDirectory = ServerHarness.NewDataDirectory();
        File.WriteAllText(Path.Combine(dataDirectory, "appsettings.json"),
            new JObject { ["Transcription"] = new JObject { ["Enabled"] = true, ["ApiKey"] = "test-key", ["BaseUrl"] = api.BaseUrl } }.ToString());
        return (await ServerHarness.StartAsync(environment, dataDirectory, webGateway), api);
    }

    /// <summary>
    /// Extra join fields naming the language a member speaks; the tests below expect members of
    /// another language to get translations.
    /// </summary>
    private static object Speaking(string language) => new { SpokenLanguage = language };

    /// <summary>
    /// 1.5 s of a loud 440 Hz tone, then 1.6 s of silence, in 20 ms packets at about twice real
    /// time (the tap queues at most 128 packets per speaker).
    /// </summary>
    private static async Task SpeakAsync(NativeClient audio)
    {
        // 155 packets of 20 ms: packets 0 to 74 carry the tone (1.5 s) and packets 75 to 154 stay
        // silent (1.6 s).
        for (int packet = 0; packet < 155; packet++)
        {
            // 641 bytes: the leading type byte 3, then 320 little-endian 16-bit samples, which is
            // 20 ms at 16 kHz.
            var data = new byte[641];
            data[0] = 3;
            // For packets from 75 on, the packet < 75 test ends the loop at once, leaving every
            // sample zero.
            for (int sample = 0; packet < 75 && sample < 320; sample++)
                BinaryPrimitives.WriteInt16LittleEndian(data.AsSpan(1 + 2 * sample),
                    (short)(8000 * Math.Sin(2 * Math.PI * 440 * (packet * 320 + sample) / 16000.0)));
            await audio.SendAsync(data);
            // A 50 ms pause after every fifth packet, which is 100 ms of audio, sends at about
            // twice real time, so all 155 packets take roughly 1.55 s.
            if (packet % 5 == 4)
                await Task.Delay(50);
        }
    }

    /// <summary>
    /// Each awaited final transcript depends on utterance end detection, the API round trip and
    /// delivery, which this limit covers.
    /// </summary>
    private static readonly TimeSpan TranscriptWait = TimeSpan.FromSeconds(20);

    [Fact]
    public async Task OwnerSwitchesSubtitlesOnAndOffForTheRoomAndLateJoinersAndNoAudioIsTranscribedWhileOff()
    {
        var (server, api) = await StartWithTranscriptionAsync();
        await using var sa = api; await using var s = server;
        // The startup log shows that the settings file was read and transcription is on.
        Assert.Contains("Transcription: enabled", server.Output);
        var (owner, ready) = await NativeClient.ConnectAsync(server, "Owner", Speaking("en"));
        var (guest, _) = await NativeClient.ConnectAsync(server, "Guest");
        await using var so = owner; await using var sg = guest;
        // READY tells each client whether subtitles can be offered at all.
        Assert.True((bool)ready["TranscriptionAvailable"]!);

        await owner.SendJsonAsync(new { Action = "TRANSCRIPTION_STARTED" });
        // Members already in the room get the start together with a chat notice.
        Assert.StartsWith("Live subtitles are active", (string?)(await guest.ExpectAsync("TRANSCRIPTION_STARTED"))["ChatMessage"]);
        await owner.ExpectAsync("TRANSCRIPTION_STARTED");
        var (late, _) = await NativeClient.ConnectAsync(server, "Late");
        await using var sl = late;
        // A member who joins while subtitles are on is told on joining.
        await late.ExpectAsync("TRANSCRIPTION_STARTED");

        await owner.SendJsonAsync(new { Action = "TRANSCRIPTION_STOPPED" });
        Assert.Equal("Live subtitles have been switched off.", (string?)(await guest.ExpectAsync("TRANSCRIPTION_STOPPED"))["ChatMessage"]);
        await late.ExpectAsync("TRANSCRIPTION_STOPPED");
        await owner.ExpectAsync("TRANSCRIPTION_STOPPED");
        // Audio is sent only after subtitles are off, so any TRANSCRIPT within 3 s would mean it
        // was transcribed anyway.
        var (audio, _) = await owner.ConnectAudioAsync(server);
        await using var sau = audio;
        await SpeakAsync(audio);
        Assert.True(await owner.NothingAsync(NativeClient.Json("TRANSCRIPT"), TimeSpan.FromSeconds(3)));
    }

    [Fact]
    public async Task WebOwnerSwitchesSubtitlesOnAndOff()
    {
        // In development mode the first browser in the trial room becomes its owner, as the state
        // check below confirms.
        var (server, api) = await StartWithTranscriptionAsync(new Dictionary<string, string> { ["FSRDP_DEV_MODE"] = "true" }, webGateway: true);
        await using var sa = api; await using var s = server;
        var (webOwner, state) = await WebViewer.JoinAsync(server, new { RoomId = ServerHarness.TrialRoom, DisplayName = "Web owner" });
        await using var sw = webOwner;
        Assert.True((bool)state["IsRoomOwner"]! && (bool)state["TranscriptionAvailable"]!);
        var (guest, _) = await NativeClient.ConnectAsync(server, "Guest");
        await using var sg = guest;

        // The web owner uses its own action names, yet members receive the same
        // TRANSCRIPTION_STARTED and TRANSCRIPTION_STOPPED as from a native owner.
        await webOwner.SendJsonAsync(new { Action = "WEB_TRANSCRIPTION_START" });
        await guest.ExpectAsync("TRANSCRIPTION_STARTED");
        await webOwner.ExpectAsync("TRANSCRIPTION_STARTED");
        var (lateViewer, _) = await WebViewer.JoinAsync(server, new { RoomId = ServerHarness.TrialRoom, DisplayName = "Late" });
        await using var sl = lateViewer;
        await lateViewer.ExpectAsync("TRANSCRIPTION_STARTED");

        await webOwner.SendJsonAsync(new { Action = "WEB_TRANSCRIPTION_STOP" });
        await guest.ExpectAsync("TRANSCRIPTION_STOPPED");
        await lateViewer.ExpectAsync("TRANSCRIPTION_STOPPED");
    }

    [Fact]
    public async Task WithoutAnApiKeyTheServerSaysSoAndSubtitlesStayOff()
    {
        // Enabled through the environment but with no key in either place, the server logs why it
        // stays off.
        await using var server = await ServerHarness.StartAsync(new Dictionary<string, string> { ["FSRDP_TRANSCRIPTION_ENABLED"] = "true" });
        Assert.Contains("Transcription: enabled but no API key is configured (Transcription.ApiKey or FSRDP_TRANSCRIPTION_API_KEY) — staying disabled.", server.Output);
        var (owner, ready) = await NativeClient.ConnectAsync(server, "Owner");
        var (guest, _) = await NativeClient.ConnectAsync(server, "Guest");
        await using var so = owner; await using var sg = guest;
        Assert.False((bool)ready["TranscriptionAvailable"]!);

        await owner.SendJsonAsync(new { Action = "TRANSCRIPTION_STARTED" });
        // The owner's start request has no visible effect: the guest hears nothing about it within
        // a second.
        Assert.True(await guest.NothingAsync(NativeClient.Json("TRANSCRIPTION_STARTED"), TimeSpan.FromSeconds(1)));
    }

    [Fact]
    public async Task SpeechBecomesSubtitlesForNativeAndBrowserMembersOfTheSpeakersLanguage()
    {
        var (server, api) = await StartWithTranscriptionAsync(webGateway: true);
        await using var sa = api; await using var s = server;
        var (owner, _) = await NativeClient.ConnectAsync(server, "Owner", Speaking("en"));
        await using var so = owner;
        // No reply is awaited for this action, so a fixed 300 ms pause comes before a browser
        // joins.
        await owner.SendJsonAsync(new { Action = "WEB_VIEWERS_ALLOW" });
        await Task.Delay(300);
        var (guest, _) = await NativeClient.ConnectAsync(server, "Guest", Speaking("en"));
        var (viewer, _) = await WebViewer.JoinAsync(server, new { RoomId = ServerHarness.TrialRoom, DisplayName = "Browser", SpokenLanguage = "en" });
        await using var sg = guest; await using var sv = viewer;
        await owner.SendJsonAsync(new { Action = "TRANSCRIPTION_STARTED" });
        await guest.ExpectAsync("TRANSCRIPTION_STARTED");
        var (audio, _) = await owner.ConnectAudioAsync(server);
        await using var sau = audio;

        await SpeakAsync(audio);
        // The predicate matches only transcripts marked final.
        JObject first = await guest.ExpectAsync("TRANSCRIPT", m => (bool)m["TranscriptFinal"]!, TranscriptWait);
        // Segment ids start at 0, and the first reply names the utterance number, its language and
        // its duration.
        Assert.Equal(owner.ClientId, (Guid)first["ClientId"]!);
        Assert.Equal("en", (string?)first["TranscriptLanguage"]);
        Assert.Equal(0, (long)first["TranscriptSegmentId"]!);
        Assert.StartsWith("Utterance 1 in en lasted ", (string?)first["TranscriptText"]);
        Assert.EndsWith(" milliseconds.", (string?)first["TranscriptText"]);
        // The second final transcript carries segment id 1 and the API's sentence about loudness.
        JObject second = await guest.ExpectAsync("TRANSCRIPT", m => (bool)m["TranscriptFinal"]!, TranscriptWait);
        Assert.Equal(1, (long)second["TranscriptSegmentId"]!);
        Assert.StartsWith("Its loudness was ", (string?)second["TranscriptText"]);

        // A browser member who speaks the same language gets the same text as the first native
        // transcript.
        JObject browser = await viewer.ExpectAsync("TRANSCRIPT", m => (bool)m["TranscriptFinal"]!, TranscriptWait);
        Assert.Equal((string?)first["TranscriptText"], (string?)browser["TranscriptText"]);
    }

    [Fact]
    public async Task MembersOfAnotherLanguageGetTheSameSegmentTranslated()
    {
        var (server, api) = await StartWithTranscriptionAsync();
        await using var sa = api; await using var s = server;
        var (owner, _) = await NativeClient.ConnectAsync(server, "Owner", Speaking("en"));
        var (guest, _) = await NativeClient.ConnectAsync(server, "Guest", Speaking("de"));
        await using var so = owner; await using var sg = guest;
        await owner.SendJsonAsync(new { Action = "TRANSCRIPTION_STARTED" });
        await guest.ExpectAsync("TRANSCRIPTION_STARTED");
        var (audio, _) = await owner.ConnectAudioAsync(server);
        await using var sau = audio;

        await SpeakAsync(audio);
        // The owner speaks English and receives the source transcript in English.
        JObject source = await owner.ExpectAsync("TRANSCRIPT", m => (bool)m["TranscriptFinal"]!, TranscriptWait);
        // The German guest's first TRANSCRIPT must already be final, carry the source's segment id
        // and show the API's language prefix.
        JObject translated = await guest.ExpectAsync("TRANSCRIPT", timeout: TranscriptWait);
        Assert.Equal(("de", true), ((string?)translated["TranscriptLanguage"], (bool)translated["TranscriptFinal"]!));
        Assert.Equal((long)source["TranscriptSegmentId"]!, (long)translated["TranscriptSegmentId"]!);
        Assert.Equal("[de] " + (string?)source["TranscriptText"], (string?)translated["TranscriptText"]);
    }

    [Fact]
    public async Task ChatAndWebChatAreTranslatedForOtherLanguagesKeepingCodeQuotesAndLinks()
    {
        var (server, api) = await StartWithTranscriptionAsync(webGateway: true);
        await using var sa = api; await using var s = server;
        var (owner, _) = await NativeClient.ConnectAsync(server, "Owner", Speaking("en"));
        await using var so = owner;
        await owner.SendJsonAsync(new { Action = "WEB_VIEWERS_ALLOW" });
        await Task.Delay(300);
        var (guest, _) = await NativeClient.ConnectAsync(server, "Guest", Speaking("de"));
        var (viewer, _) = await WebViewer.JoinAsync(server, new { RoomId = ServerHarness.TrialRoom, DisplayName = "Browser", SpokenLanguage = "en" });
        await using var sg = guest; await using var sv = viewer;
        // The browser is granted communication so that its chat further down is accepted.
        await owner.SendJsonAsync(new { Action = "WEB_COMMUNICATION_ALLOW", TargetClientId = viewer.ClientId });
        await viewer.ExpectAsync("WEB_COMMUNICATION_GRANTED");
        await owner.SendJsonAsync(new { Action = "TRANSCRIPTION_STARTED" });
        await guest.ExpectAsync("TRANSCRIPTION_STARTED");

        // The message mixes inline code, a link and a quoted line; the expected translation is the
        // whole message unchanged behind the prefix, so all three come through the masking intact.
        const string message = "Please run `dotnet test` and read https://example.com/a?b=1\n> the quoted reply";
        await owner.SendJsonAsync(new { Action = "CHAT", ChatMessage = message, TranslateChat = true });
        JObject chat = await guest.ExpectAsync("CHAT");
        // The original CHAT arrives first, then the translation tied to it by the same
        // ChatMessageId.
        JObject translation = await guest.ExpectAsync("CHAT_TRANSLATION");
        Assert.NotEqual(Guid.Empty, (Guid)chat["ChatMessageId"]!);
        Assert.Equal((Guid)chat["ChatMessageId"]!, (Guid)translation["ChatMessageId"]!);
        Assert.Equal((owner.ClientId, "de", "[de] " + message),
            ((Guid)translation["ClientId"]!, (string?)translation["ChatTranslationLanguage"], (string?)translation["ChatMessage"]));

        await viewer.SendJsonAsync(new { Action = "WEB_CHAT", ChatMessage = "Good morning from the browser", TranslateChat = true });
        JObject fromBrowser = await guest.ExpectAsync("CHAT_TRANSLATION");
        Assert.Equal((viewer.ClientId, "[de] Good morning from the browser"), ((Guid)fromBrowser["ClientId"]!, (string?)fromBrowser["ChatMessage"]));
        // The owner speaks English like the browser, so it gets no translation of the browser's
        // message.
        Assert.True(await owner.NothingAsync(NativeClient.Json("CHAT_TRANSLATION"), TimeSpan.FromSeconds(1)));
    }

    /// <summary>
    /// Records each callback as a string, so a test can compare the whole sequence in one
    /// assertion.
    /// </summary>
    private sealed class RecordingSink : ISpeechSink
    {
        public readonly List<string> Events = new();
        /// <summary>
        /// RunContinuationsAsynchronously keeps the awaiting test from running inside the tap's
        /// callback.
        /// </summary>
        public readonly TaskCompletionSource Removed = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public ValueTask OnSpeechBeginAsync(SpeakerKey speaker) { Events.Add("begin"); return default; }

        public ValueTask OnSpeechAudioAsync(SpeakerKey speaker, ReadOnlyMemory<byte> pcm)
        {
            // Only the first sample is recorded, since every test packet repeats one level
            // throughout.
            Events.Add(BinaryPrimitives.ReadInt16LittleEndian(pcm.Span).ToString());
            return default;
        }

        public ValueTask OnSpeechEndAsync(SpeakerKey speaker, TimeSpan audioDuration) { Events.Add($"end {audioDuration.TotalMilliseconds}"); return default; }

        public ValueTask OnSpeakerRemovedAsync(SpeakerKey speaker) { Events.Add("removed"); Removed.SetResult(); return default; }
    }

    [Fact]
    public async Task TapCutsUtterancesByLevelPreRollAndSilence()
    {
        // Threshold 250, pre-roll 100 ms (5 packets of 20 ms), silence end 200 ms (10 packets).
        var sink = new RecordingSink();
        var tap = new TranscriptionAudioTap(sink, 250, 100, 200);
        var speaker = Guid.NewGuid();
        var sent = new List<short>();
        void Send(short level, int count)
        {
            for (int i = 0; i < count; i++)
            {
                var packet = new byte[641];
                packet[0] = 3;
                for (int sample = 0; sample < 320; sample++)
                    BinaryPrimitives.WriteInt16LittleEndian(packet.AsSpan(1 + 2 * sample), level);
                // Every packet uses the same room and speaker, so all of them pass through one
                // speaker's state.
                tap.Ingest(ServerHarness.TrialRoom, speaker, packet);
            }
        }

        // Eight quiet packets at levels 1 to 8; the 100 ms pre-roll keeps only the last five,
        // levels 4 to 8.
        for (short level = 1; level <= 8; level++)
            Send(level, 1);
        // 250 reaches the threshold and starts speech: begin, then the five pre-roll packets, then
        // both loud packets.
        Send(250, 2);
        // Nine packets at 249 are 180 ms under the threshold, short of the 200 ms needed to end,
        // so they stay in the utterance.
        Send(249, 9);
        // One packet at 250 restarts the silence count.
        Send(250, 1);
        // Ten packets at 249 make 200 ms and end the utterance: 5 pre-roll + 2 + 9 + 1 + 10 = 27
        // packets, 540 ms.
        Send(249, 10);
        // After the end the pre-roll starts empty, so only these two quiet packets come before the
        // next utterance.
        Send(3, 2);
        Send(250, 1);
        // Removing the speaker ends the open utterance of 3 packets (60 ms) before the removal
        // callback.
        tap.RemoveSpeaker(ServerHarness.TrialRoom, speaker);
        // The test waits for the removal callback, up to 10 s, before reading the recorded events.
        await sink.Removed.Task.WaitAsync(TimeSpan.FromSeconds(10));

        var expected = new List<string> { "begin", "4", "5", "6", "7", "8", "250", "250" };
        expected.AddRange(Enumerable.Repeat("249", 9));
        expected.Add("250");
        expected.AddRange(Enumerable.Repeat("249", 10));
        expected.AddRange(["end 540", "begin", "3", "3", "250", "end 60", "removed"]);
        Assert.Equal(expected, sink.Events);
    }

    [Theory]
    [InlineData(" OK.+ That works for me.+ More", "OK. That works for me.", "More")]
    [InlineData(" The price is 3.+5 euros today. Next one", "The price is 3.5 euros today.", "Next one")]
    [InlineData(" Please ask Dr. Smith about it. Then we go", "Please ask Dr. Smith about it.", "Then we go")]
    [InlineData(" It works. and then it stops. Later", "It works. and then it stops.", "Later")]
    [InlineData(" Is this the first question? Yes! Another sentence here. X", "Is this the first question?|Yes! Another sentence here.", "X")]
    [InlineData(" This sentence is complete.", "", "This sentence is complete.")]
    public void SentenceSplitterCutsAtSentenceEnds(string fragments, string sentences, string rest)
    {
        // As the coordinator does it: each fragment is appended, then finished sentences are taken.
        string pending = "";
        var taken = new List<string>();
        // Each '+' in a row marks a boundary between fragments.
        foreach (string fragment in fragments.Split('+'))
        {
            pending = SentenceSplitter.Append(pending, fragment);
            taken.AddRange(SentenceSplitter.TakeCompletedSentences(ref pending));
        }
        // The rows expect that a period with nothing after it is held back, so 3.+5 joins into
        // 3.5, that Dr. and a period before a lowercase word do not cut, that OK. and Yes! stay
        // with the sentence after them, and that leading spaces are trimmed.
        Assert.Equal(sentences, string.Join("|", taken));
        Assert.Equal(rest, pending);
    }

    [Fact]
    public void ChatTranslationMasksAndRestoresCodeQuotesAndLinks()
    {
        const string message = "Run `dotnet test` first.\n> Quoted line from Anna\nSee https://example.com/a?b=1 and\n```\nvar x = 1;\n```";
        var prepared = ChatTranslationText.Prepare(message)!;
        // Inline code, the quoted line, the link and the fenced block become ⟦0⟧ to ⟦3⟧ in the
        // order they appear.
        Assert.Equal("Run ⟦0⟧ first.\n⟦1⟧\nSee ⟦2⟧ and\n⟦3⟧", prepared.Text);

        // Restore puts the original text from the message back in place of each placeholder.
        Assert.Equal("Führe `dotnet test` zuerst aus.\n> Quoted line from Anna\nSiehe https://example.com/a?b=1 und\n```\nvar x = 1;\n```",
            ChatTranslationText.Restore(prepared, message, "Führe ⟦0⟧ zuerst aus.\n⟦1⟧\nSiehe ⟦2⟧ und\n⟦3⟧"));
        // A missing placeholder (⟦3⟧), a repeated one (⟦0⟧ twice) or a reply identical to the
        // masked text each make Restore return null.
        Assert.Null(ChatTranslationText.Restore(prepared, message, "Führe ⟦0⟧ aus. ⟦1⟧ ⟦2⟧"));
        Assert.Null(ChatTranslationText.Restore(prepared, message, "⟦0⟧ ⟦0⟧ ⟦1⟧ ⟦2⟧ ⟦3⟧ zweimal"));
        Assert.Null(ChatTranslationText.Restore(prepared, message, prepared.Text));

        // Prepare refuses text that already holds a placeholder, text that looks like code, and
        // text with nothing left to translate once masked.
        Assert.Null(ChatTranslationText.Prepare("already has ⟦0⟧ inside"));
        Assert.Null(ChatTranslationText.Prepare("if (a) { b(); } else { c(); }"));
        Assert.Null(ChatTranslationText.Prepare("`only code` https://example.com"));
    }
}
