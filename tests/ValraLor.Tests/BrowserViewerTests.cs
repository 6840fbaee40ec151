/*
 * Runs the web viewer page end to end. A native owner connects, allows web viewers and starts a
 * screen share. A Node script then opens the page for the trial room and prints "JOINED". The
 * owner sees the viewer's READY, sends the chat text the script was given, and streams a JPEG as
 * screen frames until the script exits. The test passes when the script exits with code 0 and
 * prints "OK".
 */
using System.Diagnostics;
using FsCSDMO;

namespace ValraLor.Tests;

/// <summary>The viewer page itself, in headless Chromium driven by browser/viewer.mjs.</summary>
public sealed class BrowserViewerTests
{
    [Fact]
    public async Task PageJoinsAsViewerAndShowsChatAndScreenFromANativeMember()
    {
        await using var server = await ServerHarness.StartAsync(webGateway: true);
        var (owner, _) = await NativeClient.ConnectAsync(server, "Owner");
        await using var so = owner;
        await owner.SendJsonAsync(new { Action = "WEB_VIEWERS_ALLOW" });
        await owner.SendJsonAsync(new { Action = "SCREEN_SHARE_REQUEST" });
        // The revision from this MEDIA_STATE is stamped on every frame sent later, so the frames
        // belong to the share that was just started.
        long revision = (long)(await owner.ExpectAsync("MEDIA_STATE", m => (Guid?)m["CurrentSharerId"] == owner.ClientId))["MediaRevision"]!;

        string script = Path.Combine(Path.GetDirectoryName(ServerHarness.ServerAssembly)!, "..", "..", "..", "..", "tests", "ValraLor.Tests", "browser", "viewer.mjs");
        var info = new ProcessStartInfo("node") { RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.GetFullPath(script));
        info.ArgumentList.Add($"https://127.0.0.1:{server.WebPort}/?room={ServerHarness.TrialRoom}");
        info.ArgumentList.Add("hello from the desktop");
        using var node = Process.Start(info)!;
        // Standard error is drained in the background while standard output is read line by line.
        // This keeps a full error pipe from stalling the script, and it supplies the failure
        // message for the exit-code assertion.
        Task<string> errors = node.StandardError.ReadToEndAsync();
        Assert.Equal("JOINED", await node.StandardOutput.ReadLineAsync());

        await owner.ExpectAsync("READY", m => (bool?)m["IsWebViewer"] == true);
        await owner.SendJsonAsync(new { Action = "CHAT", ChatMessage = "hello from the desktop" });
        byte[] jpeg = File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(script)!, "..", "..", "..", "src", "WebViewer", "alredex.jpg"));
        // At most 100 frames at 200 ms apart, about 20 seconds. Sending stops as soon as the
        // script exits, so a fast page needs only a few frames.
        for (ulong sequence = 0; !node.HasExited && sequence < 100; sequence++)
        {
            await owner.SendAsync(MediaV2Protocol.CreateFrame(MediaKind.ScreenShare, owner.ClientId, revision, sequence, jpeg));
            await Task.Delay(200);
        }
        await node.WaitForExitAsync();
        Assert.True(node.ExitCode == 0, await errors);
        Assert.Equal("OK", await node.StandardOutput.ReadLineAsync());
    }
}
