/*
 * Downloads through one HttpClient whose overall timeout is disabled, so each request is bounded
 * only by tokens: a per-base timer for fetches and a stall timer for file downloads. Both public
 * methods try the preferred base first and move on after any failure. If the caller's token is
 * cancelled, the exception propagates instead. When every base fails, the last error is wrapped in
 * one InvalidOperationException.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using GardaRia.Models;

namespace GardaRia.Services;

/// <summary>Fetches manifests and game files from a list of CDN bases, falling back from one base to the next.</summary>
public sealed class HttpCdnClient
{
    private const int ProgressIntervalMs = 100;

    private readonly LauncherSettings _settings;
    private readonly HttpClient _http;

    public HttpCdnClient(LauncherSettings settings)
    {
        _settings = settings;
        _http = new HttpClient(new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(settings.GameConnectTimeoutSeconds),
        })
        {
            Timeout = Timeout.InfiniteTimeSpan,
        };
    }

    /// <summary>GETs base + rel from the preferred base first, then the others; the first success wins.</summary>
    public async Task<(string Base, byte[] Data)> FetchFromBasesAsync(IEnumerable<string> bases, string rel,
        string? preferred, CancellationToken ct)
    {
        Exception? last = null;
        foreach (var baseUrl in Ordered(bases, preferred))
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The timer covers the whole fetch from one base. When it fires, ct itself is not
            // cancelled, so the filter catches the error and the next base is tried.
            timeout.CancelAfter(TimeSpan.FromSeconds(_settings.VersionCheckTimeoutSeconds));
            try
            {
                return (baseUrl, await _http.GetByteArrayAsync(baseUrl + rel, timeout.Token));
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                last = ex;
            }
        }

        throw AllBasesFailed(rel, last);
    }

    /// <summary>
    /// Downloads remoteRel into a temporary file beside localPath and replaces localPath once the file has
    /// the manifest's size and hash. Returns the base that served it.
    /// </summary>
    public async Task<string> DownloadFromBasesAsync(IEnumerable<string> bases, string remoteRel, string localPath,
        string hash, long size, string? preferred, Action<long, long?> progress, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);
        var partPath = localPath + ".part";
        Exception? last = null;
        foreach (var baseUrl in Ordered(bases, preferred))
        {
            // Math.Max guarantees one attempt per base even when the setting is zero or negative;
            // with 3 retries and two bases, up to six downloads run.
            for (var attempt = 0; attempt < Math.Max(1, _settings.GameRetriesPerCdn); attempt++)
            {
                try
                {
                    await DownloadToFileAsync(baseUrl + remoteRel, partPath, progress, ct);
                    // A download that completes with the wrong size or hash counts as a failed
                    // attempt and is retried like a network error.
                    if (new FileInfo(partPath).Length != size
                        || !string.Equals(PatchEngine.HashFile(partPath), hash, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException($"{remoteRel} does not match the manifest's size and hash");
                    File.Move(partPath, localPath, overwrite: true);
                    return baseUrl;
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    last = ex;
                }
                finally
                {
                    // This also runs after a successful move, when the part file is already gone,
                    // and on cancellation, so no partial file is left behind.
                    File.Delete(partPath);
                }
            }
        }

        throw AllBasesFailed(remoteRel, last);
    }

    private async Task DownloadToFileAsync(string url, string path, Action<long, long?> progress, CancellationToken ct)
    {
        var stallTimeout = TimeSpan.FromSeconds(_settings.DownloadStallTimeoutSeconds);
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
        stall.CancelAfter(stallTimeout);

        using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, stall.Token);
        response.EnsureSuccessStatusCode();
        await using var source = await response.Content.ReadAsStreamAsync(stall.Token);
        await using var target = File.Create(path);

        var buffer = new byte[81920];
        var clock = Stopwatch.StartNew();
        long received = 0, reportedAt = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, stall.Token)) > 0)
        {
            // Each chunk read restarts the stall timer, so a slow but steady download never times
            // out; only a gap longer than the stall timeout cancels it. Writes use ct alone.
            stall.CancelAfter(stallTimeout);
            await target.WriteAsync(buffer.AsMemory(0, read), ct);
            received += read;
            // Progress is reported at most every 100 ms, giving the bytes so far and the average
            // speed since the start, e.g. 4,000,000 bytes after 2 s reports 2,000,000 bytes per
            // second.
            if (clock.ElapsedMilliseconds - reportedAt < ProgressIntervalMs)
                continue;
            reportedAt = clock.ElapsedMilliseconds;
            progress(received, (long)(received / clock.Elapsed.TotalSeconds));
        }
    }

    /// <summary>
    /// Puts preferred, or an empty string when there is none, ahead of the bases, and
    /// CdnHelper.NormalizeBaseUrls turns that list into the order that is tried.
    /// </summary>
    private static List<string> Ordered(IEnumerable<string> bases, string? preferred) =>
        CdnHelper.NormalizeBaseUrls(new[] { preferred ?? "" }.Concat(bases));

    private static InvalidOperationException AllBasesFailed(string rel, Exception? last) =>
        new($"Could not download {rel} from any CDN: {last?.Message ?? "no CDN configured"}", last);
}
