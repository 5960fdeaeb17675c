/*
 * Holds the local settings, the remote bootstrap once LoadAsync succeeds, and a per-server map of
 * install folders saved as JSON under the user's local application data. Bootstrap values win over
 * local settings when they are not blank. Games, ManifestKey and InstallRoot only reflect the
 * remote configuration after LoadAsync has run.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using GardaRia.Models;

namespace GardaRia.Services;

/// <summary>
/// launcher.settings.json, the remote bootstrap (servers, CDN urls, manifest key) and the folder
/// each client was installed in.
/// </summary>
public sealed class BootstrapService
{
    /// <summary>
    /// Maps a server Id to its client folder; every change is written straight back to
    /// client-roots.json.
    /// </summary>
    private readonly Dictionary<string, string> _clientRoots;

    public BootstrapService()
    {
        var settingsPath = Path.Combine(AppContext.BaseDirectory, "launcher.settings.json");
        // A missing file or a JSON null falls back to default settings, but malformed JSON throws
        // from the constructor.
        Settings = File.Exists(settingsPath)
            ? JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(settingsPath)) ?? new()
            : new();
        _clientRoots = File.Exists(ClientRootsPath)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(ClientRootsPath)) ?? new()
            : new();
    }

    public LauncherSettings Settings { get; }

    public BootstrapRoot? Current { get; private set; }

    /// <summary>
    /// Prefers the environment whose Id is live, else the first environment, else an empty list,
    /// which is also the result before any bootstrap is loaded.
    /// </summary>
    public List<GameServer> Games =>
        (Current?.Environments.FirstOrDefault(e => e.Id == "live") ?? Current?.Environments.FirstOrDefault())?.Games
        ?? new();

    public string ManifestKey =>
        string.IsNullOrWhiteSpace(Current?.Config.ManifestKey) ? Settings.ManifestKey : Current.Config.ManifestKey;

    public string InstallRoot =>
        string.IsNullOrWhiteSpace(Current?.Config.DefaultInstallDir)
            ? Settings.DefaultInstallDir
            : Current.Config.DefaultInstallDir;

    private static string AppDataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GardaRia");

    private static string ClientRootsPath => Path.Combine(AppDataDir, "client-roots.json");

    /// <summary>Loads the first bootstrap of <see cref="LauncherSettings.BootstrapUrls"/> that answers.</summary>
    public async Task LoadAsync()
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(Settings.VersionCheckTimeoutSeconds) };
        Exception? last = null;
        // URLs are tried in order, and any failure, including a JSON null, is kept before the next
        // URL is tried. Only the last error reaches the thrown exception, and an empty URL list
        // gives the no-bootstrap message.
        foreach (var url in Settings.BootstrapUrls)
        {
            try
            {
                Current = await http.GetFromJsonAsync<BootstrapRoot>(url)
                    ?? throw new InvalidDataException($"{url} holds no bootstrap");
                ApplySavedLanguage(Current.Config);
                return;
            }
            catch (Exception ex)
            {
                last = ex;
            }
        }

        throw new InvalidOperationException(
            $"Could not load the launcher configuration: {last?.Message ?? "no bootstrap URL configured"}", last);
    }

    /// <summary>The language chosen with setLanguage (language.txt holds its locale).</summary>
    private static void ApplySavedLanguage(BootstrapConfig config)
    {
        var path = Path.Combine(AppDataDir, "language.txt");
        if (!File.Exists(path))
            return;
        var locale = File.ReadAllText(path).Trim();
        // The saved locale matches case-insensitively; a locale missing from the bootstrap's
        // languages leaves the config's language as it came.
        var saved = config.Languages.FirstOrDefault(l => string.Equals(l.Locale, locale, StringComparison.OrdinalIgnoreCase));
        if (saved != null)
            config.Language = saved.Code;
    }

    /// <summary>
    /// Falls back to InstallRoot joined with the server's display title when no folder was saved
    /// for that Id, e.g. C:\Games plus Main gives C:\Games\Main.
    /// </summary>
    public string GetClientRoot(GameServer server) =>
        _clientRoots.TryGetValue(server.Id, out var root) ? root : Path.Combine(InstallRoot, server.DisplayTitle);

    public void SetClientRoot(GameServer server, string clientRoot)
    {
        _clientRoots[server.Id] = clientRoot;
        SaveClientRoots();
    }

    public void ClearClientRoot(GameServer server)
    {
        // The file is only rewritten when an entry was actually removed.
        if (_clientRoots.Remove(server.Id))
            SaveClientRoots();
    }

    private void SaveClientRoots()
    {
        Directory.CreateDirectory(AppDataDir);
        File.WriteAllText(ClientRootsPath, JsonSerializer.Serialize(_clientRoots));
    }
}
