using System.Net;
using System.Net.Sockets;
using GardaRia.Models;
using GardaRia.Services;
using GardaRia.StandIn;
using Xunit;

// The tests share %LocalAppData% (XDG_DATA_HOME), which each StandInLauncher points at a folder of its own.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GardaRia.Tests;

/// <summary>
/// The stand-in server on a free loopback port, serving its own copy of the sample client, and the launcher's
/// services created as the start creates them, with launcher.settings.json pointed at the stand-in.
/// </summary>
internal sealed class StandInLauncher : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("gardaria-").FullName;
    private readonly StandInServer _server;

    private StandInLauncher()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(_root, "appdata")).FullName);
        ServedClient = NewFolder();
        var sample = Path.Combine(AppContext.BaseDirectory, "sample-client");
        foreach (var file in Directory.EnumerateFiles(sample, "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(ServedClient, Path.GetRelativePath(sample, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }

        _server = new StandInServer(FreePort(), ServedClient);
        _server.Start();
        Bootstrap = new BootstrapService();
        Bootstrap.Settings.BootstrapUrls = [_server.BaseUrl + "bootstrap.json"];
        Patch = new PatchEngine(new HttpCdnClient(Bootstrap.Settings));
        Launch = new GameLaunchService(Bootstrap);
    }

    public string ServedClient { get; }
    public BootstrapService Bootstrap { get; }
    public PatchEngine Patch { get; }
    public GameLaunchService Launch { get; }
    public GameServer Server => Bootstrap.Games[0];
    public string AppDataDir => Path.Combine(_root, "appdata", "GardaRia");
    public string DeadBase => $"http://127.0.0.1:{FreePort()}/cdn/";

    public static async Task<StandInLauncher> StartAsync()
    {
        var launcher = new StandInLauncher();
        await launcher.Bootstrap.LoadAsync();
        return launcher;
    }

    public string NewFolder() => Directory.CreateDirectory(Path.Combine(_root, Guid.NewGuid().ToString("N"))).FullName;

    public Task<(int Count, string Base)> InstallAsync(string clientRoot, IEnumerable<string>? bases = null,
        bool repair = false, IProgress<ProgressEvent>? progress = null, CancellationToken ct = default) =>
        Patch.DownloadUpdatesAsync(clientRoot, bases ?? Server.CdnUrls, Bootstrap.ManifestKey, repair, null, progress, ct);

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_root, true);
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

/// <summary>Reports on the caller's thread, so a test sees every report before the download goes on.</summary>
internal sealed class SyncProgress(Action<ProgressEvent> report) : IProgress<ProgressEvent>
{
    public void Report(ProgressEvent value) => report(value);
}
