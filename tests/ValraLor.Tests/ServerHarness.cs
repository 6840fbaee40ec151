/*
 * Starts the built server with dotnet as a child process and gives tests its ports, data directory
 * and collected console output. StartAsync merges default port and gateway settings with the
 * caller's environment and launches through CreateStartInfo. It copies stdout and stderr into one
 * buffer under a lock, then polls the main port, and also the web port when the gateway is on,
 * until it accepts connections or 60 seconds pass. RunAsync runs a one-off command-line job
 * instead. StopAsync asks for a graceful exit, while DisposeAsync kills any remaining process tree
 * and deletes the data directory, including one the caller passed in.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ValraLor.Tests;

/// <summary>
/// Runs the built server as a separate process with its own temporary data directory, free ports
/// and a self-signed certificate made here.
/// </summary>
internal sealed class ServerHarness : IAsyncDisposable
{
    /// <summary>
    /// Goes into FSRDP_CERT_PASSWORD for every started process and also encrypts cert.pfx, so the
    /// server can always open the certificate written here.
    /// </summary>
    public const string CertificatePassword = "test-pass";
    public const string Secret = "<SERVER_SECRET>";
    public const string TrialRoom = "123456789";

    private readonly Process process;
    /// <summary>
    /// Holds stdout and stderr lines in arrival order; the process events write it from other
    /// threads, so every read and write locks it.
    /// </summary>
    private readonly StringBuilder output = new();

    public string DataDirectory { get; }
    public int MainPort { get; }
    public int AudioPort { get; }
    public int WebPort { get; }
    /// <summary>Development mode: plain TCP and HTTP instead of TLS.</summary>
    public bool Plain { get; private init; }
    public string Output { get { lock (output) return output.ToString(); } }

    private ServerHarness(Process process, string dataDirectory, int mainPort, int audioPort, int webPort)
    {
        this.process = process;
        DataDirectory = dataDirectory;
        MainPort = mainPort;
        AudioPort = audioPort;
        WebPort = webPort;
    }

    public static string ServerAssembly
    {
        get
        {
            var directory = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test output folder to the first ancestor that holds
            // src/ValraLor.csproj; if no ancestor has it, directory ends as null and the combine
            // below throws.
            while (directory != null && !File.Exists(Path.Combine(directory.FullName, "src", "ValraLor.csproj")))
                directory = directory.Parent;
            // The test build picks the matching server build: a base path containing a Release
            // folder segment maps to Release, anything else to Debug.
            string configuration = AppContext.BaseDirectory.Contains($"{Path.DirectorySeparatorChar}Release{Path.DirectorySeparatorChar}") ? "Release" : "Debug";
            return Path.Combine(directory!.FullName, "src", "bin", configuration, "net10.0", "ValraLor.dll");
        }
    }

    public static string NewDataDirectory(bool withCertificate = true)
    {
        // A fresh GUID in N format, 32 hex digits without dashes, keeps tests that run at the same
        // time from sharing a directory.
        string directory = Path.Combine(Path.GetTempPath(), "valralor-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        if (withCertificate)
            File.WriteAllBytes(Path.Combine(directory, "cert.pfx"), CreateCertificate(CertificatePassword));
        return directory;
    }

    public static byte[] CreateCertificate(string password)
    {
        using RSA key = RSA.Create(2048);
        // A 2048-bit RSA key signed with SHA-256 and PKCS#1 padding, self-signed below rather than
        // issued by any authority.
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        using X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        // The PKCS#12 export carries the private key, protected by the given password.
        return certificate.Export(X509ContentType.Pkcs12, password);
    }

    public static int FreePort()
    {
        // Port 0 lets the operating system choose an unused loopback port; stopping the listener
        // at once frees that port for the server to bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static ProcessStartInfo CreateStartInfo(string dataDirectory, IDictionary<string, string>? environment, string[] args)
    {
        var info = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            UseShellExecute = false,
        };
        // The server DLL is dotnet's first argument; the extra arguments follow as separate list
        // entries, so none of them needs quoting.
        info.ArgumentList.Add(ServerAssembly);
        foreach (string arg in args)
            info.ArgumentList.Add(arg);
        info.Environment["FSRDP_DATA_DIR"] = dataDirectory;
        info.Environment["FSRDP_CERT_PASSWORD"] = CertificatePassword;
        // Caller entries are applied last, so they can replace the data directory or certificate
        // password set above.
        if (environment != null)
            foreach (var pair in environment)
                info.Environment[pair.Key] = pair.Value;
        return info;
    }

    /// <summary>Runs one command-line job to its end and returns its exit code and output.</summary>
    public static async Task<(int ExitCode, string Output)> RunAsync(string dataDirectory, IDictionary<string, string>? environment, params string[] args)
    {
        using var process = Process.Start(CreateStartInfo(dataDirectory, environment, args))!;
        // Both pipes are read at the same time, before the wait begins, so a child that writes a
        // lot cannot stall on a full pipe.
        Task<string> stdout = process.StandardOutput.ReadToEndAsync();
        Task<string> stderr = process.StandardError.ReadToEndAsync();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        // After 60 seconds the token cancels the wait and an OperationCanceledException reaches
        // the caller instead of a result.
        await process.WaitForExitAsync(timeout.Token);
        // All of stdout comes first and then all of stderr, so lines from the two streams are not
        // interleaved.
        return (process.ExitCode, await stdout + await stderr);
    }

    /// <summary>Starts the service and waits until its main port accepts connections.</summary>
    public static async Task<ServerHarness> StartAsync(IDictionary<string, string>? environment = null, string? dataDirectory = null, bool webGateway = false)
    {
        dataDirectory ??= NewDataDirectory();
        int mainPort = FreePort(), audioPort = FreePort(), webPort = FreePort();
        var env = new Dictionary<string, string>
        {
            ["FSRDP_MAIN_PORT"] = mainPort.ToString(),
            ["FSRDP_AUDIO_PORT"] = audioPort.ToString(),
            ["FSRDP_WEB_PORT"] = webPort.ToString(),
            ["FSRDP_WEB_GATEWAY_ENABLED"] = webGateway ? "true" : "false",
        };
        // Caller values override these defaults, for example a different
        // FSRDP_WEB_GATEWAY_ENABLED.
        if (environment != null)
            foreach (var pair in environment)
                env[pair.Key] = pair.Value;
        var process = Process.Start(CreateStartInfo(dataDirectory, env, []))!;
        // Plain is read from the merged environment, so only an explicit FSRDP_DEV_MODE of "true"
        // switches it on.
        var harness = new ServerHarness(process, dataDirectory, mainPort, audioPort, webPort) { Plain = env.GetValueOrDefault("FSRDP_DEV_MODE") == "true" };
        // A null line marks the end of the stream and is skipped.
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (harness.output) harness.output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (harness.output) harness.output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (DateTime.UtcNow < deadline)
        {
            // A server that exits during startup fails the test at once, with everything it
            // printed so far.
            if (process.HasExited)
                throw new InvalidOperationException("The server exited: " + harness.Output);
            // With the gateway enabled both listeners must accept; otherwise only the main port is
            // probed.
            if (await harness.PortOpenAsync(mainPort) && (!webGateway || await harness.PortOpenAsync(webPort)))
                return harness;
            await Task.Delay(200);
        }
        // Disposal kills the process and removes the data directory before the exception; Output
        // still reads the buffer afterwards.
        await harness.DisposeAsync();
        throw new TimeoutException("The server did not start: " + harness.Output);
    }

    private async Task<bool> PortOpenAsync(int port)
    {
        // The probe comes from 127.0.0.254, so an address the server blocks for a bad first frame
        // is never one a test client uses.
        using var client = new TcpClient(new IPEndPoint(IPAddress.Parse("127.0.0.254"), 0));
        try
        {
            // The connection closes as soon as the client is disposed, so the probe sends no data.
            await client.ConnectAsync(IPAddress.Loopback, port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    /// <summary>Sends Ctrl+C (SIGINT) and waits for a clean exit.</summary>
    public async Task<int> StopAsync()
    {
        if (!process.HasExited)
        {
            // SIGINT is sent through the kill command, so this needs a Unix-like host; waiting for
            // kill to finish ensures the signal went out before the server's exit is awaited.
            Process.Start("kill", ["-INT", process.Id.ToString()])!.WaitForExit();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            // A server still running after 30 seconds makes the wait throw
            // OperationCanceledException, so no exit code is returned.
            await process.WaitForExitAsync(timeout.Token);
        }
        return process.ExitCode;
    }

    public async ValueTask DisposeAsync()
    {
        if (!process.HasExited)
        {
            // Kill(true) ends the whole process tree, not only the dotnet host.
            process.Kill(true);
            await process.WaitForExitAsync();
        }
        process.Dispose();
        // An IOException from the recursive delete is swallowed, so disposal still completes and
        // the directory may be left behind.
        try { Directory.Delete(DataDirectory, true); } catch (IOException) { }
    }
}
