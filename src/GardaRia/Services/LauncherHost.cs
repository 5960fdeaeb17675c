/*
 * Bridges a WebView2 page and the launcher services. JSON messages of type "host" are routed by
 * command name to handlers that read bootstrap data, check and download patches, launch games,
 * manage folders and run self-update. Each handler's result goes back as a "response" message
 * carrying the request id. "drag" and "uiReady" are answered at once, before any await, and all
 * other commands go through the async dispatcher; installs also push "progress" events. A
 * session-only map of preferred CDN bases per server is filled from every patch call that reports
 * one and passed back on the next call for that server.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using GardaRia.Models;

namespace GardaRia.Services;

public sealed class LauncherHost
{
    private readonly BootstrapService _bootstrap;
    private readonly PatchEngine _patch;
    private readonly GameLaunchService _launch;
    private readonly SelfUpdateService _selfUpdate;
    /// <summary>
    /// Holds one token source at a time: a new install cancels the previous one's token before
    /// replacing it, and CancelInstall cancels whichever is current.
    /// </summary>
    private CancellationTokenSource? _downloadCts;
    /// <summary>
    /// Stays null until Attach runs; PostResponse and PostEvent quietly send nothing while it is
    /// null.
    /// </summary>
    private CoreWebView2? _webView;

    /// <summary>Fired once the web UI reports that it is ready.</summary>
    public Action? UiReady { get; set; }

    /// <summary>Last known CDN base per server for the current session.</summary>
    private readonly Dictionary<string, string> _preferredCdn = new(StringComparer.OrdinalIgnoreCase);

    public LauncherHost(
        BootstrapService bootstrap,
        PatchEngine patch,
        GameLaunchService launch,
        SelfUpdateService selfUpdate)
    {
        _bootstrap = bootstrap;
        _patch = patch;
        _launch = launch;
        _selfUpdate = selfUpdate;
    }

    public void Attach(CoreWebView2 webView)
    {
        _webView = webView;
        // The handler is an async lambda on the WebView event, so an exception escaping it would
        // have nowhere to go; the catch below swallows it, and the page then gets no response.
        webView.WebMessageReceived += async (_, e) =>
        {
            try
            {
                // The instant path parses the JSON on its own and returns false on any failure, so
                // a malformed message falls through to HandleMessageAsync, whose parse throws into
                // the catch.
                if (TryHandleInstant(e.WebMessageAsJson))
                    return;
                await HandleMessageAsync(e.WebMessageAsJson);
            }
            catch (Exception)
            {
                // best-effort: never let JS crash main process
            }
        };
    }

    /// <summary>
    /// Handles non-blocking commands synchronously on the UI thread so drag/startup
    /// are not queued behind other commands.
    /// </summary>
    private bool TryHandleInstant(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A missing "type" or "command" becomes "", and a non-string value makes GetString
            // throw, which the outer catch turns into false.
            var type = root.TryGetProperty("type", out var t) ? t.GetString() : "";
            var command = root.TryGetProperty("command", out var c) ? c.GetString() : "";
            if (!string.Equals(type, "host", StringComparison.OrdinalIgnoreCase))
                return false;

            // The id is echoed back unchanged so the page can pair the reply with its request;
            // with no id the reply carries "".
            var id = root.TryGetProperty("id", out var rid) ? rid.GetString() ?? "" : "";

            if (string.Equals(command, "drag", StringComparison.OrdinalIgnoreCase))
            {
                WindowNative.Drag(System.Windows.Application.Current.MainWindow);
                PostResponse(id, true, new { success = true }, null);
                return true;
            }

            if (string.Equals(command, "uiReady", StringComparison.OrdinalIgnoreCase))
            {
                // The acknowledgement is posted before UiReady runs, so the page gets its reply
                // even if the callback does slow work.
                PostResponse(id, true, new { success = true }, null);
                UiReady?.Invoke();
                return true;
            }

            // Any other host command is left for the async dispatcher.
            return false;
        }
        catch
        {
            return false;
        }
    }

    private async Task HandleMessageAsync(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var type = root.TryGetProperty("type", out var t) ? t.GetString() : "";
        // Messages of any other type are ignored and get no reply.
        if (!string.Equals(type, "host", StringComparison.OrdinalIgnoreCase))
            return;

        var id = root.TryGetProperty("id", out var rid) ? rid.GetString() ?? "" : "";
        // A missing or null command becomes "", which reaches the default arm and yields an error
        // response reading "Unknown command: ".
        var command = root.TryGetProperty("command", out var c) ? c.GetString() ?? "" : "";

        try
        {
            // Each async arm is awaited inside the switch, so the response is posted only after
            // the work finishes. Any exception is reported as ok=false with its message, including
            // the unknown-command case and the KeyNotFoundException from GetProperty when a
            // required field such as serverId is missing. Command names are matched
            // case-sensitively here.
            var result = command switch
            {
                "getData" => await GetDataAsync(),
                "getInstallDefaults" => GetInstallDefaults(root),
                "checkUpdates" => await CheckUpdatesAsync(root),
                "verifyQuick" => await VerifyQuickAsync(root),
                "install" => await InstallAsync(root),
                "cancelInstall" => CancelInstall(),
                "play" => await PlayAsync(root),
                "browseFolder" => BrowseFolder(root),
                "openFolder" => OpenFolder(root),
                "openExternal" => OpenExternal(root),
                "uninstall" => Uninstall(root),
                "setLanguage" => SetLanguage(root),
                "checkSelfUpdate" => await CheckSelfUpdateAsync(),
                "downloadSelfUpdate" => await DownloadSelfUpdateAsync(),
                "applySelfUpdate" => await ApplySelfUpdateAsync(),
                "minimize" => Minimize(),
                "close" => Close(),
                "drag" => DragWindow(),
                "uiReady" => AcknowledgeUiReady(),
                _ => throw new InvalidOperationException($"Unknown command: {command}")
            };

            PostResponse(id, true, result, null);
        }
        catch (Exception ex)
        {
            PostResponse(id, false, null, ex.Message);
        }
    }

    /// <summary>
    /// Replies have the shape {type:"response", id, ok, data, error}; a null result is sent as JSON
    /// null, and other results are serialized with JsonOpts.
    /// </summary>
    private void PostResponse(string id, bool ok, object? data, string? error)
    {
        var node = new JsonObject
        {
            ["type"] = "response",
            ["id"] = id,
            ["ok"] = ok,
            ["data"] = data == null ? null : JsonSerializer.SerializeToNode(data, JsonOpts),
            ["error"] = error
        };
        _webView?.PostWebMessageAsJson(node.ToJsonString());
    }

    /// <summary>
    /// Events carry no id; the page tells them apart by name.
    /// </summary>
    private void PostEvent(string name, object? data)
    {
        var node = new JsonObject
        {
            ["type"] = "event",
            ["name"] = name,
            ["data"] = JsonSerializer.SerializeToNode(data, JsonOpts)
        };
        _webView?.PostWebMessageAsJson(node.ToJsonString());
    }

    /// <summary>
    /// Loads bootstrap data lazily on first call, then builds one entry per game. Status is chosen
    /// in order: "coming_soon" when flagged, "install" when the client is not on disk, otherwise
    /// "update" or "play" from a version-only check. For example, an installed client whose check
    /// throws a network error is reported as "update" with that message in patchError.
    /// </summary>
    private async Task<object> GetDataAsync()
    {
        if (_bootstrap.Current == null)
            await _bootstrap.LoadAsync();

        var cfg = _bootstrap.Current!.Config;
        var servers = new List<object>();

        foreach (var g in _bootstrap.Games)
        {
            var root = _bootstrap.GetClientRoot(g);
            string status;
            string? patchError = null;
            var soon = g.ComingSoon;

            if (soon)
            {
                status = "coming_soon";
            }
            else if (!PatchEngine.IsClientInstalled(root, g.Executable))
            {
                status = "install";
            }
            else
            {
                try
                {
                    // When the check reports which CDN base it used, that base is remembered and
                    // passed back as the preferred base on later calls for this server.
                    var (needs, _, _, cdn) = await _patch.CheckVersionOnlyAsync(root, g.CdnUrls, _bootstrap.ManifestKey, Pref(g.Id));
                    if (cdn != null) _preferredCdn[g.Id] = cdn;
                    status = needs ? "update" : "play";
                }
                catch (Exception ex)
                {
                    status = "update";
                    patchError = ex.Message;
                }
            }

            servers.Add(new
            {
                id = g.Id,
                title = g.DisplayTitle,
                chronicle = g.Name,
                subtitle = string.IsNullOrWhiteSpace(g.Subtitle) ? g.Chronicle : g.Subtitle,
                image = g.Image,
                status,
                patchError,
                comingSoon = g.ComingSoon,
                installed = PatchEngine.IsClientInstalled(root, g.Executable)
            });
        }

        // Combines launcher config fields with the server list and the default install root.
        return new
        {
            name = cfg.LauncherName,
            tagline = cfg.Tagline,
            footerTagline = cfg.FooterTagline,
            language = cfg.Language,
            languages = cfg.Languages,
            social = cfg.Social,
            integrity = cfg.Integrity,
            servers,
            installRoot = _bootstrap.InstallRoot
        };
    }

    /// <summary>
    /// Matches the id exactly, case-sensitively, unlike the case-insensitive CDN map. It throws for
    /// unknown and coming-soon servers, and callers let those errors become ok=false responses.
    /// </summary>
    private GameServer RequireServer(string id)
    {
        var g = _bootstrap.Games.FirstOrDefault(x => x.Id == id)
            ?? throw new InvalidOperationException("Unknown server");
        if (g.ComingSoon)
            throw new InvalidOperationException("Server not available yet");
        return g;
    }

    /// <summary>
    /// Does not go through RequireServer, so coming-soon servers still get defaults. A blank or
    /// unknown id falls back to InstallRoot with folderName echoing the id as given, which is null
    /// when it is absent.
    /// </summary>
    private object GetInstallDefaults(JsonElement root)
    {
        var serverId = root.TryGetProperty("serverId", out var sid) ? sid.GetString() : null;
        if (string.IsNullOrWhiteSpace(serverId))
            return new { clientPath = _bootstrap.InstallRoot, folderName = serverId };
        var server = _bootstrap.Games.FirstOrDefault(g => g.Id == serverId);
        if (server == null)
            return new { clientPath = _bootstrap.InstallRoot, folderName = serverId };
        return new
        {
            clientPath = _bootstrap.GetClientRoot(server),
            folderName = server.DisplayTitle,
        };
    }

    /// <summary>
    /// Returns null when no base has been recorded for the server this session.
    /// </summary>
    private string? Pref(string serverId) =>
        _preferredCdn.TryGetValue(serverId, out var b) ? b : null;

    /// <summary>
    /// The mode depends on Integrity.CheckBeforePlay, with default settings used when no config is
    /// loaded. When it is off, only the version is compared and repair is never reported; when it
    /// is on, the engine's quick verify supplies all flags. A null serverId finds no server and
    /// fails as "Unknown server".
    /// </summary>
    private async Task<object?> CheckUpdatesAsync(JsonElement root)
    {
        var id = root.GetProperty("serverId").GetString()!;
        var server = RequireServer(id);
        var clientRoot = _bootstrap.GetClientRoot(server);
        if (!PatchEngine.IsClientInstalled(clientRoot, server.Executable))
            return new { needsUpdate = false, notInstalled = true };

        var integrity = _bootstrap.Current?.Config.Integrity ?? new IntegritySettings();
        if (!integrity.CheckBeforePlay)
        {
            var (needs, _, _, cdn) = await _patch.CheckVersionOnlyAsync(
                clientRoot,
                server.CdnUrls,
                _bootstrap.ManifestKey,
                Pref(server.Id));
            if (cdn != null) _preferredCdn[server.Id] = cdn;
            return new
            {
                installed = true,
                upToDate = !needs,
                needsUpdate = needs,
                needsRepair = false,
                patchError = (string?)null,
            };
        }

        var quick = await _patch.VerifyQuickAsync(
            clientRoot,
            server.CdnUrls,
            _bootstrap.ManifestKey,
            integrity,
            Pref(server.Id));

        if (quick.PreferredBase != null)
            _preferredCdn[server.Id] = quick.PreferredBase;

        return new
        {
            installed = true,
            upToDate = quick.UpToDate,
            needsUpdate = quick.NeedsUpdate,
            needsRepair = quick.NeedsRepair,
            patchError = quick.PatchError
        };
    }

    /// <summary>
    /// Returns the engine's result object itself, serialized with camelCase names. Setting
    /// CheckOnStartup to "none" (any case) skips verification entirely and reports nothing to do.
    /// </summary>
    private async Task<object?> VerifyQuickAsync(JsonElement root)
    {
        var id = root.GetProperty("serverId").GetString()!;
        var server = RequireServer(id);
        var clientRoot = _bootstrap.GetClientRoot(server);
        if (!PatchEngine.IsClientInstalled(clientRoot, server.Executable))
            return new { notInstalled = true, needsUpdate = false, needsRepair = false };

        var integrity = _bootstrap.Current?.Config.Integrity ?? new IntegritySettings();
        // Comparison ignores case, so "None" and "NONE" also skip the check.
        if (string.Equals(integrity.CheckOnStartup, "none", StringComparison.OrdinalIgnoreCase))
            return new { notInstalled = false, needsUpdate = false, needsRepair = false };

        var result = await _patch.VerifyQuickAsync(
            clientRoot,
            server.CdnUrls,
            _bootstrap.ManifestKey,
            integrity,
            Pref(server.Id));

        if (result.PreferredBase != null)
            _preferredCdn[server.Id] = result.PreferredBase;

        return result;
    }

    private async Task<object?> InstallAsync(JsonElement root)
    {
        var serverId = root.GetProperty("serverId").GetString()!;
        // "repair" defaults to false; a present but non-boolean value makes GetBoolean throw,
        // which becomes an error response.
        var repair = root.TryGetProperty("repair", out var r) && r.GetBoolean();
        string? overrideRoot = root.TryGetProperty("clientPath", out var cp) ? cp.GetString() : null;

        var server = RequireServer(serverId);
        // A non-blank clientPath from the page overrides the stored root for this install.
        var clientRoot = string.IsNullOrWhiteSpace(overrideRoot)
            ? _bootstrap.GetClientRoot(server)
            : overrideRoot;
        // Created up front so the download has a target folder even on a first install.
        Directory.CreateDirectory(clientRoot);

        // Starting an install cancels the token of any install still running, so only the newest
        // download is left with a live token.
        _downloadCts?.Cancel();
        _downloadCts = new CancellationTokenSource();

        // Progress<T> posts each report to the synchronization context captured here, and every
        // report becomes a "progress" event tagged with the server id.
        var progress = new Progress<ProgressEvent>(p =>
            PostEvent("progress", new
            {
                serverId,
                percent = p.Percent,
                file = p.File,
                speed = p.SpeedBytesPerSec,
                phase = p.Phase
            }));

        // The token comes from the field at call time, so CancelInstall cancels this download
        // until another install replaces the source.
        var (filesChanged, cdnBase) = await _patch.DownloadUpdatesAsync(
            clientRoot: clientRoot,
            bases: server.CdnUrls,
            manifestKey: _bootstrap.ManifestKey,
            repair: repair,
            preferred: Pref(server.Id),
            progress: progress,
            ct: _downloadCts.Token);

        if (!string.IsNullOrEmpty(cdnBase))
            _preferredCdn[server.Id] = cdnBase;

        // The root is recorded only after the download returns; if it throws or is cancelled, the
        // previously stored root is kept.
        _bootstrap.SetClientRoot(server, clientRoot);

        return new { success = true, filesChanged, clientRoot };
    }

    private object CancelInstall()
    {
        // The install's own response reports how the cancelled download ended; this reply only
        // confirms the request.
        _downloadCts?.Cancel();
        return new { success = true };
    }

    private async Task<object?> PlayAsync(JsonElement root)
    {
        var serverId = root.GetProperty("serverId").GetString()!;
        var server = RequireServer(serverId);
        await _launch.LaunchAsync(server);
        return new { success = true };
    }

    /// <summary>
    /// Lookup failures, such as a coming-soon server, are swallowed and the dialog falls back to
    /// InstallRoot. It returns the chosen folder, or null when the user cancels, which the page
    /// receives as null data.
    /// </summary>
    private object? BrowseFolder(JsonElement root)
    {
        var serverId = root.TryGetProperty("serverId", out var sid) ? sid.GetString() : null;
        GameServer? server = null;
        try
        {
            if (serverId != null)
                server = RequireServer(serverId);
        }
        catch { /* coming soon etc. */ }

        var initial = server != null ? _bootstrap.GetClientRoot(server) : _bootstrap.InstallRoot;

        // A remembered root that no longer exists on disk is replaced by InstallRoot, so the
        // dialog always opens on a fallback folder.
        var dlg = new OpenFolderDialog
        {
            Title = "Choose Installation Location",
            InitialDirectory = Directory.Exists(initial) ? initial : _bootstrap.InstallRoot,
        };
        return dlg.ShowDialog() == true ? dlg.FolderName : null;
    }

    private object OpenFolder(JsonElement root)
    {
        var id = root.GetProperty("serverId").GetString()!;
        var server = RequireServer(id);
        var clientRoot = _bootstrap.GetClientRoot(server);
        // Creating the folder first means the shell open also works for a client that is not
        // installed yet.
        Directory.CreateDirectory(clientRoot);
        Process.Start(new ProcessStartInfo { FileName = clientRoot, UseShellExecute = true });
        return new { success = true };
    }

    private object OpenExternal(JsonElement root)
    {
        var url = root.GetProperty("url").GetString();
        // Only absolute http or https URLs reach the shell; anything else is skipped, yet the
        // reply still reports success.
        if (!string.IsNullOrWhiteSpace(url)
            && Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            Process.Start(new ProcessStartInfo { FileName = uri.AbsoluteUri, UseShellExecute = true });
        return new { success = true };
    }

    /// <summary>
    /// Deletes the whole client folder recursively, then clears the recorded root. A missing folder
    /// is not an error.
    /// </summary>
    private object Uninstall(JsonElement root)
    {
        var id = root.GetProperty("serverId").GetString()!;
        var server = RequireServer(id);
        var clientRoot = _bootstrap.GetClientRoot(server);
        if (Directory.Exists(clientRoot))
            Directory.Delete(clientRoot, recursive: true);
        _bootstrap.ClearClientRoot(server);
        return new { success = true };
    }

    private object SetLanguage(JsonElement root)
    {
        // A missing locale defaults to "en"; a JSON null writes "en" to the file but is echoed as
        // null in the reply.
        var locale = root.TryGetProperty("locale", out var l) ? l.GetString() : "en";
        // The choice is saved to language.txt in a GardaRia folder under the per-user local
        // application data directory.
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GardaRia");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "language.txt"), locale ?? "en");
        return new { success = true, locale };
    }

    private async Task<object?> CheckSelfUpdateAsync()
    {
        // "current" is the running assembly's version, or null if the assembly has none.
        var (available, version) = await _selfUpdate.CheckAsync();
        return new
        {
            available,
            version,
            current = typeof(LauncherHost).Assembly.GetName().Version?.ToString()
        };
    }

    private async Task<object?> DownloadSelfUpdateAsync()
    {
        var version = await _selfUpdate.DownloadAsync();
        return new { success = true, version };
    }

    private async Task<object?> ApplySelfUpdateAsync()
    {
        await _selfUpdate.ApplyAsync();
        return new { success = true };
    }

    private object Minimize()
    {
        // The window change runs through the dispatcher, and a missing main window is skipped
        // rather than throwing.
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            if (System.Windows.Application.Current.MainWindow != null)
                System.Windows.Application.Current.MainWindow.WindowState = System.Windows.WindowState.Minimized;
        });
        return new { success = true };
    }

    private object Close()
    {
        // Shutdown is requested through the dispatcher before the success result is returned.
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
            System.Windows.Application.Current.Shutdown());
        return new { success = true };
    }

    private object DragWindow()
    {
        WindowNative.Drag(System.Windows.Application.Current.MainWindow);
        return new { success = true };
    }

    private object AcknowledgeUiReady()
    {
        UiReady?.Invoke();
        return new { success = true };
    }

    /// <summary>
    /// CamelCase naming turns PascalCase properties, such as those on the engine's verify result,
    /// into camelCase keys; the anonymous result objects are already camelCase and pass through
    /// unchanged.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };
}
