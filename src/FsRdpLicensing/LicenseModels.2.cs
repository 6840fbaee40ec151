namespace FsRdpLicensing;

/// <summary>
/// Algorithm keeps "RSASSA-PSS-SHA256" unless the file supplies another value.
/// </summary>
internal sealed class LicenseEnvelope
{
    public string Algorithm { get; init; } = "RSASSA-PSS-SHA256";
    public string KeyId { get; init; } = string.Empty;
    public string Payload { get; init; } = string.Empty;
    public string Signature { get; init; } = string.Empty;
}

internal sealed record ServerLicenseDecision(
    bool CanAcceptConnections,
    string State,
    string ClientMessage,
    string TechnicalMessage,
    LicensePayload? License)
{
    public bool IsTrial => string.Equals(State, "trial", StringComparison.Ordinal);
}
