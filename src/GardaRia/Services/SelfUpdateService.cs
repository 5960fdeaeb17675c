/*
 * Checks for, downloads and installs launcher updates through Velopack, building a new
 * UpdateManager on each call from the first normalized update URL. CheckAsync stores any update it
 * finds in _pending. DownloadAsync reuses that stored update, or checks again when there is none,
 * and records the downloaded update in _downloaded. ApplyAsync downloads only when the update it
 * picks is not the one already downloaded, then applies it and restarts.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Velopack;
using Velopack.Sources;

namespace GardaRia.Services;

/// <summary>
/// Velopack self-update: check, download, apply/restart.
/// Uses a SimpleWebSource URL.
/// </summary>
public sealed class SelfUpdateService
{
    private readonly BootstrapService _bootstrap;

    public SelfUpdateService(BootstrapService bootstrap) => _bootstrap = bootstrap;

    /// <summary>
    /// Any exception, including a missing URL, gives (false, null), the same result as finding no
    /// update.
    /// </summary>
    public async Task<(bool Available, string? Version)> CheckAsync(CancellationToken ct = default)
    {
        try
        {
            var mgr = CreateManager();
            if (mgr == null) return (false, null);
            var info = await mgr.CheckForUpdatesAsync();
            if (info == null) return (false, null);
            _pending = info;
            return (true, info.TargetFullRelease?.Version?.ToString());
        }
        catch
        {
            return (false, null);
        }
    }

    public async Task<string?> DownloadAsync(CancellationToken ct = default)
    {
        var mgr = CreateManager() ?? throw new InvalidOperationException("No self-update URL configured");
        // Checks again when no earlier check stored an update, and throws when there is still
        // none.
        var info = _pending ?? await mgr.CheckForUpdatesAsync()
            ?? throw new InvalidOperationException("No launcher update available");
        await mgr.DownloadUpdatesAsync(info);
        _pending = _downloaded = info;
        return info.TargetFullRelease?.Version?.ToString();
    }

    public async Task ApplyAsync(CancellationToken ct = default)
    {
        var mgr = CreateManager() ?? throw new InvalidOperationException("No self-update URL configured");
        var info = _pending ?? await mgr.CheckForUpdatesAsync()
            ?? throw new InvalidOperationException("No launcher update available");
        // This is a reference comparison, so an UpdateInfo that DownloadAsync already fetched is
        // not downloaded a second time.
        if (_downloaded != info)
            await mgr.DownloadUpdatesAsync(info);
        mgr.ApplyUpdatesAndRestart(info);
    }

    /// <summary>Download + apply + restart. Throws on failure.</summary>
    public async Task DownloadAndApplyAsync(CancellationToken ct = default)
    {
        await DownloadAsync(ct);
        await ApplyAsync(ct);
    }

    private UpdateManager? CreateManager()
    {
        // URLs from the loaded config are used first; the settings list is used only when the
        // config or its URL list is null or empty.
        var urls = _bootstrap.Current?.Config.SelfUpdate.Urls;
        if (urls == null || urls.Count == 0)
            urls = _bootstrap.Settings.SelfUpdateUrls;
        var base0 = CdnHelper.NormalizeBaseUrls(urls).FirstOrDefault();
        if (string.IsNullOrEmpty(base0)) return null;

        var source = new SimpleWebSource(base0.TrimEnd('/'));
        return new UpdateManager(source);
    }

    public static void InitVelopack()
    {
        // Any exception from Velopack startup is caught and ignored, so the method returns
        // normally.
        try { VelopackApp.Build().Run(); }
        catch
        {
        }
    }

    private UpdateInfo? _pending;
    private UpdateInfo? _downloaded;
}
