/*
 * Runs the server executable as a separate process, once per command-line job and once as the
 * service. Each test asserts on the exit code and on exact lines of the printed output. Every test
 * gets its own data directory, which Dispose deletes. Files are written into that directory before
 * a run to set up the case under test: a server instance id, a license, a restriction list or an
 * old log.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using Xunit;

namespace ValraLor.Tests;

/// <summary>The command-line jobs and the service, each run as its own process.</summary>
public sealed class CommandLineTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance of the class for each test, so each test starts with its own
    /// fresh data directory.
    /// </summary>
    private readonly string dataDirectory = ServerHarness.NewDataDirectory();

    public void Dispose()
    {
        // Deletion can fail while a process that was just stopped still holds a file; such
        // failures are ignored so cleanup never fails a test.
        try { Directory.Delete(dataDirectory, true); } catch (IOException) { }
    }

    [Fact]
    public async Task InstallationId_IsPersistedAndStable_AndABadEnvironmentIdIsRefused()
    {
        var (exitCode, output) = await ServerHarness.RunAsync(dataDirectory, null, "--installation-id");
        Assert.Equal(0, exitCode);
        Guid id = Guid.Parse(output.Trim());
        Assert.Equal(id, Guid.Parse(File.ReadAllText(Path.Combine(dataDirectory, "server-instance-id.txt"))));

        // A second run on the same directory must print the id already stored in the file, not a
        // new one.
        var (_, second) = await ServerHarness.RunAsync(dataDirectory, null, "--installation-id");
        Assert.Equal(id, Guid.Parse(second.Trim()));

        // An instance id given in the environment takes part in this job, so a value that is not a
        // GUID makes the run exit with a nonzero code and an error message.
        var (badExit, badOutput) = await ServerHarness.RunAsync(
            dataDirectory, new Dictionary<string, string> { ["FSRDP_INSTANCE_ID"] = "not-a-guid" }, "--installation-id");
        Assert.NotEqual(0, badExit);
        Assert.Contains("FSRDP_INSTANCE_ID must be a non-empty GUID.", badOutput);
    }

    [Fact]
    public async Task LicenseStatus_WithoutLicense_ReportsTrial_AndAGarbageLicenseWithItsReason()
    {
        var (exitCode, output) = await ServerHarness.RunAsync(dataDirectory, null, "--license-status");
        Assert.Equal(0, exitCode);
        DateTimeOffset today = DateTimeOffset.UtcNow;
        Assert.Contains("License state:         trial", output);
        // The trial period runs 30 days from today, counted from the first run in this fresh
        // directory.
        Assert.Contains($"Trial period:          {today:yyyy-MM-dd} through {today.AddDays(30):yyyy-MM-dd} (30 day(s) left)", output);
        Assert.Contains("Trial room:            123456789", output);
        Assert.Contains("Maximum rooms:         1", output);
        Assert.Contains("Participants per room: 5", output);
        Assert.Contains("Maximum room duration: 1440 minute(s)", output);
        Assert.Contains("Reserved room slots:   0", output);

        // A real instance id plus an unreadable license file still gives trial mode and exit code
        // 0; the reason the license was rejected is printed.
        File.WriteAllText(Path.Combine(dataDirectory, "server-instance-id.txt"), Guid.NewGuid().ToString());
        File.WriteAllText(Path.Combine(dataDirectory, "license.fsrdp"), "this is not a licence");
        var (garbageExit, garbageOutput) = await ServerHarness.RunAsync(dataDirectory, null, "--license-status");
        Assert.Equal(0, garbageExit);
        Assert.Contains("License state:         trial", garbageOutput);
        Assert.Contains("Reason no license is in use: The license file contains malformed JSON.", garbageOutput);
    }

    [Fact]
    public async Task SupporterStatus_ListsEachEntry_FlagsMalformedAndUnlicensed_AndReportsAMissingFile()
    {
        var (missingExit, missingOutput) = await ServerHarness.RunAsync(dataDirectory, null, "--supporter-status");
        Assert.Equal(0, missingExit);
        Assert.Contains("no restriction file, all supporter keys unrestricted", missingOutput);

        // S1 has ValidFrom in the past and a null ValidTo, so it counts as active. S2 gives
        // Blocked as a string, which the restriction store does not accept as a boolean. That
        // makes S2 a malformed entry, kept as blocked.
        File.WriteAllText(Path.Combine(dataDirectory, "supporter-restrictions.json"), """
            [
              {"SupporterId": "S1", "Blocked": false, "ValidFrom": "2020-01-01T00:00:00Z", "ValidTo": null, "Note": "desk"},
              {"SupporterId": "S2", "Blocked": "yes"}
            ]
            """);
        var (exitCode, output) = await ServerHarness.RunAsync(dataDirectory, null, "--supporter-status");
        Assert.Equal(0, exitCode);
        Assert.Contains("Restrictions:          2 entries, 1 malformed (treated as blocked)", output);
        Assert.Contains("Supporter licenses:    0", output);
        // {"S1",-12} pads the id to 12 characters, left-aligned, matching the column layout. The
        // trailing marker appears because no license names any supporter.
        Assert.Contains($"  {"S1",-12} active [from 2020-01-01 00:00 UTC] - desk   << no such supporter in this license", output);
        Assert.Contains($"  {"S2",-12} BLOCKED (malformed entry)", output);
        Assert.Contains("Usable supporter keys: 0 of 0", output);
    }

    [Fact]
    public async Task ValidateInstallation_WarnsOnASelfSignedChain_AndRejectsAWrongPassword()
    {
        // This second directory has no certificate, so the certificate can only come from the
        // directory passed with --validation-data-dir.
        string emptyDataDirectory = ServerHarness.NewDataDirectory(withCertificate: false);
        string report = Path.Combine(emptyDataDirectory, "reports", "validation.txt");
        try
        {
            // FSRDP_DATA_DIR holds no certificate, so only --validation-data-dir can pass.
            var (exitCode, output) = await ServerHarness.RunAsync(emptyDataDirectory, null,
                "--validate-installation", "--validation-data-dir", dataDirectory, "--validation-report", report);
            // An untrusted self-signed chain is reported as a warning with exit code 3, not as a
            // failure. The report file holds exactly the printed text.
            Assert.Equal(3, exitCode);
            Assert.Contains("The configured TLS certificate chain is not trusted on this server", output);
            Assert.Equal(output.Trim(), File.ReadAllText(report));

            var (badExit, badOutput) = await ServerHarness.RunAsync(emptyDataDirectory,
                new Dictionary<string, string> { ["FSRDP_CERT_PASSWORD"] = "wrong" },
                "--validate-installation", "--validation-data-dir", dataDirectory, "--validation-report", report);
            // A wrong certificate password makes the installation invalid, which is exit code 1;
            // the report again matches the output.
            Assert.Equal(1, badExit);
            Assert.StartsWith("The server installation is invalid: ", badOutput);
            Assert.Equal(badOutput.Trim(), File.ReadAllText(report));
        }
        finally
        {
            Directory.Delete(emptyDataDirectory, true);
        }
    }

    [Fact]
    public async Task Service_ShowsTrialBanner_ServesTlsOnItsPorts_SweepsLogs_AndStopsOnCtrlC()
    {
        string logs = Directory.CreateDirectory(Path.Combine(dataDirectory, "Logs")).FullName;
        string oldLog = Path.Combine(logs, "ValraLor-old.log");
        File.WriteAllText(oldLog, "old");
        // The log's write time is set 60 days back, so the service's log sweep should delete it.
        File.SetLastWriteTimeUtc(oldLog, DateTime.UtcNow.AddDays(-60));

        await using ServerHarness server = await ServerHarness.StartAsync(dataDirectory: dataDirectory, webGateway: true);
        Assert.Contains("TRIAL MODE: this server runs unlicensed for 30 more day(s)", server.Output);
        Assert.Contains("TLS certificate loaded: CN=localhost", server.Output);
        Assert.Contains($"Main channel listening on port: {server.MainPort}", server.Output);
        Assert.Contains("Web gateway: enabled", server.Output);

        using (var client = new TcpClient())
        {
            await client.ConnectAsync(IPAddress.Loopback, server.MainPort);
            // The callback accepts any certificate because the test certificate is self-signed;
            // the subject is checked on the next lines instead.
            using var tls = new SslStream(client.GetStream(), false, (_, _, _, _) => true);
            await tls.AuthenticateAsClientAsync("localhost");
            Assert.Equal("CN=localhost", tls.RemoteCertificate!.Subject);
        }
        // For the audio port the test only checks that a plain TCP connection is accepted.
        using (var audio = new TcpClient())
            await audio.ConnectAsync(IPAddress.Loopback, server.AudioPort);

        // The sweep runs in the background, so the test polls for up to 50 × 100 ms = 5 seconds
        // before asserting the file is gone.
        for (int i = 0; i < 50 && File.Exists(oldLog); i++)
            await Task.Delay(100);
        Assert.False(File.Exists(oldLog));

        // StopAsync yields the process exit code, which must be 0 after the orderly stop.
        Assert.Equal(0, await server.StopAsync());
        Assert.Contains("Server stopped.", server.Output);
    }
}
