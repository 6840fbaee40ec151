/*
 * Loads the settings and points every logger at their log directory, then either answers one of
 * several one-shot command-line reports or runs the long-lived service host. The flags are checked
 * in a fixed order: --validate-installation, then --supporter-status, then --installation-id or
 * --license-status. The first flag found decides the mode and returns an exit code without
 * building a host. Each report opens its own license manager from the same settings paths and
 * prints plain text. With none of these flags, a generic host is built with the settings as a
 * singleton and a hosted worker, and it integrates with the Windows service manager or systemd on
 * those platforms.
 */
using ValraLor;
using FsRdpLicensing;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

internal static partial class ScreenShareServer
{
    /// <summary>
    /// Exit codes are 1 for unreadable configuration or a host crash, each report mode's own codes,
    /// and Environment.ExitCode after a normal host run.
    /// </summary>
    static async Task<int> Main(string[] args)
    {
        // Registered before anything else, so an unhandled exception anywhere later in startup
        // reaches the crash logger.
        CrashLogger.RegisterGlobalHandlers();

        ServerSettings settings;
        try
        {
            // Installer-side validation must inspect a candidate data directory while
            // installation is still in progress. Do not ACL or write the service state; that
            // remains the job of the fixed-path service process.
            string? validationDataDirectory = args.Contains("--validate-installation", StringComparer.OrdinalIgnoreCase) ? GetArgumentValue(args, "--validation-data-dir") : null;
            // Load receives a directory only in validation mode; it also receives null when
            // --validation-data-dir is absent or is the last argument.
            settings = ServerSettings.Load(validationDataDirectory);
            // All four loggers are configured before any mode runs, so report modes and the
            // service write to the same log directory.
            CrashLogger.ConfigureDirectory(settings.LogDirectory);
            FileLogger.Configure(settings.LogDirectory);
            RoomEventLogger.Configure(settings.LogDirectory);
            ServerLogging.Configure(settings.LogDirectory);
        }
        catch (Exception ex)
        {
            // The failure may happen before the loggers are configured, so it is reported only on
            // standard error and no crash log is written.
            Console.Error.WriteLine("The server configuration could not be loaded: " + ex.Message);
            return 1;
        }

        // Validation wins over every other flag, even when several are given together.
        if (args.Contains("--validate-installation", StringComparer.OrdinalIgnoreCase))
        {
            return await ValidateInstallationAsync(settings, args);
        }

        // No IHost is needed here; opening the local store touches nothing else.
        if (args.Contains("--supporter-status", StringComparer.OrdinalIgnoreCase))
        {
            return ShowSupporterStatus(settings);
        }

        if (args.Contains("--installation-id", StringComparer.OrdinalIgnoreCase) ||
            args.Contains("--license-status", StringComparer.OrdinalIgnoreCase))
        {
            // The manager is disposed at the end of this block, after both the ID and the status
            // output have been produced.
            using var licenseManager = new ServerLicenseManager(
                settings.InstanceIdPath, settings.LicensePath, settings.DataDirectory);
            if (args.Contains("--installation-id", StringComparer.OrdinalIgnoreCase))
            {
                // This mode calls EnsureInstallationIdPersisted before printing, so the printed ID
                // is the stored one; the status report below never calls it.
                licenseManager.EnsureInstallationIdPersisted();
                Console.WriteLine(licenseManager.InstallationId);
                return 0;
            }

            ServerLicenseDecision decision = licenseManager.GetDecision();
            Console.WriteLine(
                "Server version:        " +
                (typeof(ScreenShareServer).Assembly.GetName().Version?.ToString() ?? "unknown"));
            Console.WriteLine("Protocol version:      1");
            Console.WriteLine($"Installation ID:       {licenseManager.InstallationId}");
            Console.WriteLine("License path:          " + licenseManager.LicensePath);
            Console.WriteLine("License state:         " + decision.State);
            // The trial file and period are shown only for these two states; an expired trial
            // still prints its dates, followed by "(expired)".
            if (decision.State == "trial" || decision.State == "trial-expired")
            {
                Console.WriteLine("Trial state file:      " + licenseManager.TrialStatePath);
                LicensePayload? trial = decision.License;
                if (trial != null)
                {
                    // Days are rounded up and floored at 1. For example, 2.3 days left prints 3,
                    // and 0.1 days prints 1. A past end date also yields 1, although that count is
                    // only printed in the "trial" state.
                    int remaining = Math.Max(1, (int)Math.Ceiling((trial.ValidUntilUtc - DateTimeOffset.UtcNow).TotalDays));
                    Console.WriteLine(
                        $"Trial period:          {trial.ValidFromUtc:yyyy-MM-dd} through " +
                        $"{trial.ValidUntilUtc:yyyy-MM-dd} " +
                        (decision.State == "trial" ? $"({remaining} day(s) left)" : "(expired)"));
                    Console.WriteLine("Trial room:            123456789");
                }
            }
            // A trial decision also carries a payload, so a trial prints the block above and then
            // this full limits block.
            if (decision.License is { } license)
            {
                // int.MaxValue is the sentinel that prints as unlimited for room and participant
                // counts.
                string rooms = license.MaxConcurrentRooms == int.MaxValue
                    ? "unlimited (legacy license)"
                    : license.MaxConcurrentRooms.ToString();
                string participants = license.MaxParticipantsPerRoom == int.MaxValue
                    ? "unlimited (legacy license)"
                    : license.MaxParticipantsPerRoom.ToString();
                // For duration and cooldown, zero is the sentinel, printed as unlimited or
                // disabled rather than as a number.
                string duration = license.MaxRoomDurationMinutes == 0
                    ? "unlimited"
                    : $"{license.MaxRoomDurationMinutes} minute(s)";
                string cooldown = license.RoomSlotCooldownMinutes == 0
                    ? "disabled"
                    : $"{license.RoomSlotCooldownMinutes} minute(s)";
                Console.WriteLine("Customer:              " + license.CustomerId);
                Console.WriteLine("Licensed server host:  " + license.LicensedServerHost);
                Console.WriteLine($"License ID:            {license.LicenseId}");
                Console.WriteLine($"Issued at:             {license.IssuedAtUtc:yyyy-MM-dd HH:mm:ss} UTC");
                Console.WriteLine($"Valid from:            {license.ValidFromUtc:yyyy-MM-dd HH:mm:ss} UTC");
                Console.WriteLine($"Valid until:           {license.ValidUntilUtc:yyyy-MM-dd HH:mm:ss} UTC");
                // The grace end is ValidUntilUtc plus GraceDays. With 7 grace days, it prints
                // exactly seven days after the valid-until time.
                Console.WriteLine($"Grace period through:  {license.ValidUntilUtc.AddDays(license.GraceDays):yyyy-MM-dd HH:mm:ss} UTC");
                Console.WriteLine("Maximum rooms:         " + rooms);
                Console.WriteLine("Participants per room: " + participants);
                Console.WriteLine("Maximum room duration: " + duration);
                Console.WriteLine("Room slot cooldown:    " + cooldown);
                // The license entitlement and the configuration switch are reported independently,
                // and the configured port is printed whether or not either is on.
                Console.WriteLine(
                    "Web gateway:           " +
                    (license.WebGatewayEnabled ? "licensed" : "not licensed") +
                    " / " + (settings.WebGatewayEnabled ? "on" : "off") +
                    " in configuration" + $" / port {settings.WebGatewayPort}");
                // This is what a participant's browser invitation points at. An operator who
                // leaves it blank should learn from this report, not from a silent absence in
                // the client's invitation choice.
                Console.WriteLine(
                    "Web viewer address:    " +
                    (string.IsNullOrWhiteSpace(settings.WebViewerUrl)
                        ? "not configured — clients offer no browser invitation"
                        : settings.WebViewerUrl));
                Console.WriteLine(
                    "Session recording:     " +
                    (license.SessionRecordingEnabled ? "licensed" : "not licensed"));
                // Only whether an API key is present is printed; the key value itself is never
                // written out.
                Console.WriteLine(
                    "Transcription:         " +
                    (license.TranscriptionEnabled ? "licensed" : "not licensed") +
                    " / " + (settings.Transcription.Enabled ? "on" : "off") +
                    " in configuration" + $" / API key {(string.IsNullOrWhiteSpace(settings.Transcription.ApiKey) ? "missing" : "present")}");
                Console.WriteLine(
                    "Demo rooms:            " +
                    (license.DemoModeEnabled ? "licensed" : "not licensed") +
                    " / " + (settings.DemoModeEnabled ? "on" : "off") +
                    " in configuration");
                // Demo limits are printed only when the license enables demo rooms, whatever the
                // configuration says.
                if (license.DemoModeEnabled)
                {
                    string demoCooldown = license.DemoRoomCooldownMinutes == 0
                        ? "disabled"
                        : $"{license.DemoRoomCooldownMinutes} minute(s)";
                    Console.WriteLine($"  Concurrent demos:    {license.MaxConcurrentDemoRooms}");
                    Console.WriteLine($"  Demo duration:       {license.DemoRoomDurationMinutes} minute(s)");
                    Console.WriteLine($"  Demo join window:    {license.DemoJoinWindowMinutes} minute(s)");
                    Console.WriteLine($"  Demo cooldown:       {demoCooldown}");
                    Console.WriteLine($"  Demo participants:   {license.MaxDemoParticipantsPerRoom}");
                    Console.WriteLine($"  Demo browser viewers: {license.MaxDemoViewersPerRoom}");
                }
                // The supporter count and both lockout lines appear only when the license carries
                // a security policy.
                if (license.SecurityPolicy != null)
                {
                    // Numbers only — the supporter IDs themselves never leave the license file.
                    Console.WriteLine($"Supporter licenses:    {license.SupporterLicenses.Count}");
                    Console.WriteLine(
                        $"Client room lockout:   {license.SecurityPolicy.MaxInvalidRoomIdAttemptsPerClient} " +
                        $"attempts / {license.SecurityPolicy.ClientLockoutMinutes} minute(s)");
                    Console.WriteLine(
                        $"IP room lockout:       {license.SecurityPolicy.MaxInvalidRoomIdAttemptsPerIp} " +
                        $"attempts / {license.SecurityPolicy.IpLockoutMinutes} minute(s)");
                }
                // Reservation state is read from the data directory and summarised against this
                // license's room limit, so the slot count reflects the installed license.
                var slotStore = new RoomSlotReservationStore(settings.DataDirectory);
                RoomSlotReservationSnapshot slots = slotStore.GetSnapshot(license.MaxConcurrentRooms);
                Console.WriteLine($"Reserved room slots:   {slots.ReservedSlotCount}");
                // The next-slot line is printed only when the snapshot reports a time.
                if (slots.NextAvailableAtUtc is { } next)
                    Console.WriteLine($"Next room slot:        {next:yyyy-MM-dd HH:mm:ss} UTC");
            }
            Console.WriteLine("Status message:        " + decision.TechnicalMessage);
            // Exit code 2 signals a server that would refuse connections, so scripts can tell it
            // apart from a load failure (1).
            return decision.CanAcceptConnections ? 0 : 2;
        }

        IHostBuilder hostBuilder = Host.CreateDefaultBuilder(args);
        // Outside Windows and Linux neither integration is added and the host runs as a plain
        // console process.
        if (OperatingSystem.IsWindows())
        {
            hostBuilder.UseWindowsService(options =>
            {
                options.ServiceName = "ValraLor";
            });
        }
        else if (OperatingSystem.IsLinux())
        {
            hostBuilder.UseSystemd();
        }

        using IHost host = hostBuilder
            .ConfigureServices(services =>
            {
                // The already-loaded settings instance is shared, so the worker sees exactly the
                // configuration that the startup checks used.
                services.AddSingleton(settings);
                services.AddHostedService<ServerWorker>();
            })
            .Build();

        try
        {
            await host.RunAsync();
            // Any exit code set during the run is returned; otherwise it is 0.
            return Environment.ExitCode;
        }
        catch (Exception ex)
        {
            // The crash log path is echoed so an operator can find the details from the console
            // alone.
            string crashLog = CrashLogger.WriteCrashLog("Fatal failure in the service host", ex, true);
            Console.Error.WriteLine("Fatal service host error: " + ex.Message);
            Console.Error.WriteLine("Details: " + crashLog);
            return 1;
        }
    }

