/*
 * Defines the signed license format and its cryptography. A LicensePayload is serialized to
 * compact camel-case JSON, signed with RSA-PSS over SHA-256, and stored as Base64 bytes in a
 * LicenseEnvelope tagged with a key id. Verification checks the envelope fields and the key id
 * before it decodes and verifies the signature. It deserializes the payload only from the exact
 * bytes that were signed. LicenseConstants holds the shared serializer options and limits, and
 * ServerLicenseDecision carries the outcome the server acts on.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace FsRdpLicensing;

internal static class LicenseCryptography
{
    /// <summary>
    /// The envelope stores the signed bytes themselves, so verification never depends on
    /// re-serializing the payload into the same byte sequence.
    /// </summary>
    public static LicenseEnvelope Sign(LicensePayload payload, RSA privateKey)
    {
        byte[] payloadBytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
            payload,
            LicenseConstants.CompactJson);
        byte[] signatureBytes = privateKey.SignData(
            payloadBytes,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pss);

        // The key id comes from the public half of the private key, so it equals GetKeyId of the
        // matching public key that TryVerify is given.
        return new LicenseEnvelope
        {
            Algorithm = LicenseConstants.SignatureAlgorithm,
            KeyId = GetKeyId(privateKey),
            Payload = Convert.ToBase64String(payloadBytes),
            Signature = Convert.ToBase64String(signatureBytes)
        };
    }

    /// <summary>
    /// Returns false with a message for the first failing check, in this order: null envelope,
    /// algorithm, missing fields, key id, Base64, signature, JSON. Payload stays null unless the
    /// result is true.
    /// </summary>
    public static bool TryVerify(
        LicenseEnvelope? envelope,
        RSA publicKey,
        out LicensePayload? payload,
        out string error)
    {
        payload = null;
        error = string.Empty;

        if (envelope is null)
        {
            error = "The license file is empty or malformed.";
            return false;
        }

        if (!string.Equals(
                envelope.Algorithm,
                LicenseConstants.SignatureAlgorithm,
                StringComparison.Ordinal))
        {
            error = "Unsupported signature algorithm '" + envelope.Algorithm + "'.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(envelope.KeyId) ||
            string.IsNullOrWhiteSpace(envelope.Payload) ||
            string.IsNullOrWhiteSpace(envelope.Signature))
        {
            error = "The license envelope is incomplete.";
            return false;
        }

        // Comparing key ids first gives a license signed by another key its own message instead of
        // the generic invalid-signature one.
        if (!string.Equals(envelope.KeyId, GetKeyId(publicKey), StringComparison.Ordinal))
        {
            error = "The license was issued by a different signing key.";
            return false;
        }

        try
        {
            // Bad Base64 in either field throws FormatException, which the handler below turns
            // into an error message.
            byte[] payloadBytes = Convert.FromBase64String(envelope.Payload);
            byte[] signatureBytes = Convert.FromBase64String(envelope.Signature);
            bool valid = publicKey.VerifyData(
                payloadBytes,
                signatureBytes,
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pss);
            if (!valid)
            {
                error = "The license signature is invalid.";
                return false;
            }

            // The payload is parsed only after the signature passes, so unsigned bytes are never
            // deserialized. A signed literal JSON null yields a null payload and is rejected
            // below.
            payload = System.Text.Json.JsonSerializer.Deserialize<LicensePayload>(
                payloadBytes,
                LicenseConstants.CompactJson);
            if (payload is null)
            {
                error = "The signed license payload is empty.";
                return false;
            }

            return true;
        }
        catch (FormatException)
        {
            error = "The license contains invalid Base64 data.";
            return false;
        }
        catch (System.Text.Json.JsonException)
        {
            error = "The signed license payload is malformed.";
            return false;
        }
        catch (CryptographicException ex)
        {
            error = "The license signature could not be verified: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Indented output suits the license file. DeserializeEnvelope reads it back with CompactJson,
    /// which has the same naming policy, so property names round-trip.
    /// </summary>
    public static string SerializeEnvelope(LicenseEnvelope envelope) =>
        System.Text.Json.JsonSerializer.Serialize(
            envelope,
            LicenseConstants.IndentedJson);

    public static LicenseEnvelope? DeserializeEnvelope(string json) =>
        System.Text.Json.JsonSerializer.Deserialize<LicenseEnvelope>(
            json,
            LicenseConstants.CompactJson);

    public static string ExportPublicKeyPem(RSA key) =>
        key.ExportSubjectPublicKeyInfoPem();

    public static RSA ImportPublicKeyPem(string pem)
    {
        // The caller owns the returned key. If the import fails, the key is disposed before the
        // exception is rethrown.
        RSA key = RSA.Create();
        try
        {
            key.ImportFromPem(pem);
            return key;
        }
        catch
        {
            key.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Hex of a SHA-256 hash over the DER SubjectPublicKeyInfo: 32 bytes become 64 uppercase hex
    /// characters, and two RSA objects holding the same public key get the same id.
    /// </summary>
    public static string GetKeyId(RSA key) =>
        Convert.ToHexString(SHA256.HashData(key.ExportSubjectPublicKeyInfo()));
}

internal static class LicenseConstants
{
    public const int MinimumSupportedSchemaVersion = 1;
    public const int CurrentSchemaVersion = 1;
    public const string ProductName = "ValraLor";
    public const string SignatureAlgorithm = "RSASSA-PSS-SHA256";
    /// <summary>
    /// 512 * 1024 is 524288 bytes.
    /// </summary>
    public const int MaximumLicenseFileBytes = 512 * 1024;
    public const int MaximumCustomerIdLength = 200;
    public const int MaximumServerHostLength = 253;
    public const int MaximumUsageLimit = 10000;
    public const int MaximumSupporterCount = 1000;
    public const int MaximumRoomDurationMinutes = 525600;
    public const int MaximumRoomSlotCooldownMinutes = 525600;
    public const int MaximumInvalidRoomAttempts = 10000;
    public const int MaximumLockoutMinutes = 10080;
    public const int MaximumDemoRoomDurationMinutes = 60;
    public const int MaximumDemoJoinWindowMinutes = 60;
    public const int MaximumDemoRoomCooldownMinutes = 10080;
    public const int MaximumDemoUsageLimit = 100;

    /// <summary>
    /// Omitting nulls keeps unset nullable members out of the signed bytes. The camel-case policy
    /// sets property names, so LicensedServerHost is written as licensedServerHost.
    /// </summary>
    public static readonly System.Text.Json.JsonSerializerOptions CompactJson = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Copies every setting of CompactJson and only adds indentation.
    /// </summary>
    public static readonly System.Text.Json.JsonSerializerOptions IndentedJson = new(CompactJson)
    {
        WriteIndented = true
    };
}

internal sealed class LicensePayload
{
    /// <summary>
    /// Members missing from a deserialized payload keep these initializer values, because the
    /// serializer starts from a default-constructed object.
    /// </summary>
    public int SchemaVersion { get; init; } = LicenseConstants.CurrentSchemaVersion;
    public string Product { get; init; } = LicenseConstants.ProductName;
    public Guid LicenseId { get; init; }
    public string CustomerId { get; init; } = string.Empty;

    /// <summary>
    /// The hostname bound to the license. When non-empty, the configured TLS
    /// certificate must match this host.
    /// </summary>
    public string LicensedServerHost { get; init; } = string.Empty;

    /// <summary>Installation identifier the license is bound to.</summary>
    public Guid ServerInstallationId { get; init; }

    /// <summary>Enables the web gateway.</summary>
    public bool WebGatewayEnabled { get; init; }

    /// <summary>Licensed signaling-room limit. Maximum by default (effectively unlimited).</summary>
    public int MaxConcurrentRooms { get; init; } = int.MaxValue;

    /// <summary>Participant limit for hosted signaling rooms. Maximum by default (effectively unlimited).</summary>
    public int MaxParticipantsPerRoom { get; init; } = int.MaxValue;

    public DateTimeOffset IssuedAtUtc { get; init; }
    public DateTimeOffset ValidFromUtc { get; init; }
    public DateTimeOffset ValidUntilUtc { get; init; }
    public int GraceDays { get; init; }

    /// <summary>Maximum signaling-room duration, in minutes.</summary>
    public int MaxRoomDurationMinutes { get; init; }

    /// <summary>Closed-room cool-down, in minutes.</summary>
    public int RoomSlotCooldownMinutes { get; init; }
    public LicenseSecurityPolicy SecurityPolicy { get; init; }
    public bool SessionRecordingEnabled { get; init; }
    public bool TranscriptionEnabled { get; init; }

    public bool DemoModeEnabled { get; init; }
    public int MaxConcurrentDemoRooms { get; init; }
    public int DemoRoomDurationMinutes { get; init; }
    public int DemoJoinWindowMinutes { get; init; }
    public int DemoRoomCooldownMinutes { get; init; }
    public int MaxDemoParticipantsPerRoom { get; init; }
    public int MaxDemoViewersPerRoom { get; init; }

    /// <summary>Signed supporter records; each keeps only a hash of the supporter key.</summary>
    public List<SupporterLicenseClaim> SupporterLicenses { get; init; } = new();
}

internal sealed class SupporterLicenseClaim
{
    /// <summary>Stable, non-secret identifier from the issuing supporter database.</summary>
    public string SupporterId { get; init; } = string.Empty;

    /// <summary>Hash of the supporter key; the plaintext key is not stored.</summary>
    public string KeyHash { get; init; } = string.Empty;
}

internal sealed class LicenseSecurityPolicy
{
    public int MaxInvalidRoomIdAttemptsPerClient { get; init; }
    public int ClientLockoutMinutes { get; init; }
    public int MaxInvalidRoomIdAttemptsPerIp { get; init; }
    public int IpLockoutMinutes { get; init; }
}

internal sealed class LicenseEnvelope
{
    /// <summary>
    /// Same text as LicenseConstants.SignatureAlgorithm, which TryVerify requires with an ordinal
    /// comparison.
    /// </summary>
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
    /// <summary>
    /// The comparison is case-sensitive, so only the exact state text trial counts.
    /// </summary>
    public bool IsTrial => string.Equals(State, "trial", StringComparison.Ordinal);
}
