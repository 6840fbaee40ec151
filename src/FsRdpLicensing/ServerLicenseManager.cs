/*
 * Decides whether the server may accept new connections, based on a signed license file verified
 * against an RSA key embedded in the assembly, with a trial period as fallback. The constructor
 * loads that key and fixes the installation ID, possibly reading it from the license itself; later
 * the license must be bound to that same ID. Under a lock, GetDecision rereads the file only when
 * its write time or length changes. It then maps the cached result and the time to a
 * ServerLicenseDecision, delegating to the trial state store when no license applies.
 * EnsureInstallationIdPersisted writes the ID to disk or checks an existing file.
 */
namespace FsRdpLicensing;

internal sealed class ServerLicenseManager : IDisposable
{
    private const int WarningDays = 30;
    private const string PublicKeyResourceSuffix = ".Licensing.license-public-key.pem";

    /// <summary>
    /// Guards the cache fields below, which GetDecision reads and ReloadIfChanged rewrites.
    /// </summary>
    private readonly object sync = new();
    private readonly System.Security.Cryptography.RSA publicKey;
    private readonly string licensePath;
    private readonly string instanceIdPath;
    private readonly TrialStateStore trialState;
    private readonly bool installationIdComesFromEnvironment;
    /// <summary>
    /// Together with cacheInitialized being false, this forces the first GetDecision to load the
    /// file; -1 is also the length recorded for a missing file.
    /// </summary>
    private long cachedLength = -1;
    private bool cacheInitialized;
    private DateTime cachedLastWriteUtc;
    private LicensePayload? cachedLicense;
    private string cachedError = "The license has not been loaded.";

    public Guid InstallationId { get; }
    public string LicensePath => licensePath;
    public string TrialStatePath => trialState.StatePath;

    public ServerLicenseManager(
        string? instanceIdPath = null,
        string? configuredLicensePath = null,
        string? dataDirectory = null)
    {
        var programDirectory = AppContext.BaseDirectory;
        // Each path is chosen in order: constructor argument, then environment variable, then a
        // default file next to the program.
        instanceIdPath ??=
            Environment.GetEnvironmentVariable("FSRDP_INSTANCE_ID_PATH")
            ?? Path.Combine(programDirectory, "server-instance-id.txt");
        licensePath =
            configuredLicensePath
            ?? Environment.GetEnvironmentVariable("FSRDP_LICENSE_PATH")
            ?? Path.Combine(programDirectory, "license.fsrdp");
        this.instanceIdPath = instanceIdPath;
        // Trial state lives in dataDirectory if it is given, otherwise in the license file's
        // directory.
        trialState = new TrialStateStore(
            dataDirectory
            ?? Path.GetDirectoryName(Path.GetFullPath(licensePath))
            ?? programDirectory);

        // The key must be loaded first, because DetermineInstallationId may verify the license
        // file to read the installation ID from it.
        publicKey = LoadEmbeddedPublicKey();
        InstallationId = DetermineInstallationId(
            instanceIdPath,
            licensePath,
            publicKey,
            out installationIdComesFromEnvironment);
    }

    public ServerLicenseDecision GetDecision(DateTimeOffset? timestamp = null)
    {
        lock (sync)
        {
            ReloadIfChanged();
            // An explicit timestamp evaluates the license at a chosen instant; it is converted to
            // UTC before any comparison.
            var now = (timestamp ?? DateTimeOffset.UtcNow).ToUniversalTime();

            // A missing or rejected license passes no fallback license, so once the trial ends the
            // state becomes trial-expired rather than invalid.
            if (cachedLicense is null)
            {
                return CreateTrialDecision(
                    now,
                    cachedError,
                    "The server license is missing or invalid. Contact the server administrator.",
                    null,
                    "invalid");
            }

            var license = cachedLicense;
            if (now < license.ValidFromUtc)
            {
                return CreateTrialDecision(
                    now,
                    $"License {license.LicenseId} is not valid until {license.ValidFromUtc:O}.",
                    $"The server license is not valid until {license.ValidFromUtc:yyyy-MM-dd HH:mm} UTC.",
                    license,
                    "not-yet-valid");
            }

            // The end timestamp itself still counts as valid. With 20 days left, which is within
            // WarningDays, the state is expiring and the warning serves as both messages. With 40
            // days left the client message is empty and the state is valid.
            if (now <= license.ValidUntilUtc)
            {
                var expiryWarning =
                    license.ValidUntilUtc - now <= TimeSpan.FromDays(WarningDays)
                    ? $"The server license for {license.CustomerId} expires on {license.ValidUntilUtc:yyyy-MM-dd}."
                    : string.Empty;
                return new ServerLicenseDecision(
                    true,
                    expiryWarning.Length == 0 ? "valid" : "expiring",
                    expiryWarning,
                    expiryWarning.Length == 0
                        ? $"License {license.LicenseId} is valid."
                        : expiryWarning,
                    license);
            }

            // GraceDays is at most WarningDays, and ValidUntilUtc lies at least that many days
            // below DateTimeOffset.MaxValue; TryValidateClaims enforces both, so this AddDays
            // cannot overflow. Example: expiry on the 1st with 7 grace days allows connections
            // through the 8th at the same time of day.
            var graceEnd = license.ValidUntilUtc.AddDays(license.GraceDays);
            if (now <= graceEnd)
            {
                var graceMessage =
                    $"The server license for {license.CustomerId} expired on {license.ValidUntilUtc:yyyy-MM-dd}. " +
                    $"The grace period ends on {graceEnd:yyyy-MM-dd}.";
                return new ServerLicenseDecision(
                    true,
                    "grace",
                    graceMessage,
                    graceMessage,
                    license);
            }

            var expiredMessage =
                $"The server license for {license.CustomerId} expired on {license.ValidUntilUtc:yyyy-MM-dd}. " +
                "New connections are disabled. Install a renewed license.";
            // An expired license still goes through the trial path, so a trial that has not ended
            // keeps allowing connections.
            return CreateTrialDecision(
                now,
                expiredMessage,
                expiredMessage,
                license,
                "expired");
        }
    }

