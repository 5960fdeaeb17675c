/*
 * Resolves a server's executable from its saved or default client folder, optionally asks an HTTP
 * gate for permission, then starts the executable with its own folder as working directory. A
 * refusal only blocks the launch when the bootstrap marks the gate as required; otherwise it is
 * ignored and the game starts.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using GardaRia.Models;

namespace GardaRia.Services;

/// <summary>Starts a server's game client once the Lanrerix Shield gate lets the player through.</summary>
public sealed class GameLaunchService
{
    private static readonly HttpClient Http = new();
    private readonly BootstrapService _bootstrap;

    public GameLaunchService(BootstrapService bootstrap) => _bootstrap = bootstrap;

    public async Task LaunchAsync(GameServer server)
    {
        var clientRoot = _bootstrap.GetClientRoot(server);
        // The executable is checked before the gate is asked, so a missing client fails without a
        // network call.
        var exe = PatchEngine.FindExecutable(clientRoot, server.Executable)
            ?? throw new InvalidOperationException($"Game client not found in {clientRoot}. Install or repair it first.");

        var config = _bootstrap.Current?.Config ?? new BootstrapConfig();
        if (!string.IsNullOrWhiteSpace(config.LanrerixShieldGateUrl))
        {
            var refusal = await AskGateAsync(config);
            if (refusal != null && config.LanrerixShieldGateRequired)
                throw new InvalidOperationException($"Lanrerix Shield did not let the game start: {refusal}");
        }

        // The process handle is disposed at once; the launcher neither waits for nor tracks the
        // game.
        Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe)! })?.Dispose();
    }

    /// <summary>POSTs to the gate with the bearer token; null when it lets the player through, else why not.</summary>
    private static async Task<string?> AskGateAsync(BootstrapConfig config)
    {
        using var timeout = new CancellationTokenSource(config.LanrerixShieldGateTimeoutMs);
        using var request = new HttpRequestMessage(HttpMethod.Post, config.LanrerixShieldGateUrl);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", config.LanrerixShieldGateToken);
        try
        {
            using var response = await Http.SendAsync(request, timeout.Token);
            // Any non-success status becomes a reason, e.g. a 403 reply gives the gate answered
            // 403. Exceptions other than the two caught below propagate to LaunchAsync.
            return response.IsSuccessStatusCode ? null : $"the gate answered {(int)response.StatusCode}";
        }
        catch (OperationCanceledException)
        {
            return "the gate did not answer in time";
        }
        catch (HttpRequestException ex)
        {
            return ex.Message;
        }
    }
}
