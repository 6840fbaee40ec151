/*
 * Rejects a TLS certificate that cannot serve the licensed server, and reports without throwing
 * when its chain does not build on this machine. Checks run in a fixed order: private key,
 * validity window, host match against the license, server-authentication usage, then chain
 * building. Each of the first four throws InvalidDataException, so the caller sees only the first
 * problem found. A failed chain build returns an operator message, and success returns null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace FsRdpLicensing;

/// <summary>Checks the TLS certificate configured for the licensed server.</summary>
internal static class LicenseCertificateValidator
{
    /// <summary>
    /// A certificate passes the usage check if either of these OIDs is in its extended key usage
    /// list.
    /// </summary>
    private const string ServerAuthenticationOid = "1.3.6.1.5.5.7.3.1";
    private const string AnyEnhancedKeyUsageOid = "2.5.29.37.0";

    /// <summary>
    /// Verifies that the configured PFX is currently usable for HTTPS server
    /// authentication. Returns an operator-facing message when the chain cannot
    /// be trusted on this machine.
    /// </summary>
    public static string? Validate(
        X509Certificate2 certificate,
        LicensePayload license,
        IEnumerable<X509Certificate2>? additionalCertificates = null)
    {
        if (!certificate.HasPrivateKey)
        {
            throw new InvalidDataException("The configured PFX certificate does not contain a private key.");
        }

        // Both bounds are converted to UTC so the comparison with UtcNow does not depend on the
        // machine's time zone, and both ends of the range count as valid.
        DateTime now = DateTime.UtcNow;
        if (now < certificate.NotBefore.ToUniversalTime() ||
            now > certificate.NotAfter.ToUniversalTime())
        {
            throw new InvalidDataException(
                "The configured TLS certificate is not valid at the current time (" +
                certificate.NotBefore.ToUniversalTime().ToString("u") + " through " +
                certificate.NotAfter.ToUniversalTime().ToString("u") + ").");
        }

        // An empty licensed host skips the match. Wildcard SAN entries may match, but the subject
        // common name is never consulted.
        if (license.LicensedServerHost.Length > 0 &&
            !certificate.MatchesHostname(license.LicensedServerHost, allowWildcards: true, allowCommonName: false))
        {
            throw new InvalidDataException(
                "The configured TLS certificate SAN does not match the licensed server host '" +
                license.LicensedServerHost + "'.");
        }

        X509EnhancedKeyUsageExtension? usage = certificate.Extensions
            .OfType<X509EnhancedKeyUsageExtension>()
            .FirstOrDefault();
        // With no extended key usage extension, usage is null, null compared with false is false,
        // and the check passes. It throws only when the extension exists and lists neither OID.
        if (usage?.EnhancedKeyUsages.OfType<System.Security.Cryptography.Oid>()
            .Any(oid => oid.Value is ServerAuthenticationOid or AnyEnhancedKeyUsageOid) == false)
        {
            throw new InvalidDataException("The configured TLS certificate is not valid for server authentication.");
        }

        using X509Chain chain = new()
        {
            ChainPolicy =
            {
                RevocationMode = X509RevocationMode.NoCheck,
                RevocationFlag = X509RevocationFlag.ExcludeRoot,
                VerificationFlags = X509VerificationFlags.NoFlag,
                VerificationTime = DateTime.Now,
                DisableCertificateDownloads = false,
                UrlRetrievalTimeout = TimeSpan.FromSeconds(10)
            }
        };
        if (additionalCertificates is not null)
        {
            foreach (X509Certificate2 intermediate in additionalCertificates)
            {
                // Only the very same object instance is skipped, so a separate copy of the leaf
                // would still go into the extra store.
                if (!ReferenceEquals(intermediate, certificate))
                {
                    chain.ChainPolicy.ExtraStore.Add(intermediate);
                }
            }
        }

        if (!chain.Build(certificate))
        {
            // Status flag names are joined with "; " after dropping NoError, and a name repeated
            // across status entries appears only once.
            string status = string.Join("; ", chain.ChainStatus
                .Select(static status => status.Status.ToString())
                .Where(static message => message.Length > 0 && message != nameof(X509ChainStatusFlags.NoError))
                .Distinct(StringComparer.Ordinal));
            return status.Length == 0
                ? "The configured TLS certificate chain is not trusted on this server. " +
                  "Clients must trust the issuing certification authority."
                : "The configured TLS certificate chain is not trusted on this server: " + status +
                  " Clients must trust the issuing certification authority.";
        }

        return null;
    }
}
