/*
 * Describes a per-room communication grant: its token hash, the client currently using it, chat
 * and microphone permissions, and issue, last-use and revocation times. IssuedCommunicationGrant
 * pairs a grant with a token string.
 */
#nullable enable

namespace ValraLor.WebGateway;

internal sealed class WebViewerCommunicationGrant
{
    public required Guid GrantId { get; init; }
    public required string RoomId { get; init; }
    public required byte[] TokenHash { get; init; }
    public Guid? ActiveClientId { get; set; }
    public bool ChatAllowed { get; set; }
    public bool MicrophoneAllowed { get; set; }
    public DateTimeOffset IssuedAtUtc { get; init; }
    public DateTimeOffset LastUsedAtUtc { get; set; }
    public DateTimeOffset? RevokedAtUtc { get; set; }
}

internal sealed record IssuedCommunicationGrant(
    WebViewerCommunicationGrant Grant,
    string Token);