    /// <summary>
    /// Returns 0 when everything is valid, 3 when valid with warnings, and 1 when invalid. Each
    /// outcome's message also goes to the report file when --validation-report names one.
    /// </summary>
    private static async Task<int> ValidateInstallationAsync(ServerSettings settings, string[] args)
    {
        // Null when the flag is absent or last, in which case WriteValidationReport writes
        // nothing.
        string? reportPath = GetArgumentValue(args, "--validation-report");
        try
        {
            using var validationLicenseManager = new ServerLicenseManager(
                settings.InstanceIdPath, settings.LicensePath, settings.DataDirectory);
            ServerLicenseDecision decision = validationLicenseManager.GetDecision();
            // A trial passes as long as it can accept connections and carries a payload. The
            // thrown exception lands in the outer catch and produces exit code 1.
            if (!decision.CanAcceptConnections || decision.License == null)
                throw new InvalidDataException(decision.TechnicalMessage);

            // With persistPrivateKey false the keys are loaded as ephemeral, so validation leaves
            // no private key in any key store.
            X509Certificate2Collection tlsCertificates = LoadTlsCertificates(
                settings.CertificatePath,
                settings.CertificatePassword,
                persistPrivateKey: false);
            string? certificateChainWarning;
            try
            {
                // Selection happens inside the try so the finally disposes the collection even
                // when the PFX has zero or several private-key certificates.
                X509Certificate2 serverCertificate = SelectServerCertificate(tlsCertificates);
                // Chaining, EKU and lifespan are checked as one set, and the whole chain the
                // server will actually present participates — not only the self-signed leaf.
                // Warnings are diagnostic only, exactly like the DNS check below.
                certificateChainWarning = LicenseCertificateValidator.Validate(
                    serverCertificate, decision.License, tlsCertificates);
                // Reading the license may create a missing local install identity.
                // Only a complete successful installation may keep that identity.
                validationLicenseManager.EnsureInstallationIdPersisted();
            }
            finally
            {
                // Every loaded certificate is disposed, including the selected one, which is no
                // longer used after Validate.
                foreach (X509Certificate2 tlsCertificate in tlsCertificates)
                    tlsCertificate.Dispose();
            }

            // The exact host value is fixed by the license signature. Validation tests that
            // name and its current DNS resolution, creating no subsequent network polling or trust
            // dependency. A transient DNS miss is reported as a warning, not a failed installation.
            string? dnsWarning = null;
            // An empty licensed host, as in a trial, skips the DNS lookup entirely.
            bool hasLicensedHost = decision.License.LicensedServerHost.Length > 0;
            try
            {
                if (hasLicensedHost)
                {
                    Task<IPAddress[]> lookup = Dns.GetHostAddressesAsync(decision.License.LicensedServerHost);
                    // WaitAsync throws TimeoutException after 5 seconds. An empty address list is
                    // turned into a SocketException, so both cases reach the same warning path
                    // below.
                    if (await lookup.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false) is { Length: 0 })
                        throw new SocketException((int)SocketError.HostNotFound);
                }
            }
            catch (Exception ex) when (ex is SocketException or TimeoutException)
            {
                // Only socket and timeout failures become a warning; any other exception from the
                // lookup reaches the outer catch and fails validation.
                dnsWarning =
                    "The license and TLS certificate are valid. However, the licensed host name '" +
                    decision.License.LicensedServerHost +
                    "' could not currently be resolved through DNS. Check the DNS record before clients connect.";
            }

            // Null or blank warnings are dropped. For example, a valid chain plus a DNS miss
            // leaves one warning and exit code 3.
            string[] warnings = new[] { certificateChainWarning, dnsWarning }
                .Where(warning => !string.IsNullOrWhiteSpace(warning))
                .Select(warning => warning!)
                .ToArray();
            if (warnings.Length > 0)
            {
                // Warnings are separated by a blank line in both the report file and the console.
                string warningMessage = string.Join(Environment.NewLine + Environment.NewLine, warnings);
                WriteValidationReport(reportPath, warningMessage);
                Console.WriteLine(warningMessage);
                return 3;
            }

            // The success text depends on whether a licensed host name exists, matching the DNS
            // skip above.
            string successMessage = hasLicensedHost
                ? "The license, installation ID, and TLS certificate for '" +
                  decision.License.LicensedServerHost + "' are valid."
                // A trial carries no name, so calling it "the ''" host would only be confusing.
                : "This server is running its unlicensed trial period, which ends on " +
                  $"{decision.License.ValidUntilUtc:yyyy-MM-dd}. The TLS certificate is valid; there " +
                  "is no licensed host name to check it against yet.";
            WriteValidationReport(reportPath, successMessage);
            Console.WriteLine(successMessage);
            return 0;
        }
        catch (Exception ex)
        {
            // Any failure, whether from the license, the certificate or file I/O, is reported with
            // the exception message and exit code 1.
            string message = "The server installation is invalid: " + ex.Message;
            WriteValidationReport(reportPath, message);
            Console.Error.WriteLine(message);
            return 1;
        }
    }

    /// <summary>
    /// Operator report for issued supporter keys: every restriction with its validity window,
    /// each matched against the installed license. Needs no running server and no network.
    /// </summary>
    private static int ShowSupporterStatus(ServerSettings settings)
    {
        SupporterRestrictionStore restrictions;
        try
        {
            // A restriction file that cannot be opened ends the report with exit code 2 before any
            // license work is done.
            restrictions = new SupporterRestrictionStore(settings.DataDirectory);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 2;
        }

        using var licenseManager = new ServerLicenseManager(
            settings.InstanceIdPath, settings.LicensePath, settings.DataDirectory);
        // License may be null when it cannot be read; the report continues and prints "license
        // unreadable".
        LicensePayload? license = licenseManager.GetDecision().License;
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // The same instant is used for the listing and for the usable-key count, so both agree
        // about expired and not-yet-valid windows.
        IReadOnlyList<SupporterRestrictionListing> listings = restrictions.List(now);

        Console.WriteLine("Restriction file:      " + restrictions.StatePath);
        Console.WriteLine("Restrictions:          " + restrictions.Describe());
        Console.WriteLine(
            "Supporter licenses:    " +
            (license != null ? license.SupporterLicenses.Count.ToString() : "license unreadable"));
        Console.WriteLine($"Evaluated at:          {now:yyyy-MM-dd HH:mm:ss} UTC");
        foreach (SupporterRestrictionListing listing in listings)
        {
            string window;
            // An entry without bounds prints no window. One bound prints as "until" or "from", and
            // two bounds print as a range.
            if (listing.ValidFrom is null && listing.ValidTo is null)
                window = string.Empty;
            else if (listing.ValidFrom is null)
                window = $"until {listing.ValidTo:yyyy-MM-dd HH:mm} UTC";
            else if (listing.ValidTo is null)
                window = $"from {listing.ValidFrom:yyyy-MM-dd HH:mm} UTC";
            else
                window = $"{listing.ValidFrom:yyyy-MM-dd HH:mm} - {listing.ValidTo:yyyy-MM-dd HH:mm} UTC";

            // The malformed case must stay above the plain Blocked arm, because switch arms are
            // tried in order.
            string status = listing.Restriction switch
            {
                SupporterRestriction.Blocked when listing.Malformed => "BLOCKED (malformed entry)",
                SupporterRestriction.Blocked => "BLOCKED",
                SupporterRestriction.Expired => "EXPIRED",
                SupporterRestriction.NotYetValid => "NOT YET VALID",
                _ => "active"
            };
            // Without a readable license, every listing counts as present, so no entry gets the
            // "no such supporter" marker.
            bool inLicense = license == null
                || license.SupporterLicenses.Any(claim => string.Equals(
                    claim.SupporterId, listing.SupporterId, StringComparison.OrdinalIgnoreCase));
            Console.WriteLine(
                $"  {listing.SupporterId,-12} {status}" +
                (window.Length == 0 ? "" : " [" + window + "]") +
                (string.IsNullOrEmpty(listing.Note) ? "" : " - " + listing.Note) +
                (inLicense ? "" : "   << no such supporter in this license"));
        }
        if (license != null)
        {
            // Only claims whose evaluation is SupporterRestriction.None count as usable. Blocked,
            // expired and not-yet-valid keys are all excluded.
            int usableKeys = license.SupporterLicenses.Count(claim =>
                restrictions.Evaluate(claim.SupporterId, now).Restriction == SupporterRestriction.None);
            Console.WriteLine($"Usable supporter keys: {usableKeys} of {license.SupporterLicenses.Count}");
        }
        return 0;
    }

    /// <summary>
    /// The match is case-insensitive and the first match wins. The loop stops one short of the end,
    /// so a flag given as the last argument yields null.
    /// </summary>
    private static string? GetArgumentValue(string[] args, string name)
    {
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
                return args[i + 1];
        }
        return null;
    }

    /// <summary>
    /// With no path nothing is written. Otherwise the parent directory is created and any existing
    /// file is overwritten.
    /// </summary>
    private static void WriteValidationReport(string? path, string message)
    {
        if (string.IsNullOrWhiteSpace(path)) return;

        string fullPath = Path.GetFullPath(path);
        string? directory = Path.GetDirectoryName(fullPath);
        // GetDirectoryName returns null for a root path, so directory creation is skipped there.
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        File.WriteAllText(fullPath, message);
    }

    private static X509Certificate2Collection LoadTlsCertificates(
        string certificatePath,
        string certificatePassword,
        bool persistPrivateKey)
    {
        // Keys are persisted in the machine key set only on Windows when asked to; every other
        // case loads them as ephemeral keys held in memory.
        X509KeyStorageFlags flags = persistPrivateKey && OperatingSystem.IsWindows()
            ? X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet
            : X509KeyStorageFlags.EphemeralKeySet;
        return X509CertificateLoader.LoadPkcs12CollectionFromFile(
            certificatePath, certificatePassword, flags);
    }

    // Exactly one certificate in the PFX must carry a private key.
    private static X509Certificate2 SelectServerCertificate(X509Certificate2Collection certificates)
    {
        // Chain certificates without keys stay in the collection for chain validation. For
        // example, a PFX with leaf, intermediate and root where only the leaf has a key yields the
        // leaf.
        X509Certificate2[] candidates = certificates
            .OfType<X509Certificate2>()
            .Where(certificate => certificate.HasPrivateKey)
            .ToArray();

        return candidates.Length switch
        {
            0 => throw new InvalidDataException(
                "The configured PFX certificate does not contain a certificate with a private key."),
            1 => candidates[0],
            _ => throw new InvalidDataException(
                "The configured PFX contains more than one certificate with a private key.")
        };
    }

    private static void WriteTrialBanner(LicensePayload trial, string trialStatePath)
    {
        // Uses the same rounding as the status report. For example, 2.3 days left shows 3, and
        // anything at or past the end still shows 1.
        int remaining = Math.Max(1, (int)Math.Ceiling((trial.ValidUntilUtc - DateTimeOffset.UtcNow).TotalDays));
        Console.WriteLine();
        Console.WriteLine(
            $"TRIAL MODE: this server runs unlicensed for {remaining} more day(s), " +
            $"until {trial.ValidUntilUtc:yyyy-MM-dd}.");
        // Whole hours print as hours, so 120 prints "2 hour(s)" while 90 prints "90 minute(s)"; 0
        // prints "0 hour(s)".
        string duration = trial.MaxRoomDurationMinutes % 60 == 0
            ? $"{trial.MaxRoomDurationMinutes / 60} hour(s)"
            : $"{trial.MaxRoomDurationMinutes} minute(s)";
        Console.WriteLine(
            $"  Room 123456789 is the only room available, up to {duration} per " +
            $"session and {trial.MaxParticipantsPerRoom} participant(s).");
        // The cooldown sentence appears only when a cooldown is set.
        if (trial.RoomSlotCooldownMinutes > 0)
            Console.WriteLine(
                $"  After a session it stays closed for {trial.RoomSlotCooldownMinutes} minute(s).");
        Console.WriteLine("  All features are unlocked and every participant sees a trial watermark.");
        Console.WriteLine("  Trial state: " + trialStatePath);
        Console.WriteLine("  Install a license to remove these limits: https://www.vendor.example/license");
        Console.WriteLine();
    }

    private static void WriteUnlicensedBanner(ServerLicenseDecision decision)
    {
        Console.WriteLine();
        // The decision's state and technical message are shown together, so the banner states the
        // reason no connection is accepted.
        Console.WriteLine("NO USABLE LICENSE (" + decision.State + "): " + decision.TechnicalMessage);
        Console.WriteLine("The server is running and listening, but refuses every connection until " +
            "a valid license is installed. A license takes effect without restarting the service.");
        Console.WriteLine("  https://www.vendor.example/license");
        Console.WriteLine();
    }
}
