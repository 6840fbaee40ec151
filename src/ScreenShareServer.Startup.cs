/*
 * Brings the screen-share server up and runs it until the host's stop token fires. Startup copies
 * settings into the partial class's static fields, reads the license decision, and decides each
 * feature from both configuration and license, logging every outcome. Outside development mode it
 * also loads TLS certificates. It then starts two TCP listeners and several background loops,
 * waits for all of them, and clears the shared static room state on the way out. Each accepted
 * main connection reads length-prefixed packets, answers JSON PING with PONG, and forwards
 * everything else to its room. A newly joined client is sent the existing roster and any live room
 * state in a fixed order.
 */
using System.Net.Sockets;
using System.Text;
using ValraLor;
using FsRdpLicensing;
using ValraLor.WebGateway;
using Newtonsoft.Json;

internal static partial class ScreenShareServer
{
    /// <summary>
    /// Sets the static fields used by the accept loops and handlers before any listener starts,
    /// since those loops read them directly. The method returns normally only when cancellation
    /// comes from the stop token. Any other failure is written to a crash log, sets exit code 1 and
    /// is rethrown.
    /// </summary>
    internal static async Task RunApplicationAsync(ServerSettings settings, CancellationToken stoppingToken)
    {
        // The manager lives for the whole run and is disposed when this method returns; the static
        // field assigned below shares it with the rest of the class.
        using var activeLicenseManager = new ServerLicenseManager(
            settings.InstanceIdPath,
            settings.LicensePath,
            settings.DataDirectory);
        licenseManager = activeLicenseManager;
        mainPort = settings.MainPort;
        audioPort = settings.AudioPort;
        debugMessages = settings.DebugMessages;
        requiredSecret = settings.Secret;
        devMode = settings.DevelopmentMode;

        // A missing assembly version prints as "unknown" rather than failing startup.
        string serverVersion = typeof(ScreenShareServer).Assembly.GetName().Version?.ToString() ?? "unknown";
        Console.WriteLine($"ValraLor V{serverVersion}");
        Console.WriteLine($"Configuration: {settings.ConfigurationPath}");
        Console.WriteLine($"Data directory: {settings.DataDirectory}");
        Console.WriteLine($"Development mode: {devMode}");

        ServerLicenseDecision licenseDecision = licenseManager.GetDecision();
        Console.WriteLine($"Installation ID: {licenseManager.InstallationId}");
        Console.WriteLine($"License path: {licenseManager.LicensePath}");
        Console.WriteLine($"License state: {licenseDecision.State} - {licenseDecision.TechnicalMessage}");
        // If the decision carries no license, a trial license built from this installation ID and
        // the current UTC time supplies the limits. Because of this, every feature check below
        // reads a non-null license.
        LicensePayload activeStartupLicense =
            licenseDecision.License ?? TrialLicense.Create(licenseManager.InstallationId, DateTimeOffset.UtcNow);

        // The trial banner takes precedence; a decision that is neither trial nor blocked from
        // connections prints no banner at all.
        if (licenseDecision.IsTrial)
        {
            WriteTrialBanner(activeStartupLicense, licenseManager.TrialStatePath);
        }
        else if (!licenseDecision.CanAcceptConnections)
        {
            WriteUnlicensedBanner(licenseDecision);
        }

        // All four stores are rooted in the same data directory and exist before any listener is
        // started.
        roomSlotReservationStore = new RoomSlotReservationStore(settings.DataDirectory);
        supporterRoomNameReservationStore = new SupporterRoomNameReservationStore(settings.DataDirectory);
        supporterOwnerSecretStore = new SupporterOwnerSecretStore(settings.DataDirectory);
        supporterRestrictions = new SupporterRestrictionStore(settings.DataDirectory);
        // Reserved slots are counted against the active license's concurrent room limit, so a
        // trial and a paid license can report different snapshots.
        RoomSlotReservationSnapshot reservationSnapshot = roomSlotReservationStore.GetSnapshot(
            activeStartupLicense.MaxConcurrentRooms);
        Console.WriteLine($"Reserved room slots: {reservationSnapshot.ReservedSlotCount}");
        // The supporter count and lockout policy are printed only when the license carries a
        // security policy.
        if (activeStartupLicense.SecurityPolicy is not null)
        {
            Console.WriteLine(
                $"Supporter licenses: {activeStartupLicense.SupporterLicenses.Count}");
            Console.WriteLine(
                "Room-ID lockout: " +
                $"{activeStartupLicense.SecurityPolicy.MaxInvalidRoomIdAttemptsPerClient} " +
                "failed attempt(s) per client, " +
                $"{activeStartupLicense.SecurityPolicy.ClientLockoutMinutes} minute(s)");
        }
        Console.WriteLine(
            $"Supporter restrictions: {supporterRestrictions.Describe()} " +
            $"({supporterRestrictions.StatePath})");
        // Lists current restriction entries whose supporter ID matches no supporter claim in the
        // license, compared case-insensitively. For example, a restriction for "ab12" is covered
        // by a claim for "AB12", while a restriction with no matching claim is named in the
        // warning. Startup continues either way.
        string[] restrictedIdsSharedWithoutLicense = supporterRestrictions
            .List(DateTimeOffset.UtcNow)
            .Select(entry => entry.SupporterId)
            .Where(restrictedId =>
                !activeStartupLicense.SupporterLicenses.Any(claim =>
                    string.Equals(claim.SupporterId, restrictedId, StringComparison.OrdinalIgnoreCase)))
            .ToArray();
        if (restrictedIdsSharedWithoutLicense.Length > 0)
        {
            Console.WriteLine(
                "WARNING: supporter restriction(s) for ID(s) this license does not contain: " +
                string.Join(", ", restrictedIdsSharedWithoutLicense));
        }
        // The pattern binds only when the nullable timestamp has a value, so nothing is printed
        // while a slot is free.
        if (reservationSnapshot.NextAvailableAtUtc is { } nextAvailableAtUtc)
        {
            Console.WriteLine(
                $"Next room slot available: {nextAvailableAtUtc:yyyy-MM-dd HH:mm:ss} UTC");
        }
        // The gateway runs only when both the configuration and the license allow it. The branch
        // below tells "configured but refused by license" apart from plain off.
        webGatewayEnabled = settings.WebGatewayEnabled && activeStartupLicense.WebGatewayEnabled;
        if (settings.WebGatewayEnabled && !activeStartupLicense.WebGatewayEnabled)
        {
            Console.WriteLine("Web gateway: configured but not permitted by the current license — staying disabled.");
        }
        else
        {
            Console.WriteLine($"Web gateway: {(webGatewayEnabled ? "enabled" : "disabled")}");
        }
        // The browser address of the separately operated web viewer, advertised so clients can
        // offer a "Share via browser" invitation. Unset means no browser invitation.
        webViewerUrl = webGatewayEnabled ? settings.WebViewerUrl : string.Empty;
        // An empty viewer address with the gateway on is allowed; it only stops clients from
        // offering a browser invitation.
        if (webGatewayEnabled && webViewerUrl.Length == 0)
        {
            Console.WriteLine("Web viewer address: not configured — clients will not offer a browser invitation.");
        }
        else if (webGatewayEnabled)
        {
            Console.WriteLine($"Web viewer address: {webViewerUrl}");
        }
        // Recording follows the license alone; no settings switch is consulted.
        sessionRecordingEnabled = activeStartupLicense.SessionRecordingEnabled;
        Console.WriteLine($"Session recording: {(sessionRecordingEnabled ? "enabled" : "disabled")}");

        // Transcription needs three things at once: configured, licensed, and a non-blank API key.
        // The messages are checked in order, so a license refusal is reported even when the key is
        // also missing.
        transcriptionEnabled = settings.Transcription.Enabled && activeStartupLicense.TranscriptionEnabled
                               && !string.IsNullOrWhiteSpace(settings.Transcription.ApiKey);
        if (settings.Transcription.Enabled && !activeStartupLicense.TranscriptionEnabled)
        {
            Console.WriteLine("Transcription: configured but not permitted by the current license — staying disabled.");
        }
        else if (settings.Transcription.Enabled && string.IsNullOrWhiteSpace(settings.Transcription.ApiKey))
        {
            Console.WriteLine(
                "Transcription: enabled but no API key is configured (Transcription.ApiKey or " +
                "FSRDP_TRANSCRIPTION_API_KEY) — staying disabled.");
        }
        else if (transcriptionEnabled)
        {
            Console.WriteLine(
                "Transcription: enabled — backend " + settings.Transcription.Backend + ", " +
                "models " + settings.Transcription.TranscriptionModel + " + " +
                settings.Transcription.TranslationModel);
        }
        else
        {
            Console.WriteLine("Transcription: disabled");
        }

        // The backend name is checked only when transcription is effectively on. An unknown name
        // then aborts startup by throwing before any listener is created. With transcription off,
        // the name is never examined.
        if (transcriptionEnabled)
        {
            // OpenAI is the only supported transcription backend.
            if (!settings.Transcription.Backend.Equals("OpenAI",
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    "Unknown transcription backend '" + settings.Transcription.Backend + "'. " +
                    "Supported: OpenAI.");
            }

            // One backend and one dispatcher are shared by the coordinator and the chat
            // translator. The audio tap feeds the coordinator using the configured voice
            // threshold, pre-roll and silence timing.
            var backend = new ValraLor.Transcription.OpenAiTranscriptionBackend(settings.Transcription);
            ValraLor.Transcription.TranscriptionLog.Verbose = settings.DebugMessages;
            var dispatcher = new TranscriptDispatcher();
            transcriptionCoordinator = new ValraLor.Transcription.TranscriptionCoordinator(backend, dispatcher);
            chatTranslator = new ValraLor.Transcription.ChatTranslator(backend, dispatcher);
            transcriptionTap = new ValraLor.Transcription.TranscriptionAudioTap(
                transcriptionCoordinator,
                settings.Transcription.VoiceActivityThresholdRms,
                settings.Transcription.PreRollMilliseconds,
                settings.Transcription.UtteranceSilenceMilliseconds);
        }

        // The trial branch is tested first, so a trial server with demo rooms configured prints
        // the trial-room message whatever the license's demo flag says.
        demoModeEnabled = settings.DemoModeEnabled && activeStartupLicense.DemoModeEnabled;
        if (settings.DemoModeEnabled && licenseDecision.IsTrial)
        {
            Console.WriteLine(
                "Demo rooms: configured, but this server is unlicensed — the trial room takes their place " +
                "(see TRIAL_MODE_CONCEPT.md).");
        }
        else if (settings.DemoModeEnabled && !activeStartupLicense.DemoModeEnabled)
        {
            Console.WriteLine("Demo rooms: configured but not permitted by the current license — staying disabled.");
        }
        else if (demoModeEnabled)
        {
            Console.WriteLine(
                $"Demo rooms: enabled — up to {activeStartupLicense.MaxConcurrentDemoRooms} concurrent, " +
                $"{activeStartupLicense.DemoRoomDurationMinutes} minute(s) each, " +
                $"{activeStartupLicense.MaxDemoParticipantsPerRoom} participant(s) + " +
                $"{activeStartupLicense.MaxDemoViewersPerRoom} browser viewer(s)");
        }
        else
        {
            Console.WriteLine("Demo rooms: disabled");
        }

        // In development mode no certificate is loaded. The finally block mirrors this by
        // disposing certificates only outside development mode.
        if (!devMode)
        {
            certificateBundle = LoadTlsCertificates(
                settings.CertificatePath,
                settings.CertificatePassword,
                persistPrivateKey: true);
            cert = SelectServerCertificate(certificateBundle);
            // A certificate that does not fit the license produces only a warning; the server
            // still starts.
            string? certificateProblem = LicenseCertificateValidator.Validate(
                cert,
                activeStartupLicense,
                certificateBundle);
            if (!string.IsNullOrWhiteSpace(certificateProblem))
            {
                Console.WriteLine($"WARNING: {certificateProblem}");
            }
            Console.WriteLine(
                $"TLS certificate loaded: {cert.Subject}, valid until {cert.NotAfter:yyyy-MM-dd}");
            // An empty licensed host means no host name is pinned by the license.
            Console.WriteLine(
                activeStartupLicense.LicensedServerHost.Length > 0
                    ? $"Licensed server host: {activeStartupLicense.LicensedServerHost}"
                    : "Licensed server host: none — the certificate's own host name decides who can reach this server.");
            // The gateway certificate is loaded only when the gateway is enabled and a path is
            // set; otherwise it is not assigned here.
            if (webGatewayEnabled && !string.IsNullOrWhiteSpace(settings.WebGatewayCertificatePath))
            {
                webGatewayCertificateBundle = LoadTlsCertificates(
                    settings.WebGatewayCertificatePath,
                    settings.WebGatewayCertificatePassword,
                    persistPrivateKey: true);
                webGatewayCert = SelectServerCertificate(webGatewayCertificateBundle);
                Console.WriteLine(
                    $"Web gateway TLS certificate loaded: {webGatewayCert.Subject}, " +
                    $"valid until {webGatewayCert.NotAfter:yyyy-MM-dd}");
            }
        }

        // This runs after certificate loading, so a certificate failure throws before this call is
        // reached.
        licenseManager.EnsureInstallationIdPersisted();
        // A null or empty secret disables secret protection.
        if (!string.IsNullOrEmpty(requiredSecret))
        {
            Console.WriteLine("Secret protection: enabled");
        }
        else
        {
            Console.WriteLine("Secret protection: DISABLED (no secret is configured)");
        }

        Console.WriteLine("Screen Share Server starting...");
        Console.WriteLine($"Main channel listening on port: {mainPort}");
        Console.WriteLine($"Audio channel listening on port: {audioPort}");
        Console.WriteLine($"Debug messages: {(debugMessages ? "ON" : "OFF")}");
        // A retention of zero or fewer days is reported as OFF.
        Console.WriteLine(
            settings.LogRetentionDays > 0
                ? $"Log retention: {settings.LogRetentionDays} day(s) ({settings.LogDirectory})"
                : $"Log retention: OFF - log files are never deleted ({settings.LogDirectory})");

        // Both listeners are only created here; starting them happens inside the try, so a start
        // failure such as a port already in use reaches the crash handler and the cleanup below.
        listener = TcpListener.Create(mainPort);
        audioListener = TcpListener.Create(audioPort);

        try
        {
            listener.Start();
            audioListener.Start();

            // Every loop shares the stop token. Task.WhenAll completes only after every task has
            // ended, so the run does not end while any other loop is still waiting on the token.
            var serverTask = RunServerAsync(stoppingToken);
            var audioTask = RunAudioServerAsync(stoppingToken);
            var mediaActivitySweepTask = RunMediaActivitySweepAsync(stoppingToken);
            var supporterRestrictionSweepTask = RunSupporterRestrictionSweepAsync(stoppingToken);
            var ownedRoomSweepTask = RunOwnedRoomSweepAsync(stoppingToken);
            var logRetentionTask = RunLogRetentionSweepAsync(
                settings.LogDirectory,
                settings.LogRetentionDays,
                stoppingToken);
            // A disabled gateway contributes an already completed task, which keeps the WhenAll
            // list fixed.
            var webGatewayTask = webGatewayEnabled
                ? RunWebGatewayAsync(settings, stoppingToken)
                : Task.CompletedTask;
            // If this throws OperationCanceledException while the stop token is set, the run ends
            // quietly. The same exception without a stop request falls through to the general
            // handler.
            await Task.WhenAll(
                serverTask,
                audioTask,
                mediaActivitySweepTask,
                supporterRestrictionSweepTask,
                ownedRoomSweepTask,
                logRetentionTask,
                webGatewayTask);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Expected when the host's stop token fires.
            Console.WriteLine("Server stopped.");
        }
        catch (Exception exception)
        {
            // Put the cause in the log, then rethrow so the host still ends the run unhealthy.
            string? crashPath = CrashLogger.WriteCrashLog(
                "Fatal failure in the server listener loops", exception, true);
            Console.Error.WriteLine($"Fatal server error: {exception.Message}");
            Console.Error.WriteLine($"Details: {crashPath}");
            // The exit code is set before rethrowing, so the process reports failure.
            Environment.ExitCode = 1;
            throw;
        }
        finally
        {
            // Each teardown step is wrapped separately so one failure does not skip the rest.
            // Stopping the listeners ends any pending accept.
            try { listener.Stop(); } catch { }
            try { audioListener.Stop(); } catch { }
            // Open audio sockets are closed before the table is cleared, so no client keeps a
            // socket after shutdown.
            foreach (AudioClientConnection audioClient in audioClients.Values)
            {
                try { audioClient.Client.Close(); } catch { }
            }
            audioClients.Clear();
            // Each room token is cancelled and then disposed. The cancel is guarded because
            // registered callbacks can throw from Cancel.
            foreach (CancellationTokenSource cts in roomCancellationTokens.Values)
            {
                try { cts.Cancel(); } catch { }
                cts.Dispose();
            }
            roomCancellationTokens.Clear();
            // Pending reconnect waits on owned rooms are cancelled the same way; ownerships
            // without one are skipped.
            foreach (RoomOwnership ownership in roomOwnerships.Values)
            {
                CancellationTokenSource? reconnectCts = ownership.ReconnectCancellation;
                if (reconnectCts is not null)
                {
                    try { reconnectCts.Cancel(); } catch { }
                    reconnectCts.Dispose();
                }
            }
            // These static tables are emptied, so the partial class holds no room state after the
            // run.
            roomOwnerships.Clear();
            roomExpirations.Clear();
            expiredRooms.Clear();
            reservedRoomIds.Clear();
            // Certificates are released only where they were loaded. The gateway certificate may
            // never have been set, hence the null-conditional call.
            if (!devMode)
            {
                cert.Dispose();
                cert = null;
                webGatewayCert?.Dispose();
                webGatewayCert = null;
            }
        }
    }