    private ServerLicenseDecision CreateTrialDecision(
        DateTimeOffset now,
        string technicalMessage,
        string clientMessage,
        LicensePayload? fallbackLicense,
        string fallbackState = "invalid")
    {
        // If the trial store cannot be used, connections are refused with the caller's state, and
        // only the technical message says why.
        if (!trialState.IsUsable)
        {
            return new ServerLicenseDecision(
                false,
                fallbackState,
                clientMessage,
                technicalMessage
                + " The trial period is unavailable: "
                + trialState.UnusableReason,
                fallbackLicense);
        }

        // Trial comparisons use the instant returned by Advance, not the raw now.
        var effectiveNow = trialState.Advance(now);
        var trial = TrialLicense.Create(
            InstallationId,
            trialState.FirstStartUtc);
        if (effectiveNow <= trial.ValidUntilUtc)
        {
            // Remaining days round up, with a floor of one: 2.3 days shows 3, and an effectiveNow
            // equal to ValidUntilUtc shows 1 rather than 0.
            var daysLeft = Math.Max(
                1,
                (int)Math.Ceiling((trial.ValidUntilUtc - effectiveNow).TotalDays));
            var trialMessage =
                $"This server is running unlicensed. The trial period ends on {trial.ValidUntilUtc:yyyy-MM-dd} ({daysLeft} day(s) left).";
            return new ServerLicenseDecision(
                true,
                "trial",
                trialMessage,
                trialMessage + " Reason no license is in use: " + technicalMessage,
                trial);
        }

        // After the trial ends, an expired or not-yet-valid signed license keeps its own state and
        // messages.
        if (fallbackLicense is not null)
        {
            return new ServerLicenseDecision(
                false,
                fallbackState,
                clientMessage,
                technicalMessage,
                fallbackLicense);
        }

        var expiredTrialMessage =
            $"The {WarningDays}-day trial period of this server ended on {trial.ValidUntilUtc:yyyy-MM-dd}. Ask the server administrator to install a licence.";
        return new ServerLicenseDecision(
            false,
            "trial-expired",
            expiredTrialMessage,
            expiredTrialMessage,
            trial);
    }

    public void Dispose()
    {
        // Releases the RSA key that ReloadIfChanged uses to verify the license.
        publicKey.Dispose();
    }

