/*
 * Hosts the web gateway and the periodic enforcement of blocked supporter licenses for
 * ScreenShareServer. RunWebGatewayAsync builds a Kestrel app. It serves embedded assets, a version
 * string, legal links and a login QR code as SVG, and it hands upgraded /ws requests to
 * HandleGatewaySessionAsync. A background sweep checks every supporter license claim. For each
 * blocked supporter it releases their reserved room names and owner secrets once per block, then
 * kicks their connected clients. When a web owner's socket closes, the owner role passes to
 * another open owner session, or the room closes at once on a deliberate leave, or a cancellable
 * close is scheduled after a grace period through a shared pending-close map. Broadcast viewer
 * admission, broadcast-state messages and ending a broadcast share the gateway registry and the
 * roomBroadcastActive state.
 */
using System.Collections;
using System.Net;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using FsCSDMO;
using Newtonsoft.Json;
using FsRdpLicensing;
using ValraLor;
using ValraLor.WebGateway;
using QRCoder;

internal static partial class ScreenShareServer
{
    /// <summary>
    /// Loops until stoppingToken is cancelled and waits before each sweep, so the first sweep runs
    /// one interval after start.
    /// </summary>
    static async Task RunSupporterRestrictionSweepAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            // The delay sits outside the try, so cancellation during the wait ends the loop by
            // throwing OperationCanceledException to the caller. Only errors from the sweep itself
            // are caught and logged, so one failed sweep does not stop later ones.
            await Task.Delay(SupporterRestrictionSweepInterval, stoppingToken);
            try
            {
                await SweepRestrictedSupportersAsync();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[RESTRICTIONS] Sweep error: " + ex.Message);
            }
        }
    }

    static async Task SweepRestrictedSupportersAsync()
    {
        // With no license manager, or no license payload in the current decision, there is nothing
        // to evaluate. The sweep then returns before touching the released-set or any client.
        if (licenseManager?.GetDecision().License is not LicensePayload license)
        {
            return;
        }

        DateTimeOffset now = DateTimeOffset.UtcNow;
        // Ordinal comparison, so supporter IDs that differ only in letter case count as different
        // supporters.
        HashSet<string> blockedSupporterIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (SupporterLicenseClaim support in license.SupporterLicenses)
        {
            // Only the Blocked restriction triggers a release and a disconnect; any other
            // restriction result is ignored by this sweep.
            if (supporterRestrictions.Evaluate(support.SupporterId, now).Restriction == SupporterRestriction.Blocked)
            {
                blockedSupporterIds.Add(support.SupporterId);
            }
        }

        // Blocked holdings — reserved room names and browser owner secrets — are released as soon as a block
        // exists, even with no connected client. The released-set makes the release one-shot per block.
        foreach (string supporterId in blockedSupporterIds)
        {
            // Called on every sweep for every blocked ID; the released-set check inside makes
            // every call after the first return immediately.
            ReleaseBlockedSupporterHoldings(supporterId);
        }

        // Runs after the release loop, so IDs blocked in this sweep stay in the set. Example: A is
        // blocked in sweep 1 and added. In sweep 2 A is restored and removed. In sweep 3 A is
        // blocked again, so the release runs again. IDs no longer present in the license are
        // pruned the same way.
        lock (releasedBlockedSupporters)
        {
            // A restored supporter earns a fresh release if they are ever blocked again.
            releasedBlockedSupporters.RemoveWhere(id => !blockedSupporterIds.Contains(id));
        }

        // No blocked supporters means no connected client can match, so the room scan is skipped.
        if (blockedSupporterIds.Count == 0)
        {
            return;
        }

        // Targets are gathered under the rooms lock and handled after it is released, because C#
        // does not allow await inside a lock statement and each disconnect awaits a network send.
        List<ClientConnection> targets = new List<ClientConnection>();
        lock (rooms)
        {
            foreach (List<ClientConnection> roomClients in rooms.Values)
            {
                foreach (ClientConnection client in roomClients)
                {
                    // Clients without a supporter ID are never targeted.
                    if (!string.IsNullOrEmpty(client.SupporterId)
                        && blockedSupporterIds.Contains(client.SupporterId))
                    {
                        targets.Add(client);
                    }
                }
            }
        }

        foreach (ClientConnection target in targets)
        {
            // Disconnects run one after another, so a slow send to one client delays the ones
            // after it.
            await DisconnectBlockedSupporterAsync(target);
        }
    }

    /// <summary>
    /// On a supporter's transition to blocked, releases the supporter's reserved room names and stored
    /// browser owner secrets. Runs once per block.
    /// </summary>
    static void ReleaseBlockedSupporterHoldings(string supporterId)
    {
        lock (releasedBlockedSupporters)
        {
            // HashSet.Add returns false when the ID is already present. Because the check and the
            // insert happen together under the lock, concurrent calls for the same supporter
            // release the holdings only once per block.
            if (!releasedBlockedSupporters.Add(supporterId))
            {
                return;
            }
        }

        // A supporter with no reserved names produces no log line.
        IReadOnlyList<string> releasedRoomNames = supporterRoomNameReservationStore.ReleaseAll(supporterId);
        if (releasedRoomNames.Count > 0)
        {
            FileLogger.LogEvent(null, "[RESTRICTIONS] Blocked supporter " + supporterId
                + " released reserved room name(s): " + string.Join(", ", releasedRoomNames));
        }

        // Logs only when RemoveAllSecrets reports that something was removed.
        if (supporterOwnerSecretStore.RemoveAllSecrets(supporterId))
        {
            FileLogger.LogEvent(null, "[RESTRICTIONS] Blocked supporter " + supporterId
                + " lost the stored owner-secret(s) for browser access to their rooms.");
        }
    }

    static async Task DisconnectBlockedSupporterAsync(ClientConnection target)
    {
        // The kick notice carries the room ID and, in ChatMessage, the reason shown to the
        // disconnected client.
        FSCommunicationDTO kickDto = new FSCommunicationDTO
        {
            Action = AlreDexProtocol.Actions.Kicked,
            RoomId = target.RoomId,
            ChatMessage = "Your supporter license has been blocked by the administrator. You have been disconnected from this room."
        };
        // The frame is a four-byte length prefix from BitConverter.GetBytes(int), in the machine's
        // byte order, followed by the UTF-8 JSON body.
        byte[] payload = Encoding.UTF8.GetBytes(kickDto.JsonSerialize());
        FileLogger.LogEvent(target.RemoteAddress, $"[RESTRICTIONS] Disconnecting {target.DisplayName} ({target.ComputerName}) from room {target.RoomId}: supporter {target.SupporterId} is blocked.");
        // The notice is sent before CleanupClient so the client can still receive it. The send
        // result is not checked, so cleanup runs whether or not the send succeeded.
        await TrySendPacketAsync(target.Stream, target.StreamLock, BitConverter.GetBytes(payload.Length), payload);
        CleanupClient(target);
    }

    /// <summary>
    /// Viewable image file types (AlreDexProtocol.IsImageFileName) plus PDF: both render inline in the viewer.
    /// </summary>
    static bool IsWebViewerViewableFileName(string fileName)
        => AlreDexProtocol.IsImageFileName(fileName) || fileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Actions withheld from broadcast viewers: chat and the typing indicators would reveal the room's
    /// conversation, and BROADCAST_STATE is withheld as well.
    /// </summary>
    static bool IsHiddenFromBroadcastViewers(string action) => action
        is AlreDexProtocol.Actions.Chat
        or AlreDexProtocol.Actions.ChatTypingStart
        or AlreDexProtocol.Actions.ChatTypingStop
        or AlreDexProtocol.Actions.BroadcastState;

    /// <summary>
    /// Builds the gateway host, runs it until stoppingToken is cancelled, then stops it.
    /// </summary>
    internal static async Task RunWebGatewayAsync(ServerSettings settings, CancellationToken stoppingToken)
    {
        WebApplicationBuilder webBuilder = WebApplication.CreateBuilder();
        webBuilder.Logging.SetMinimumLevel(LogLevel.Warning);
        webBuilder.WebHost.ConfigureKestrel(options =>
        {
            // Upgraded connections, which is what WebSockets become, are capped at 256 of the 512
            // total connections.
            options.Limits.MaxConcurrentConnections = 512;
            options.Limits.MaxConcurrentUpgradedConnections = 256;
            options.Limits.KeepAliveTimeout = TimeSpan.FromSeconds(30);
            options.Limits.RequestHeadersTimeout = TimeSpan.FromSeconds(10);
            options.ListenAnyIP(settings.WebGatewayPort, listenOptions =>
            {
                // In dev mode the port serves plain HTTP. Otherwise it serves HTTPS with the
                // gateway certificate, falling back to the shared certificate when none is set.
                if (!devMode)
                {
                    listenOptions.UseHttps(webGatewayCert ?? cert);
                }
            });
        });

        WebApplication webApp = webBuilder.Build();
        // The server pings each socket every 20 seconds and treats a peer that stays unresponsive
        // for 60 seconds as gone.
        webApp.UseWebSockets(new WebSocketOptions
        {
            KeepAliveInterval = TimeSpan.FromSeconds(20),
            KeepAliveTimeout = TimeSpan.FromSeconds(60)
        });
        // Handlers write with stoppingToken rather than the request's own token, so writes stop on
        // server shutdown but not when a single client goes away.
        webApp.MapGet("/", context => ServeIndexAsync(context, stoppingToken));
        webApp.MapGet("/i18n.js", context => ServeEmbeddedAsync(context, "i18n.js", "text/javascript; charset=utf-8", stoppingToken));
        webApp.MapGet("/app.js", context => ServeEmbeddedAsync(context, "app.js", "text/javascript; charset=utf-8", stoppingToken));
        webApp.MapGet("/style.css", context => ServeEmbeddedAsync(context, "style.css", "text/css; charset=utf-8", stoppingToken));
        webApp.MapGet("/alredex.jpg", context => ServeEmbeddedAsync(context, "alredex.jpg", "image/jpeg", stoppingToken));
        webApp.MapGet("/alredex-logo.png", context => ServeEmbeddedAsync(context, "alredex-logo.png", "image/png", stoppingToken));
        webApp.MapGet("/version", async context =>
        {
            context.Response.ContentType = "text/plain; charset=utf-8";
            context.Response.Headers.CacheControl = "no-store";
            // Falls back to "unknown" when the assembly carries no version.
            string version = typeof(ScreenShareServer).Assembly.GetName().Version?.ToString() ?? "unknown";
            await context.Response.WriteAsync(version, stoppingToken);
        });
        // Legal-document links for the embedded viewer. The values are the server's own Imprint/Privacy/Terms
        // settings.
        webApp.MapGet("/legal", async context =>
        {
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.Headers.CacheControl = "no-store";
            // Newtonsoft includes null properties by default, so an unset URL setting is sent as
            // JSON null rather than left out.
            await context.Response.WriteAsync(JsonConvert.SerializeObject(new
            {
                imprintUrl = settings.ImprintUrl,
                privacyUrl = settings.PrivacyPolicyUrl,
                termsUrl = settings.TermsUrl,
                termsUrlEnglish = settings.TermsUrlEnglish
            }), stoppingToken);
        });
        webApp.MapGet("/favicon.ico", context => ServeEmbeddedAsync(context, "favicon.ico", "image/x-icon", stoppingToken));
        webApp.MapGet("/qr", async context =>
        {
            // The origin comes from the request's scheme and Host header, so the QR code points
            // back at the host name the browser used.
            string origin = $"{context.Request.Scheme}://{context.Request.Host}";
            // An optional room ID pre-fills the viewer's supporter login field, so device login needs no manual entry.
            string roomId = context.Request.Query["room"].ToString().Trim();
            // Limits the room ID to 32 characters, which bounds the encoded URL; a 40-character
            // input keeps its first 32.
            if (roomId.Length > 32)
            {
                roomId = roomId.Substring(0, 32);
            }

            // Only the exact value "de" selects German; "DE", "fr" or a missing value all give
            // "en".
            string uiLanguage = context.Request.Query["ui"].ToString() == "de" ? "de" : "en";
            // Example: room "abc" with ui=de gives origin + "/?room=abc&ui=de", and an empty room
            // gives origin + "/?ui=en". The room ID is URL-escaped before it is inserted.
            string loginUrl = origin + "/?" + (roomId.Length > 0 ? "room=" + Uri.EscapeDataString(roomId) + "&" : "") + "ui=" + uiLanguage;

            context.Response.ContentType = "image/svg+xml; charset=utf-8";
            context.Response.Headers.CacheControl = "no-store";
            await context.Response.WriteAsync(BuildLoginQrSvg(loginUrl), stoppingToken);
        });
        // The trailing true makes these versioned paths cache for a year as immutable.
        webApp.MapGet("/vendor/bootstrap-5.3.3/bootstrap.min.css", context => ServeEmbeddedAsync(context, "bootstrap.min.css", "text/css; charset=utf-8", stoppingToken, true));
        webApp.MapGet("/vendor/bootstrap-5.3.3/bootstrap.min.js", context => ServeEmbeddedAsync(context, "bootstrap.min.js", "text/javascript; charset=utf-8", stoppingToken, true));
        // Map accepts any HTTP method. Requests that are not WebSocket upgrades get 400 and are
        // never accepted as sockets.
        webApp.Map("/ws", async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }

            using WebSocket socket = await context.WebSockets.AcceptWebSocketAsync();
            // RemoteIpAddress may be null, hence the check. IPv4-mapped IPv6 addresses are reduced
            // to plain IPv4, so IPv4 clients reach bans and logs in one form.
            IPAddress remoteAddress = context.Connection.RemoteIpAddress;
            if (remoteAddress != null && remoteAddress.IsIPv4MappedToIPv6)
            {
                remoteAddress = remoteAddress.MapToIPv4();
            }
            await HandleGatewaySessionAsync(
                socket,
                remoteAddress,
                context.Request.Headers.UserAgent.ToString(),
                settings.TermsUrl,
                settings.TermsUrlEnglish,
                stoppingToken);
        });

        Console.WriteLine("Web gateway listening on port: " + settings.WebGatewayPort);
        // StartAsync returns once the server is listening; the infinite delay below then holds
        // this method until cancellation.
        await webApp.StartAsync(stoppingToken);
        try
        {
            await Task.Delay(Timeout.Infinite, stoppingToken);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            return;
        }
        finally
        {
            // StopAsync gets CancellationToken.None because stoppingToken is already cancelled
            // here and would cut the graceful stop short.
            await webApp.StopAsync(CancellationToken.None);
        }
    }

    /// <summary>
    /// Renders the QR code, at error-correction level M, as SVG with one unit per module. A white
    /// background rect comes first, then one black rect for each horizontal run of dark modules.
    /// Example: a row 0 1 1 1 0 1 produces a rect at x=1 with width 3 and one at x=5 with width 1.
    /// </summary>
    static string BuildLoginQrSvg(string text)
    {
        using QRCodeGenerator generator = new QRCodeGenerator();
        using QRCodeData qrCode = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        List<BitArray> matrix = qrCode.ModuleMatrix;
        int size = matrix.Count;
        StringBuilder svg = new StringBuilder(4096);
        svg.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 ")
            .Append(size)
            .Append(' ')
            .Append(size)
            .Append("\" shape-rendering=\"crispEdges\">");
        svg.Append("<rect width=\"")
            .Append(size)
            .Append("\" height=\"")
            .Append(size)
            .Append("\" fill=\"#ffffff\"/>");
        for (int y = 0; y < size; y++)
        {
            BitArray row = matrix[y];
            int x = 0;
            while (x < size)
            {
                if (!row[x])
                {
                    x++;
                    continue;
                }

                int runStart = x;
                // Advances x past the run of dark modules; the outer loop then continues from the
                // first light module after it, or ends the row.
                while (x < size && row[x])
                {
                    x++;
                }

                svg.Append("<rect x=\"")
                    .Append(runStart)
                    .Append("\" y=\"")
                    .Append(y)
                    .Append("\" width=\"")
                    .Append(x - runStart)
                    .Append("\" height=\"1\" fill=\"#000000\"/>");
            }
        }

        svg.Append("</svg>");
        return svg.ToString();
    }

    static Stream GetEmbeddedResource(string fileName)
    {
        Assembly assembly = typeof(ScreenShareServer).Assembly;
        // Manifest resource names carry a namespace prefix, so they are matched on the "." + file
        // name suffix, ignoring case. For example, a resource whose name ends in ".app.js" matches
        // "app.js". The first match wins. Null is returned when nothing matches, and callers turn
        // that into 404.
        string resourceName = assembly.GetManifestResourceNames().FirstOrDefault(name =>
            name.EndsWith("." + fileName, StringComparison.OrdinalIgnoreCase));
        return resourceName != null ? assembly.GetManifestResourceStream(resourceName) : null;
    }

    /// <summary>
    /// Serves the embedded index.html marked <c>no-store</c>, so browsers always revalidate the page itself.
    /// The page's script/style URLs are stamped with content hashes (<see cref="StampedIndexHtml"/>).
    /// </summary>
    static async Task ServeIndexAsync(HttpContext context, CancellationToken cancellationToken)
    {
        // A null page means the index could not be produced, and the request is answered with 404.
        string html = StampedIndexHtml.Value;
        if (html == null)
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        context.Response.ContentType = "text/html; charset=utf-8";
        context.Response.Headers.CacheControl = "no-store";
        await context.Response.WriteAsync(html, cancellationToken);
    }

    /// <summary>
    /// Serves an embedded web asset. Bare-name assets (app.js, style.css, i18n.js) are served <c>no-store</c>.
    /// The vendored Bootstrap files keep their exact versioned URLs, so they cache forever.
    /// </summary>
    static async Task ServeEmbeddedAsync(HttpContext context, string fileName, string contentType, CancellationToken cancellationToken, bool cacheForever = false)
    {
        Stream stream = GetEmbeddedResource(fileName);
        if (stream == null)
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        // await using takes ownership, so the resource stream is disposed after copying, including
        // when the copy is cancelled or fails.
        await using Stream webAsset = stream;
        context.Response.ContentType = contentType;
        // 31536000 seconds is 365 days.
        context.Response.Headers.CacheControl = cacheForever
            ? "public, max-age=31536000, immutable"
            : "no-store";
        await webAsset.CopyToAsync(context.Response.Body, cancellationToken);
    }

    /// <summary>
    /// The owner browser's WebSocket closed. Hand the owner role over to another live web-owner session in the
    /// same room (the role survives a tab/browser switch), otherwise keep the room open for the owner's
    /// imminent reconnect and close it after the grace period. Deliberate leaves close the room at once.
    /// </summary>
    static void HandleWebOwnerSessionEnded(string roomId, bool explicitLeave)
    {
        // Handover is tried first, so even a deliberate leave keeps the room open when another
        // open owner session exists.
        if (TryHandOverWebRoomOwnership(roomId))
        {
            Console.WriteLine("Web owner session for room " + roomId + " ended; another owner session took over.");
            return;
        }

        if (explicitLeave)
        {
            // Cancels any grace-period close already scheduled before closing now. The close task
            // is started without being awaited.
            TryCancelPendingWebOwnerRoomClose(roomId);
            Console.WriteLine("Web owner left room " + roomId + " deliberately; closing it now.");
            _ = CloseWebOwnerRoomAsync(roomId);
            return;
        }

        RoomMediaState roomInstance;
        lock (rooms)
        {
            // Records which media-state instance the room has now, so the grace task can later
            // tell whether it is still the same room or one reopened under the same ID.
            roomMediaStates.TryGetValue(roomId, out roomInstance);
        }

        PendingWebOwnerRoomClose pending = new PendingWebOwnerRoomClose
        {
            Cancellation = new CancellationTokenSource(),
            RoomInstance = roomInstance
        };
        lock (pendingWebOwnerRoomClosesSync)
        {
            // Only one pending close exists per room. A second owner disconnect during the grace
            // period keeps the existing timer and disposes its own unused source.
            if (pendingWebOwnerRoomCloses.ContainsKey(roomId))
            {
                pending.Cancellation.Dispose();
                return; // A close is already scheduled.
            }

            pendingWebOwnerRoomCloses[roomId] = pending;
        }

        Console.WriteLine($"Web owner left room {roomId}; keeping it open for {WebOwnerReconnectGrace.TotalSeconds:0}s in case the owner returns.");
        _ = CloseWebOwnerRoomAfterGraceAsync(roomId, pending);
    }

    static async Task CloseWebOwnerRoomAfterGraceAsync(string roomId, PendingWebOwnerRoomClose pending)
    {
        bool cancelled = false;
        try
        {
            // The delay is cancelled only through TryCancelPendingWebOwnerRoomClose, which removes
            // the map entry before cancelling.
            await Task.Delay(WebOwnerReconnectGrace, pending.Cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            cancelled = true;
        }
        finally
        {
            lock (pendingWebOwnerRoomClosesSync)
            {
                // Removes the entry only if it is still this object, so a newer pending close
                // registered for the same room after this one was cancelled is left in place.
                if (pendingWebOwnerRoomCloses.TryGetValue(roomId, out PendingWebOwnerRoomClose current) && ReferenceEquals(current, pending))
                {
                    pendingWebOwnerRoomCloses.Remove(roomId);
                }
            }

            // Disposed on every path. TryCancelPendingWebOwnerRoomClose catches the
            // ObjectDisposedException raised when it cancels a source already disposed here.
            pending.Cancellation.Dispose();
        }

        if (cancelled)
        {
            return; // The owner came back; the reconnected session cancelled this grace period.
        }

        RoomMediaState currentRoomInstance;
        lock (rooms)
        {
            roomMediaStates.TryGetValue(roomId, out currentRoomInstance);
        }

        // Example: the room is closed and a new room opens under the same ID within the grace
        // period. The instances differ, so the new room is not closed.
        if (!ReferenceEquals(currentRoomInstance, pending.RoomInstance))
        {
            return; // The room instance that was open when the owner left no longer exists.
        }

        // A last check before closing: an owner session that reconnected but did not cancel the
        // grace period still keeps the room open.
        if (TryHandOverWebRoomOwnership(roomId))
        {
            Console.WriteLine("Web owner returned to room " + roomId + " within the grace period.");
            return;
        }

        await CloseWebOwnerRoomAsync(roomId);
    }

    static bool TryHandOverWebRoomOwnership(string roomId)
    {
        // The first owner session with an open socket takes the role. It is marked as the web
        // creator of the room, and any pending close is cancelled; with no such session the method
        // returns false.
        foreach (GatewayViewerSession candidate in gatewayRegistry.SnapshotRoom(roomId))
        {
            if (candidate.IsRoomOwner && candidate.Socket.State == WebSocketState.Open)
            {
                candidate.WebCreatedRoom = true;
                TryCancelPendingWebOwnerRoomClose(roomId);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Cancels a scheduled web-owner close (new owner session joined or the room was closed elsewhere).
    /// </summary>
    internal static bool TryCancelPendingWebOwnerRoomClose(string roomId)
    {
        PendingWebOwnerRoomClose pending;
        lock (pendingWebOwnerRoomClosesSync)
        {
            // Removal happens under the lock, so exactly one caller obtains the pending entry;
            // Cancel runs outside the lock.
            if (!pendingWebOwnerRoomCloses.Remove(roomId, out pending))
            {
                return false;
            }
        }

        try
        {
            pending.Cancellation.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The grace task disposed the source while we held a stale reference.
        }

        return true;
    }

    static async Task ReceiveGatewayMessagesAsync(GatewayViewerSession session, CancellationToken stoppingToken)
    {
        WebSocket socket = session.Socket;
        // Reads in chunks of GatewayReceiveChunkBytes and joins them in messageBuffer until
        // EndOfMessage marks a complete message.
        byte[] receiveBuffer = new byte[GatewayReceiveChunkBytes];
        using MemoryStream messageBuffer = new MemoryStream();
        while (socket.State == WebSocketState.Open)
        {
            WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(receiveBuffer), stoppingToken);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                // Any other close status, or none, leaves ExplicitLeave unset.
                if (result.CloseStatus == WebSocketCloseStatus.NormalClosure)
                {
                    // A clean close handshake is a deliberate leave.
                    session.ExplicitLeave = true;
                }

                break;
            }

            messageBuffer.Write(receiveBuffer, 0, result.Count);
            // Text control messages use a per-session limit and binary messages a fixed one. The
            // size is checked after every chunk, so an oversized message closes the socket before
            // it is fully buffered.
            long maximumMessageBytes = result.MessageType == WebSocketMessageType.Text
                ? GatewayControlMessageLimit(session)
                : MaxGatewayBinaryMessageBytes;
            if (messageBuffer.Length > maximumMessageBytes)
            {
                await CloseGatewaySocketAsync(socket, "Message too large.");
                break;
            }

            if (!result.EndOfMessage)
            {
                continue;
            }

            // Copies the message and resets the buffer for reuse. The handler is awaited before
            // the next receive, so one session's messages are processed strictly in order.
            byte[] message = messageBuffer.ToArray();
            messageBuffer.SetLength(0);
            await HandleGatewayCommunicationAsync(session, result.MessageType, message);
        }
    }

    /// <summary>
    /// Admits a /watch viewer of a room's active broadcast. A room that does not exist, is not broadcasting,
    /// does not allow web viewers or has banned the viewer's address answers BROADCAST_UNAVAILABLE and closes
    /// the socket.
    /// </summary>
    static async Task<GatewayViewerSession> TryJoinBroadcastAsync(WebSocket socket, GatewayJoinRequest joinRequest, IPAddress remoteAddress, string userAgent)
    {
        // The ban check passes Guid.Empty as the client ID and the address string, which is null
        // when the remote address is unknown.
        if (TryNormalizeRoomId(joinRequest.RoomId, out string roomId)
            && IsBroadcastJoinable(roomId)
            && !roomKickBanStore.IsBanned(roomId, Guid.Empty, remoteAddress?.ToString(), out _))
        {
            return await AdmitBroadcastViewerAsync(socket, roomId, BroadcastViewerDisplayName, joinRequest, remoteAddress, userAgent);
        }

        // Every failed check gets the same answer, so the viewer cannot tell which condition
        // refused it.
        await SendGatewayActionAsync(socket, AlreDexProtocol.Actions.BroadcastUnavailable);
        await CloseGatewaySocketAsync(socket, "No broadcast.");
        return null;
    }

    static async Task<GatewayViewerSession> AdmitBroadcastViewerAsync(WebSocket socket, string roomId, string displayName, GatewayJoinRequest joinRequest, IPAddress remoteAddress, string userAgent)
    {
        // Every broadcast viewer gets a fresh random ClientId. The trial flag is taken from the
        // current license decision and is false when no license manager exists.
        GatewayViewerSession session = new GatewayViewerSession
        {
            Socket = socket,
            ClientId = Guid.NewGuid(),
            RoomId = roomId,
            DisplayName = displayName,
            RemoteAddress = remoteAddress?.ToString() ?? string.Empty,
            BrowserDescription = UserAgentDescriber.Describe(userAgent, joinRequest.TouchPoints),
            IsBroadcastViewer = true,
            SpokenLanguage = NormalizeSpokenLanguage(joinRequest.SpokenLanguage),
            IsTrialRoom = licenseManager?.GetDecision().IsTrial ?? false
        };

        // Past the web viewer limit the viewer is turned away.
        if (!gatewayRegistry.TryAdd(session))
        {
            await SendGatewayErrorAsync(socket, "The web viewer limit has been reached.");
            await CloseGatewaySocketAsync(socket, "Viewer limit reached.");
            return null;
        }

        // The broadcast may have ended while the viewer was being registered.
        if (!IsBroadcastJoinable(roomId))
        {
            // Unregisters the session again, so it counts neither toward the web viewer limit nor
            // toward the broadcast viewer count.
            gatewayRegistry.Remove(session);
            await SendGatewayActionAsync(socket, AlreDexProtocol.Actions.BroadcastUnavailable);
            await CloseGatewaySocketAsync(socket, "No broadcast.");
            return null;
        }

        Console.WriteLine($"Broadcast viewer {displayName} joined ({session.RemoteAddress}), room {roomId}");
        LogRoomEvent(session, "JOINED", null);

        // The whole room gets the broadcast state last, so members see a viewer count that already
        // includes this viewer.
        await SendGatewaySessionStateAsync(session);
        await SeedJoinerAndBroadcastPresenceAsync(session);
        await SendGatewayCommunicationStateAsync(session, null, false);
        await SendBroadcastStateToRoomAsync(roomId);

        return session;
    }

    static bool IsBroadcastJoinable(string roomId)
    {
        bool roomExists;
        lock (rooms)
        {
            // Only the room lookup is done under the rooms lock. A missing room short-circuits,
            // skipping the broadcast and web-viewer flag lookups.
            roomExists = rooms.ContainsKey(roomId);
        }

        return roomExists && GetBroadcastActive(roomId) && GetWebViewersAllowed(roomId);
    }

    /// <summary>
    /// The room-wide broadcast state: whether a broadcast is active and how many broadcast viewers watch it.
    /// </summary>
    static FSCommunicationDTO BuildBroadcastStateMessage(string roomId)
    {
        return new FSCommunicationDTO
        {
            Action = AlreDexProtocol.Actions.BroadcastState,
            RoomId = roomId,
            BroadcastActive = GetBroadcastActive(roomId),
            BroadcastViewerCount = gatewayRegistry.CountBroadcastViewers(roomId)
        };
    }

    internal static Task SendBroadcastStateToRoomAsync(string roomId)
    {
        byte[] payload = Encoding.UTF8.GetBytes(BuildBroadcastStateMessage(roomId).JsonSerialize());
        // Guid.Empty is passed as the sender, and the message uses the same length-prefixed
        // framing as other room packets.
        return BroadcastToRoomAsync(roomId, Guid.Empty, BitConverter.GetBytes(payload.Length), payload);
    }

    /// <summary>
    /// Owner closure of the guest stream: informs the broadcast viewers through the control channel and
    /// disconnects them. The only answer a stale viewer link gets afterwards is BROADCAST_UNAVAILABLE.
    /// </summary>
    static async Task EndBroadcastAsync(string roomId)
    {
        // The flag is cleared first, so IsBroadcastJoinable refuses new viewers while the existing
        // ones are being disconnected.
        roomBroadcastActive.TryRemove(roomId, out _);
        // A list snapshot is taken, so viewers who register during the sends are not included in
        // this round.
        List<GatewayViewerSession> broadcastViewers = gatewayRegistry.SnapshotRoom(roomId).Where(viewer => viewer.IsBroadcastViewer).ToList();
        byte[] payload = Encoding.UTF8.GetBytes(new FSCommunicationDTO { Action = AlreDexProtocol.Actions.BroadcastEnded, RoomId = roomId }.JsonSerialize());
        // Viewers are handled in parallel, so the 250 ms pause each one gets does not add up as
        // the number of viewers grows.
        await Task.WhenAll(broadcastViewers.Select(async viewer =>
        {
            await gatewayRegistry.SendAsync(viewer, payload, WebSocketMessageType.Text);
            // Disconnect aborts the connection, so the notice gets a short time to flush first,
            // as when a room closes.
            await Task.Delay(250);
            gatewayRegistry.Disconnect(viewer);
        }));
    }
}