    /// <summary>
    /// Accepts main-channel clients until cancelled. Blocked endpoints are dropped first. A slot is
    /// then taken without waiting, and the handler runs fire-and-forget so the loop can accept the
    /// next client at once.
    /// </summary>
    private static async Task RunServerAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var client = await listener.AcceptTcpClientAsync(cancellationToken);
                // The block check comes before the slot is taken, so a blocked peer never uses up
                // a connection slot.
                if (FileLogger.IsBlocked(FileLogger.GetRemoteEndpoint(client)))
                {
                    client.Close();
                    continue;
                }
                // Wait(0) returns at once. When every slot is in use the client is logged and
                // closed instead of queued.
                if (!mainConnectionSlots.Wait(0))
                {
                    FileLogger.Log(client, $"Main connection limit ({MAX_MAIN_CONNECTIONS}) reached");
                    client.Close();
                    continue;
                }

                // The task is discarded on purpose; the wrapper's finally gives the slot back
                // whether the handler succeeds or throws.
                _ = RunMainClientWithSlotAsync(client);
            }
            catch (OperationCanceledException)
            {
                // Cancellation from the accept call ends the loop and completes the task normally.
                break;
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine($"Error accepting client: {exception.Message}");
                if (!cancellationToken.IsCancellationRequested)
                {
                    // A one-second pause after an unexpected accept error keeps a repeating
                    // failure from spinning the loop. If the token fires during the pause, the
                    // cancellation leaves the method and the task ends cancelled, which startup
                    // treats as a normal stop.
                    await Task.Delay(1000, cancellationToken);
                }
            }
        }
    }

    /// <summary>
    /// Same shape as the main accept loop, with its own block check, semaphore and limit for the
    /// audio channel.
    /// </summary>
    private static async Task RunAudioServerAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var client = await audioListener.AcceptTcpClientAsync(cancellationToken);
                if (FileLogger.IsBlocked(FileLogger.GetRemoteEndpoint(client)))
                {
                    client.Close();
                    continue;
                }
                if (!audioConnectionSlots.Wait(0))
                {
                    FileLogger.Log(client, $"Audio connection limit ({MAX_AUDIO_CONNECTIONS}) reached");
                    client.Close();
                    continue;
                }

                _ = RunAudioClientWithSlotAsync(client);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine($"Error accepting audio client: {exception.Message}");
                if (!cancellationToken.IsCancellationRequested)
                {
                    await Task.Delay(1000, cancellationToken);
                }
            }
        }
    }

    /// <summary>
    /// Ties a main slot to the client's lifetime: the slot is released in finally, and an exception
    /// from the handler ends up in the discarded task.
    /// </summary>
    private static async Task RunMainClientWithSlotAsync(TcpClient client)
    {
        try
        {
            await HandleClientAsync(client);
        }
        finally
        {
            mainConnectionSlots.Release();
        }
    }

    /// <summary>
    /// Audio counterpart of the main-slot wrapper, releasing an audio slot when the client handler
    /// ends.
    /// </summary>
    private static async Task RunAudioClientWithSlotAsync(TcpClient client)
    {
        try
        {
            await HandleAudioClientAsync(client);
        }
        finally
        {
            audioConnectionSlots.Release();
        }
    }

    /// <summary>
    /// Accepts the four header bytes as text only if every byte is printable ASCII, 32 through 126.
    /// The text is then trimmed, and four spaces give false. For example, a binary length whose
    /// first byte is 0x10 fails on that byte.
    /// </summary>
    private static bool TryReadAsPlainText(byte[] lengthBytes, out string text)
    {
        foreach (byte value in lengthBytes)
        {
            if (value is < 32 or > 126)
            {
                text = string.Empty;
                return false;
            }
        }

        text = Encoding.ASCII.GetString(lengthBytes).Trim();
        return text.Length > 0;
    }

    /// <summary>
    /// Reads frames made of a 4-byte length in the machine's byte order followed by that many
    /// bytes. The loop ends on a clean end of stream, an explicit disconnect, or an exception;
    /// exceptions are logged here and not rethrown.
    /// </summary>
    private static async Task ProcessClientCommunicationAsync(ClientConnection clientInfo, Stream stream)
    {
        try
        {
            while (clientInfo.Client.Connected)
            {
                // A fresh header array is made each round, because the same array is passed on to
                // the broadcast together with the body.
                byte[] lengthBytes = new byte[4];
                int totalRead = await ReadExactlyAsync(stream, lengthBytes, 0, 4);
                // ReadExactlyAsync also returns 0 for a header cut short, so a partial header is
                // treated like a closed connection.
                if (totalRead == 0)
                {
                    break;
                }

                int intLength = BitConverter.ToInt32(lengthBytes, 0);
                // Valid lengths run from 1 to 100,000,000 bytes. A header reading 150,000,000 is
                // rejected before any buffer is allocated, and the throw ends the connection as a
                // protocol violation.
                if (intLength is <= 0 or > 100000000)
                {
                    throw new InvalidDataException($"Invalid packet length: {intLength}");
                }

                byte[] data = new byte[intLength];
                totalRead = await ReadExactlyAsync(stream, data, 0, intLength);
                if (totalRead == 0)
                {
                    break;
                }

                // Only bodies starting with '{' are parsed. A PING is answered and not forwarded.
                // Any other JSON, or text that fails to parse as JSON, is forwarded unchanged.
                if (data.Length > 0 && data[0] == '{')
                {
                    string jsonText = Encoding.UTF8.GetString(data);
                    try
                    {
                        var dto = JsonConvert.DeserializeObject<FsCSDMO.FSCommunicationDTO>(jsonText);
                        if (dto?.Action == "PING")
                        {
                            await SendPongAsync(clientInfo);
                            continue;
                        }
                    }
                    catch (JsonException)
                    {
                    }
                }

                await BroadcastDataToRoomAsync(clientInfo, lengthBytes, data);
                // Checked after the broadcast, so the packet that asked for the disconnect is
                // still delivered first.
                if (clientInfo.ExplicitDisconnectRequested)
                {
                    break;
                }
            }
        }
        catch (Exception exception)
        {
            // Protocol violations go to the event log under the client's remote address; other
            // errors go only to the console.
            if (exception is InvalidDataException)
            {
                FileLogger.LogEvent(
                    clientInfo.RemoteAddress,
                    $"Protocol violation by {clientInfo.ComputerName} in room {clientInfo.RoomId}: {exception.Message}");
            }
            else
            {
                Console.WriteLine($"Communication error with {clientInfo.ComputerName}: {exception.Message}");
            }
        }
    }

    /// <summary>
    /// Keeps reading until count bytes have arrived. If the stream ends early it returns 0 and
    /// drops the bytes already read, so callers cannot tell a partial read from none. For example,
    /// with count 4, reading 2 bytes and then 0 returns 0.
    /// </summary>
    private static async Task<int> ReadExactlyAsync(
        Stream stream,
        byte[] buffer,
        int offset,
        int count,
        CancellationToken cancellationToken = default)
    {
        int totalRead = 0;
        while (totalRead < count)
        {
            int bytesRead = await stream.ReadAsync(
                buffer.AsMemory(offset + totalRead, count - totalRead),
                cancellationToken);
            if (bytesRead == 0)
            {
                return 0;
            }
            totalRead += bytesRead;
        }

        return totalRead;
    }

    /// <summary>
    /// Brings a late joiner up to date in a fixed order. First come READY rows for existing
    /// members, then the media state, owner mutes, recording and transcription notices. With the
    /// gateway on, the broadcast state and browser member rows follow. A send that times out throws
    /// IOException, which stops the rest.
    /// </summary>
    private static async Task SendRosterToNewClientAsync(
        ClientConnection newClient,
        ServerLicenseDecision licenseDecision)
    {
        List<ClientConnection> existingClients;
        // Only a copy of the member list is taken under the lock. The sends happen after the lock
        // is released, so a slow new client does not hold the lock during network I/O.
        lock (rooms)
        {
            // An unknown room gives an empty roster, and the new client is left out by ClientId.
            existingClients = rooms.TryGetValue(newClient.RoomId, out var list)
                ? list.Where(c => c.ClientId != newClient.ClientId).ToList()
                : new List<ClientConnection>();
        }

        foreach (var existing in existingClients)
        {
            // The current sharer is looked up for each row, so rows can differ if sharing changes
            // during the loop. GuestAutoShare is reported true only for supporters.
            var rosterMsg = new FsCSDMO.FSCommunicationDTO
            {
                Action = "READY",
                RoomId = newClient.RoomId,
                ClientId = existing.ClientId,
                ComputerName = existing.ComputerName,
                DisplayName = GetDisplayName(existing),
                CurrentSharerId = GetCurrentSharer(newClient.RoomId),
                SupporterId = existing.SupporterId,
                IsSupporter = existing.IsSupporter,
                IsRoomOwner = existing.IsRoomOwner,
                SpokenLanguage = existing.SpokenLanguage,
                MicrophoneLive = existing.MicrophoneOn,
                SpeakerLive = existing.SpeakerOn,
                GuestAutoShare = existing.IsSupporter && existing.GuestAutoShare,
            };
            ApplyRoomExpirationMetadata(rosterMsg, newClient.RoomId);
            ApplyWebViewersMetadata(rosterMsg, newClient.RoomId);
            byte[] roomMessageBytes = Encoding.UTF8.GetBytes(rosterMsg.JsonSerialize());
            byte[] roomMessageLength = BitConverter.GetBytes(roomMessageBytes.Length);
            if (!await TrySendPacketAsync(
                    newClient.Stream,
                    newClient.StreamLock,
                    roomMessageLength,
                    roomMessageBytes))
            {
                throw new IOException("The new client did not accept its roster within the send timeout.");
            }
        }
        FsCSDMO.FSCommunicationDTO mediaMessage;
        lock (rooms)
        {
            // Creates the room's media state if none exists yet, so a late joiner always receives
            // one. The message is built under the lock, so it matches one consistent state.
            RoomMediaState mediaState = GetOrCreateRoomMediaStateLocked(newClient.RoomId);
            // The participant cap is null when the decision carries no license.
            mediaMessage = BuildMediaStateMessage(
                newClient.RoomId,
                mediaState,
                licenseDecision.License?.MaxParticipantsPerRoom);
        }
        byte[] mediaMessageBytes = Encoding.UTF8.GetBytes(mediaMessage.JsonSerialize());
        byte[] mediaMessageLength = BitConverter.GetBytes(mediaMessageBytes.Length);
        if (!await TrySendPacketAsync(
                newClient.Stream,
                newClient.StreamLock,
                mediaMessageLength,
                mediaMessageBytes))
        {
            throw new IOException("The new client did not accept its media state within the send timeout.");
        }

        // Owner-imposed audio mutes that arrived before this client joined. Sent after READY so the
        // client resolves the muted row (by ClientId) only once it exists.
        foreach ((Guid mutedClientId, bool mutedMicrophone, bool mutedSpeaker) in
                 roomAudioModeration.SnapshotRoom(newClient.RoomId))
        {
            var audioStateMessage = new FsCSDMO.FSCommunicationDTO
            {
                Action = "PARTICIPANT_AUDIO_STATE",
                RoomId = newClient.RoomId,
                TargetClientId = mutedClientId,
                MicrophoneMutedByOwner = mutedMicrophone,
                SpeakerMutedByOwner = mutedSpeaker,
            };
            byte[] audioStateBytes = Encoding.UTF8.GetBytes(audioStateMessage.JsonSerialize());
            byte[] audioStateLength = BitConverter.GetBytes(audioStateBytes.Length);
            if (!await TrySendPacketAsync(
                    newClient.Stream,
                    newClient.StreamLock,
                    audioStateLength,
                    audioStateBytes))
            {
                throw new IOException("The new client did not accept the audio moderation state within the send timeout.");
            }
        }

        // Room-level state a late joiner missed: an active recording or transcription session is
        // replayed here. Sent after the media state.
        if (GetRecordingActive(newClient.RoomId))
        {
            // Uses a fixed notice text, since the late joiner did not see the original start
            // message.
            var recordingStateMessage = new FsCSDMO.FSCommunicationDTO
            {
                Action = "RECORDING_STARTED",
                RoomId = newClient.RoomId,
                ChatMessage = "The room owner has started recording this session.",
            };
            byte[] recordingStateBytes = Encoding.UTF8.GetBytes(recordingStateMessage.JsonSerialize());
            byte[] recordingStateLength = BitConverter.GetBytes(recordingStateBytes.Length);
            if (!await TrySendPacketAsync(
                    newClient.Stream,
                    newClient.StreamLock,
                    recordingStateLength,
                    recordingStateBytes))
            {
                throw new IOException("The new client did not accept the recording state within the send timeout.");
            }
        }

        if (GetTranscriptionActive(newClient.RoomId))
        {
            var transcriptionStateMessage = new FsCSDMO.FSCommunicationDTO
            {
                Action = "TRANSCRIPTION_STARTED",
                RoomId = newClient.RoomId,
                ChatMessage = "Live subtitles are active in this room. Speech and chat messages are processed by an external service.",
            };
            byte[] transcriptionStateBytes = Encoding.UTF8.GetBytes(transcriptionStateMessage.JsonSerialize());
            byte[] transcriptionStateLength = BitConverter.GetBytes(transcriptionStateBytes.Length);
            if (!await TrySendPacketAsync(
                    newClient.Stream,
                    newClient.StreamLock,
                    transcriptionStateLength,
                    transcriptionStateBytes))
            {
                throw new IOException("The new client did not accept the transcription state within the send timeout.");
            }
        }

        // Browser-side members are tracked on the gateway, not here — replay them too, or someone who
        // opens the room link late sees a room with no participant list at all.
        if (!webGatewayEnabled)
        {
            // Without the gateway, the roster ends here: no broadcast state and no browser member
            // rows are sent.
            return;
        }

        if (GetBroadcastActive(newClient.RoomId))
        {
            byte[] broadcastStateBytes = Encoding.UTF8.GetBytes(
                BuildBroadcastStateMessage(newClient.RoomId).JsonSerialize());
            byte[] broadcastStateLength = BitConverter.GetBytes(broadcastStateBytes.Length);
            if (!await TrySendPacketAsync(
                    newClient.Stream,
                    newClient.StreamLock,
                    broadcastStateLength,
                    broadcastStateBytes))
            {
                throw new IOException("The new client did not accept the broadcast state within the send timeout.");
            }
        }

        // Browser members come from the gateway registry's snapshot of this room.
        foreach (GatewayViewerSession viewer in gatewayRegistry.SnapshotRoom(newClient.RoomId))
        {
            if (viewer.IsBroadcastViewer)
            {
                // Broadcast watchers are not room members; they never get a roster row.
                continue;
            }
            // Browser rows reuse DisplayName as ComputerName, send a missing grant as Guid.Empty,
            // and mark communication allowed when chat or microphone is allowed. Only expiration
            // metadata is applied to these rows.
            var webViewerMessage = new FsCSDMO.FSCommunicationDTO
            {
                Action = "READY",
                RoomId = newClient.RoomId,
                ClientId = viewer.ClientId,
                ComputerName = viewer.DisplayName,
                DisplayName = viewer.DisplayName,
                CurrentSharerId = GetCurrentSharer(newClient.RoomId),
                IsWebViewer = true,
                IsRoomOwner = viewer.IsRoomOwner,
                SpokenLanguage = viewer.SpokenLanguage,
                CommunicationGrantId = viewer.CommunicationGrantId ?? Guid.Empty,
                CommunicationAllowed = viewer.ChatAllowed || viewer.MicrophoneAllowed,
                ChatAllowed = viewer.ChatAllowed,
                MicrophoneAllowed = viewer.MicrophoneAllowed,
            };
            ApplyRoomExpirationMetadata(webViewerMessage, newClient.RoomId);
            byte[] webViewerMessageBytes = Encoding.UTF8.GetBytes(webViewerMessage.JsonSerialize());
            byte[] webViewerMessageLength = BitConverter.GetBytes(webViewerMessageBytes.Length);
            if (!await TrySendPacketAsync(
                    newClient.Stream,
                    newClient.StreamLock,
                    webViewerMessageLength,
                    webViewerMessageBytes))
            {
                throw new IOException("The new client did not accept its gateway roster within the send timeout.");
            }
        }
    }

    /// <summary>
    /// A PONG that cannot be sent within the timeout throws IOException. That exception escapes to
    /// the read loop's handler, which logs it and ends the connection.
    /// </summary>
    private static async Task SendPongAsync(ClientConnection clientInfo)
    {
        var pongMessage = new FsCSDMO.FSCommunicationDTO
        {
            Action = "PONG",
        };
        byte[] pongBytes = Encoding.UTF8.GetBytes(pongMessage.JsonSerialize());
        byte[] pongLength = BitConverter.GetBytes(pongBytes.Length);
        if (!await TrySendPacketAsync(
                clientInfo.Stream,
                clientInfo.StreamLock,
                pongLength,
                pongBytes))
        {
            throw new IOException("The client did not accept PONG within the send timeout.");
        }
    }

    /// <summary>
    /// Bounds chat text before it is logged, so a single huge message cannot blow up the log.
    /// Cuts on a UTF-16 boundary so an emoji's surrogate pair is never split.
    /// </summary>
    private static string TruncateForLog(string? text)
    {
        if (string.IsNullOrEmpty(text) || text.Length <= MAX_LOGGED_CHAT_CHARS)
        {
            return text ?? string.Empty;
        }

        // If the last kept char is a high surrogate, the cut moves back one so its pair stays
        // whole. For example, with a limit of 10 and a high surrogate at index 9, the cut drops to
        // 9. The appended suffix makes the result slightly longer than the limit.
        int cut = MAX_LOGGED_CHAT_CHARS;
        if (char.IsHighSurrogate(text[cut - 1]))
        {
            cut--;
        }
        return text[..cut] + "... (truncated)";
    }

    /// <summary>
    /// Records an action the sender had no permission for in the event log.
    /// </summary>
    private static void LogRejectedAction(ClientConnection sender, string message)
    {
        FileLogger.LogEvent(sender.RemoteAddress, message);
    }

    /// <summary>
    /// Only writes console lines; it changes no state. A null DTO returns at once, unknown actions
    /// are ignored, and any exception is caught and printed instead of propagating. For CHAT only
    /// the sender is printed, never the text. REMOTECONTROL_ALLOW prints its ChatMessage truncated.
    /// </summary>
    private static void HandleJsonAction(FsCSDMO.FSCommunicationDTO dto)
    {
        try
        {
            if (dto is null)
            {
                return;
            }

            switch (dto.Action)
            {
                case "REMOTECONTROL_ALLOW":
                    Console.WriteLine(
                        $"Client {dto.ComputerName} granted remote control to {TruncateForLog(dto.ChatMessage)} in room {dto.RoomId}");
                    break;
                case "REMOTECONTROL_REVOKE":
                    Console.WriteLine($"Client {dto.ComputerName} revoked remote control in room {dto.RoomId}");
                    break;
                case "WEB_VIEWERS_ALLOW":
                    Console.WriteLine($"Client {dto.ComputerName} allowed web viewers in room {dto.RoomId}");
                    break;
                case "WEB_VIEWERS_REVOKE":
                    Console.WriteLine($"Client {dto.ComputerName} disallowed web viewers in room {dto.RoomId}");
                    break;
                case "CHAT":
                    Console.WriteLine($"Chat from {GetDisplayName(dto)} ({dto.ComputerName}) in room {dto.RoomId}");
                    break;
                case "UPDATE_DISPLAY_NAME":
                    Console.WriteLine($"Client {dto.ComputerName} changed display name to {GetDisplayName(dto)}");
                    break;
                case "UPDATE_SPOKEN_LANGUAGE":
                    Console.WriteLine(
                        $"Client {dto.ComputerName} changed spoken language to {dto.SpokenLanguage ?? "(none)"}");
                    break;
                case "BYEBYE":
                    Console.WriteLine($"Client {dto.ComputerName} left the room");
                    break;
            }
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine($"Error in HandleJsonAction: {exception.Message}");
        }
    }
}