    public void EnsureInstallationIdPersisted()
    {
        // An ID supplied through FSRDP_INSTANCE_ID is never written to disk.
        if (installationIdComesFromEnvironment)
        {
            return;
        }

        var directory = Path.GetDirectoryName(instanceIdPath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        try
        {
            // CreateNew fails if the file already exists, so an existing ID file is never
            // overwritten. The exception filter handles only that case; other IO errors reach the
            // caller.
            using var stream = new FileStream(
                instanceIdPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.Read);
            using var writer = new StreamWriter(stream);
            writer.Write(InstallationId.ToString("D"));
        }
        catch (IOException) when (File.Exists(instanceIdPath))
        {
            // An existing file must hold a parseable, non-empty GUID equal to InstallationId;
            // anything else throws instead of being replaced.
            if (!Guid.TryParse(File.ReadAllText(instanceIdPath).Trim(), out var existing) || existing == Guid.Empty || existing != InstallationId)
            {
                throw new InvalidDataException(
                    "The server installation ID file does not match the signed license: "
                    + instanceIdPath);
            }
        }
    }

    private void ReloadIfChanged()
    {
        var licenseFile = new FileInfo(licensePath);
        var lastWriteUtc = licenseFile.Exists ? licenseFile.LastWriteTimeUtc : DateTime.MinValue;
        var length = licenseFile.Exists ? licenseFile.Length : -1L;
        // The file counts as unchanged when both the write time and the length match the previous
        // check. A missing file is fingerprinted as MinValue and -1, so it is not rechecked until
        // it appears.
        if (cacheInitialized && lastWriteUtc == cachedLastWriteUtc && length == cachedLength)
        {
            return;
        }

        // The fingerprint is stored before parsing, so a file that fails verification is parsed
        // again only after it changes.
        cacheInitialized = true;
        cachedLastWriteUtc = lastWriteUtc;
        cachedLength = length;
        cachedLicense = null;
        cachedError = string.Empty;

        if (!licenseFile.Exists)
        {
            cachedError = "License file not found: " + licensePath;
            return;
        }

        const long MaximumFileSize = 512L * 1024;
        var fileLength = licenseFile.Length;
        // Files of zero bytes or over 512 KiB are rejected without being read.
        if (fileLength <= 0 || fileLength > MaximumFileSize)
        {
            cachedError = "The license file is empty or exceeds the maximum permitted size.";
            return;
        }

        // Only the three exception types caught below become cached errors; any other exception
        // escapes GetDecision.
        try
        {
            var json = File.ReadAllText(licensePath);
            var envelope = LicenseCryptography.DeserializeEnvelope(json);
            // The signature is checked before any claim, so only a payload verified against the
            // embedded key is inspected.
            if (!LicenseCryptography.TryVerify(envelope, publicKey, out var payload, out var error))
            {
                cachedError = error;
                return;
            }

            if (!TryValidateClaims(payload, out error))
            {
                cachedError = error;
                return;
            }

            cachedLicense = payload;
        }
        catch (IOException exception)
        {
            cachedError = "The license file could not be read: " + exception.Message;
        }
        catch (UnauthorizedAccessException exception)
        {
            cachedError = "The license file could not be accessed: " + exception.Message;
        }
        catch (System.Text.Json.JsonException)
        {
            cachedError = "The license file contains malformed JSON.";
        }
    }

    private bool TryValidateClaims(LicensePayload license, out string error)
    {
        // Checks run in order and only the first failure is reported; an empty error means every
        // check passed.
        error = string.Empty;
        if (!LicenseClaimValidation.IsSupportedSchemaVersion(license.SchemaVersion))
        {
            error = $"Unsupported license schema version {license.SchemaVersion}.";
        }
        else if (!string.Equals(license.Product, "ValraLor", StringComparison.Ordinal))
        {
            error = $"The license is for product '{license.Product}', not ValraLor.";
        }
        else if (license.LicenseId == Guid.Empty)
        {
            error = "The license ID is missing.";
        }
        else if (license.ServerInstallationId != InstallationId)
        {
            error = $"The license is bound to installation {license.ServerInstallationId}, not {InstallationId}.";
        }
        else if (!LicenseClaimValidation.TryNormalizeCustomerId(license.CustomerId, out var normalizedCustomerId)
            || !string.Equals(license.CustomerId, normalizedCustomerId, StringComparison.Ordinal))
        {
            // The signed customer ID must already be in normalized form, so a value with
            // surrounding spaces is rejected rather than trimmed.
            error = "The customer ID is invalid.";
        }
        else if (!LicenseClaimValidation.TryNormalizeServerHost(
                     license.LicensedServerHost, out var normalizedHost)
            || !string.Equals(
                license.LicensedServerHost,
                normalizedHost,
                StringComparison.Ordinal))
        {
            // The host must likewise already be lowercase ASCII without a trailing dot:
            // "Host.example" fails because it normalizes to "host.example".
            error = "The licensed server host is invalid.";
        }
        else if (license.IssuedAtUtc == default)
        {
            error = "The issue timestamp is missing.";
        }
        else if (license.IssuedAtUtc > license.ValidUntilUtc)
        {
            error = "The issue timestamp is later than the license expiration timestamp.";
        }
        else if (license.ValidUntilUtc <= license.ValidFromUtc)
        {
            error = "The license validity interval is invalid.";
        }
        else if (license.ValidUntilUtc
                 > DateTimeOffset.MaxValue.AddDays(-WarningDays))
        {
            error = "The license expiration timestamp is outside the permitted range.";
        }
        else if (license.GraceDays is < 0 or > WarningDays)
        {
            error = "The license grace period is outside the permitted range.";
        }
        else if (!LicenseClaimValidation.HasValidUsageLimits(license))
        {
            error = "The licensed room or participant limit is outside the permitted range.";
        }
        return error.Length == 0;
    }

    private static Guid DetermineInstallationId(
        string path,
        string licensePath,
        System.Security.Cryptography.RSA publicKey,
        out bool comesFromEnvironment)
    {
        // The ID comes from the FSRDP_INSTANCE_ID variable, then the ID file, then the
        // ServerInstallationId of a verified license file, and otherwise a new random GUID. A
        // variable or ID file that is set but unusable throws instead of falling back.
        var fromEnvironment = Environment.GetEnvironmentVariable("FSRDP_INSTANCE_ID");
        if (!string.IsNullOrWhiteSpace(fromEnvironment))
        {
            if (Guid.TryParse(fromEnvironment, out var installationIdFromEnvironment)
                && installationIdFromEnvironment != Guid.Empty)
            {
                comesFromEnvironment = true;
                return installationIdFromEnvironment;
            }

            throw new InvalidDataException("FSRDP_INSTANCE_ID must be a non-empty GUID.");
        }

        comesFromEnvironment = false;
        if (File.Exists(path))
        {
            var text = File.ReadAllText(path).Trim();
            if (Guid.TryParse(text, out var existing) && existing != Guid.Empty)
            {
                return existing;
            }

            throw new InvalidDataException("The server installation ID file is invalid: " + path);
        }

        var licenseFile = new FileInfo(licensePath);
        if (!licenseFile.Exists)
        {
            // The new ID is not saved here; EnsureInstallationIdPersisted writes it.
            return Guid.NewGuid();
        }

        const long MaximumFileSize = 512L * 1024;
        var fileLength = licenseFile.Length;
        if (fileLength <= 0 || fileLength > MaximumFileSize)
        {
            throw new InvalidDataException(
                "The license file is empty or exceeds the maximum permitted size.");
        }

        LicenseEnvelope envelope;
        try
        {
            // Only JSON errors are translated here; IO failures while reading propagate out of the
            // constructor.
            envelope = LicenseCryptography.DeserializeEnvelope(File.ReadAllText(licensePath));
        }
        catch (System.Text.Json.JsonException)
        {
            throw new InvalidDataException("The license file contains malformed JSON.");
        }

        if (!LicenseCryptography.TryVerify(envelope, publicKey, out var payload, out var error))
        {
            throw new InvalidDataException(error);
        }

        // These repeat TryValidateClaims without the installation binding, timestamp and
        // grace-period checks, so an expired license can still supply the ID. The bound ID must
        // also be non-empty.
        if (!LicenseClaimValidation.IsSupportedSchemaVersion(payload.SchemaVersion)
            || !string.Equals(
                payload.Product,
                "ValraLor",
                StringComparison.Ordinal)
            || payload.LicenseId == Guid.Empty
            || payload.ServerInstallationId == Guid.Empty
            || !LicenseClaimValidation.TryNormalizeCustomerId(
                payload.CustomerId, out var normalizedCustomerId)
            || !string.Equals(
                payload.CustomerId,
                normalizedCustomerId,
                StringComparison.Ordinal)
            || !LicenseClaimValidation.TryNormalizeServerHost(
                payload.LicensedServerHost, out var normalizedHost)
            || !string.Equals(
                payload.LicensedServerHost,
                normalizedHost,
                StringComparison.Ordinal)
            || !LicenseClaimValidation.HasValidUsageLimits(payload))
        {
            throw new InvalidDataException(
                "The signed license contains invalid or unsupported installation claims.");
        }

        return payload.ServerInstallationId;
    }

    private static System.Security.Cryptography.RSA LoadEmbeddedPublicKey()
    {
        var assembly = typeof(ServerLicenseManager).Assembly;
        // SingleOrDefault also throws when more than one resource name ends with the suffix, so
        // exactly one match is required.
        var resourceName = assembly.GetManifestResourceNames()
            .SingleOrDefault(name => name.EndsWith(PublicKeyResourceSuffix, StringComparison.Ordinal))
            ?? throw new InvalidOperationException("The embedded license public key resource is missing.");
        using var stream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException("The embedded license public key could not be opened.");
        using var reader = new StreamReader(stream);
        return LicenseCryptography.ImportPublicKeyPem(reader.ReadToEnd());
    }
}
