/*
 * Hosted background service that hands the loaded settings and the host's stopping token to
 * ScreenShareServer.RunApplicationAsync as its execution task.
 */
namespace ValraLor;

internal sealed class ServerWorker: BackgroundService
{
    private readonly ServerSettings settings;

    public ServerWorker(ServerSettings settings)
    {
        this.settings = settings;
    }

    protected override Task ExecuteAsync(CancellationToken stoppingToken)
        => ScreenShareServer.RunApplicationAsync(settings, stoppingToken);
}
