/*
 * Serves one audio-channel TCP connection from start to end. It optionally wraps the socket in TLS
 * and reads a length-prefixed JSON AUDIO_CONNECT handshake. It checks that handshake against the
 * room registry and the main connection's audio token, then replies with AUDIO_READY. After that
 * it relays length-prefixed audio packets to the room through BroadcastAudioPacketAsync until the
 * stream ends. It shares the rooms and expiredRooms maps, read under a lock on rooms, and the
 * audioClients map keyed by client id. Only the handshake is bounded by
 * CONNECTION_HANDSHAKE_TIMEOUT.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using FsCSDMO;
using ValraLor;
using Newtonsoft.Json;

internal static partial class ScreenShareServer
{
    private static async Task HandleAudioClientAsync(TcpClient client)
    {
        var clientEndpoint = FileLogger.GetRemoteEndpoint(client);
        // Stays null until the handshake fully succeeds; the catch and finally blocks use this to
        // choose how to log and whether to unregister.
        AudioClientConnection? audioClient = null;
        Stream? stream = null;
        // Set wherever a specific message was already written, so the catch block does not log the
        // same failure a second time.
        var errorLogged = false;
        // Cancels the TLS handshake and AUDIO_CONNECT read if the client never completes
        // the audio channel setup.
        using var handshakeTimeout = new CancellationTokenSource(CONNECTION_HANDSHAKE_TIMEOUT);

        try
        {
            stream = client.GetStream();
            // In devMode the raw network stream is used with no TLS.
            if (!devMode)
            {
                var tlsStream = new SslStream(stream, leaveInnerStreamOpen: false);
                try
                {
                    // SslProtocols.None lets the operating system choose the protocol versions;
                    // the timeout token aborts a handshake that stalls.
                    await tlsStream.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                    {
                        ServerCertificate = cert,
                        ClientCertificateRequired = false,
                        EnabledSslProtocols = SslProtocols.None,
                        CertificateRevocationCheckMode = X509RevocationMode.NoCheck
                    }, handshakeTimeout.Token);
                }
                catch (Exception ex)
                {
                    FileLogger.LogWithoutBlock(client, $"TLS handshake failed on the audio port: {ex.Message}");
                    errorLogged = true;
                    // Rethrown so the outer catch, seeing errorLogged, stays silent and finally
                    // closes the socket.
                    throw;
                }

                // From here on, every read and the reply go through TLS; because
                // leaveInnerStreamOpen is false, disposing this stream also closes the network
                // stream.
                stream = tlsStream;
            }

            var lengthBuffer = new byte[4];
            // A zero result is treated as the peer closing before sending a frame, so the method
            // returns without logging.
            if (await ReadExactlyAsync(stream, lengthBuffer, 0, lengthBuffer.Length, handshakeTimeout.Token) == 0)
                return;

            // BitConverter uses host byte order; on a little-endian host the bytes 10 00 00 00
            // give a length of 16.
            var packetLength = BitConverter.ToInt32(lengthBuffer, 0);
            // Text sent to this port, such as "GET ", reads as 542393671 and fails the 1..4096
            // range, so the log shows the bytes as text instead.
            if (packetLength <= 0 || packetLength > 4096)
            {
                var detail = TryReadAsPlainText(lengthBuffer, out var text) ? text : $"length: {packetLength}";
                FileLogger.Log(client, $"Invalid audio handshake: {detail}");
                errorLogged = true;
                throw new InvalidDataException($"Invalid audio handshake ({detail}).");
            }

            var packetBytes = new byte[packetLength];
            if (await ReadExactlyAsync(stream, packetBytes, 0, packetLength, handshakeTimeout.Token) == 0)
                return;

            var request = JsonConvert.DeserializeObject<FSCommunicationDTO>(Encoding.UTF8.GetString(packetBytes));
            // A null request fails the Action comparison, so the later dereferences of request are
            // only reached with a parsed object. The secret is only checked when requiredSecret is
            // set.
            if (request?.Action != nameof(FSCommunicationDTO.Actions.AUDIO_CONNECT) ||
                request.ClientId == Guid.Empty ||
                string.IsNullOrWhiteSpace(request.RoomId) ||
                (!string.IsNullOrEmpty(requiredSecret) && request.Secret != requiredSecret))
            {
                FileLogger.Log(client, $"Invalid audio handshake: action={request?.Action ?? "<null>"}");
                errorLogged = true;
                throw new InvalidDataException("Invalid audio handshake.");
            }

            ClientConnection? mainClient;
            lock (rooms)
            {
                // Both ClientId and ComputerName must match a main connection in a room that is
                // not marked expired.
                mainClient = !expiredRooms.ContainsKey(request.RoomId) &&
                    rooms.TryGetValue(request.RoomId, out var roomClients)
                        ? roomClients.FirstOrDefault(existingClient =>
                            existingClient.ClientId == request.ClientId &&
                            existingClient.ComputerName == request.ComputerName)
                        : null;
            }

            // errorLogged stays false here, so the catch block writes this message through
            // LogEvent.
            if (mainClient == null)
                throw new InvalidDataException("The audio channel has no active main connection.");

            // A missing token becomes empty bytes. A main connection with no token secret rejects
            // every audio channel.
            if (string.IsNullOrEmpty(mainClient.AudioTokenSecret) ||
                !CryptographicOperations.FixedTimeEquals(
                    Encoding.UTF8.GetBytes(request.AudioSessionToken ?? string.Empty),
                    Encoding.UTF8.GetBytes(mainClient.AudioTokenSecret)))
            {
                FileLogger.Log(client,
                    $"Audio channel rejected: invalid session token for client {request.ClientId} " +
                    $"in room {request.RoomId} from {FileLogger.GetRemoteEndpoint(client)}");
                errorLogged = true;
                throw new InvalidDataException("The audio channel presented an invalid session token.");
            }

            // Identity fields come from the matched main connection, not from the request.
            audioClient = new AudioClientConnection
            {
                ClientId = mainClient.ClientId,
                RoomId = mainClient.RoomId,
                ComputerName = mainClient.ComputerName,
                DisplayName = GetDisplayName(mainClient),
                Client = client,
                Stream = stream
            };

            var readyResponse = new FSCommunicationDTO
            {
                Action = nameof(FSCommunicationDTO.Actions.AUDIO_READY),
                ClientId = audioClient.ClientId,
                RoomId = audioClient.RoomId,
                ComputerName = audioClient.ComputerName,
                DisplayName = audioClient.DisplayName
            };

            // The reply uses the same framing as the request: a 4-byte length, then UTF-8 JSON.
            var responseBytes = Encoding.UTF8.GetBytes(readyResponse.JsonSerialize());
            var responseLength = BitConverter.GetBytes(responseBytes.Length);
            await SendPacketWithoutLockAsync(stream, responseLength, responseBytes);

            if (audioClients.TryGetValue(audioClient.ClientId, out var previous))
            {
                // Set before closing so the older handler's catch block stays silent about the
                // lost connection.
                previous.ClosedByServer = true;
                try { previous.Client.Close(); } catch { }
            }

            audioClients[audioClient.ClientId] = audioClient;

            Console.WriteLine($"Audio channel connected: {audioClient.ComputerName}, room {audioClient.RoomId}");

            // Reads past this point have no timeout.
            while (client.Connected)
            {
                var audioPacketLengthBuffer = new byte[4];
                if (await ReadExactlyAsync(stream, audioPacketLengthBuffer, 0, audioPacketLengthBuffer.Length) == 0)
                    break;

                var audioPacketLength = BitConverter.ToInt32(audioPacketLengthBuffer, 0);
                // A packet needs at least the category byte plus one payload byte.
                if (audioPacketLength <= 1 || audioPacketLength > MAX_AUDIO_PACKET_SIZE)
                    throw new InvalidDataException($"Invalid audio packet length: {audioPacketLength}");

                var audioPacket = new byte[audioPacketLength];
                if (await ReadExactlyAsync(stream, audioPacket, 0, audioPacket.Length) == 0)
                    break;

                if ((PacketCategory)audioPacket[0] != PacketCategory.AUDIO)
                    throw new InvalidDataException($"A non-audio packet was received on port {audioPort}.");

                // The whole packet, including its category byte, is forwarded.
                await BroadcastAudioPacketAsync(audioClient.RoomId, audioClient.ClientId, audioPacket);
            }
        }
        catch (Exception ex)
        {
            // A null audioClient makes the null-coalescing expression true, so handshake failures
            // are logged unless errorLogged is set.
            if (!errorLogged && (!audioClient?.ClosedByServer ?? true))
            {
                // Handshake and protocol errors go to the file log; other failures after
                // registration are reported on the console as a lost channel.
                if (audioClient is null || ex is InvalidDataException)
                    FileLogger.LogEvent(clientEndpoint, $"Audio channel error: {ex.Message}");
                else
                    Console.WriteLine($"Audio channel lost: {audioClient.ComputerName}, room {audioClient.RoomId}: {ex.Message}");
            }
        }
        finally
        {
            if (audioClient is not null)
            {
                // Removes the entry only while it still maps to this audioClient value, so a newer
                // connection that replaced it stays registered.
                audioClients.TryRemove(KeyValuePair.Create(audioClient.ClientId, audioClient));
            }

            // Exceptions are swallowed so that client.Close still runs.
            try { stream?.Dispose(); } catch { }
            try { client.Close(); } catch { }
            if (audioClient is not null)
                Console.WriteLine($"Audio channel disconnected: {audioClient.ComputerName}, room {audioClient.RoomId}");
        }
    }
}
