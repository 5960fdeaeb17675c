/*
 * Decides which client files under a local root must be fetched or repaired by comparing them
 * against a remote version string and manifest, both fetched from a list of CDN bases and
 * decrypted with a key. The version check runs first. A missing or differing local version means a
 * full update, and only when the versions match is the manifest fetched and each entry checked by
 * existence, size and, optionally, an XxHash32 digest. PlanUpdates builds the task list for both
 * VerifyQuickAsync and DownloadUpdatesAsync, each passing its own flag set. After a complete
 * download pass the remote version is written locally, which lets the next version check pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.IO.Hashing;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GardaRia.Models;

namespace GardaRia.Services;

/// <summary>
/// Instance members fetch through one shared HTTP client, while the path, hashing and planning
/// helpers are static and touch only the local disk.
/// </summary>
public sealed class PatchEngine
{
    private readonly HttpCdnClient _http;
    public PatchEngine(HttpCdnClient http) => _http = http;

    /// <summary>
    /// Produces eight lowercase hex digits, and later comparisons use plain string equality, so a
    /// manifest hash matches only when written in exactly that form.
    /// </summary>
    public static string HashBytes(ReadOnlySpan<byte> data) =>
        XxHash32.HashToUInt32(data).ToString("x8");

    /// <summary>
    /// Reads the whole file into memory before hashing, so a locked or unreadable file throws here.
    /// </summary>
    public static string HashFile(string path) => HashBytes(File.ReadAllBytes(path));

    public static string LocalVersionPath(string clientRoot) =>
        Path.Combine(clientRoot, ".lanrerix-version");

    /// <summary>
    /// A missing marker yields an empty string, which IsClientInstalled and CheckVersionOnlyAsync
    /// both treat as not installed or outdated. Trimming keeps a trailing newline from breaking the
    /// comparison with the remote version.
    /// </summary>
    public static string ReadLocalVersion(string clientRoot)
    {
        var p = LocalVersionPath(clientRoot);
        return File.Exists(p) ? File.ReadAllText(p).Trim() : "";
    }

    public static void WriteLocalVersion(string clientRoot, string version)
    {
        Directory.CreateDirectory(clientRoot);
        File.WriteAllText(LocalVersionPath(clientRoot), version, Encoding.UTF8);
    }

    public static bool ExecutableExists(string clientRoot, string executable) =>
        FindExecutable(clientRoot, executable) != null;

    /// <summary>The client executable: the path as given, else system/&lt;file name&gt;; null when neither exists.</summary>
    public static string? FindExecutable(string clientRoot, string executable)
    {
        // A null executable falls back to the default path under system, and backslashes are
        // normalised first. Example: "bin\game.exe" missing at the root falls back to
        // system/game.exe.
        var rel = (executable ?? "system/L2.exe").Replace('\\', '/');
        var given = Path.Combine(clientRoot, rel.Replace('/', Path.DirectorySeparatorChar));
        if (File.Exists(given))
            return given;
        var inSystem = Path.Combine(clientRoot, "system", Path.GetFileName(rel));
        return File.Exists(inSystem) ? inSystem : null;
    }

    /// <summary>
    /// Installed means the root exists, holds a non-empty version marker, and the configured
    /// executable or one of the two fixed fallbacks is found.
    /// </summary>
    public static bool IsClientInstalled(string clientRoot, string executable) =>
        !string.IsNullOrWhiteSpace(clientRoot)
        && Directory.Exists(clientRoot)
        && !string.IsNullOrEmpty(ReadLocalVersion(clientRoot))
        && (ExecutableExists(clientRoot, executable)
            || ExecutableExists(clientRoot, "system/L2.exe")
            || ExecutableExists(clientRoot, "system/LanrerixL2.exe"));

    /// <summary>Reject path traversal from untrusted CDN manifests.</summary>
    public static string? NormalizeRel(string? rel)
    {
        // Example: "\system\a.dat" becomes "system/a.dat". Any path containing ".." anywhere, even
        // inside a file name, yields null, as does any rooted path.
        var path = (rel ?? "").Replace('\\', '/').TrimStart('/');
        if (string.IsNullOrEmpty(path) || path.Contains("..", StringComparison.Ordinal)
            || Path.IsPathRooted(path))
            return null;
        return path;
    }

    /// <summary>
    /// Exact lowercase relative paths, matched case-insensitively, that planning skips when they
    /// already exist locally.
    /// </summary>
    private static readonly HashSet<string> RuntimeMutableRels = new(StringComparer.OrdinalIgnoreCase)
    {
        "system/l2compiledshader.bin",
        "system/clmods.dll",
        "system/optiondata_client-e.dat",
        "systextures/crest.utx",
    };

    /// <summary>
    /// The only .ini files that are checked; every other .ini is treated as written by the client.
    /// </summary>
    private static readonly HashSet<string> IntegrityTrackedInis = new(StringComparer.OrdinalIgnoreCase)
    {
        "system/patchsettings.ini",
        "system/teleport.ini",
    };

    /// <summary>
    /// Lowercase prefixes, so "systextures/crest" covers any file in that folder whose name begins
    /// with crest.
    /// </summary>
    private static readonly string[] RuntimeMutablePrefixes =
    [
        "iwo/",
        "systextures/crest",
    ];

    /// <summary>Skip files the client rewrites at runtime (shader cache, engine crest textures).</summary>
    public static bool IsRuntimeMutable(string? rel)
    {
        // Rejected paths report false here; PlanUpdates drops them on its own.
        var r = NormalizeRel(rel);
        if (r == null) return false;
        var lower = r.ToLowerInvariant();
        // Example: system/user.ini returns true and is skipped, while system/teleport.ini returns
        // false and is checked.
        if (lower.EndsWith(".ini", StringComparison.Ordinal))
            return !IntegrityTrackedInis.Contains(lower);
        if (RuntimeMutableRels.Contains(lower)) return true;
        return RuntimeMutablePrefixes.Any(p => lower.StartsWith(p, StringComparison.Ordinal));
    }

    public static List<ManifestEntry> CollectEntries(JsonElement manifest)
    {
        // Keyed by lowercased path, so a file listed in both arrays collapses to one entry.
        // Because updates is added after gameFiles, its bucket, size and hash win.
        var byPath = new Dictionary<string, ManifestEntry>(StringComparer.OrdinalIgnoreCase);

        void Add(JsonElement arr, string bucket)
        {
            if (arr.ValueKind != JsonValueKind.Array) return;
            foreach (var item in arr.EnumerateArray())
            {
                // "path" is preferred over "name"; an item with neither, or with a rejected path,
                // is dropped.
                var path = NormalizeRel(item.TryGetProperty("path", out var p) ? p.GetString()
                    : item.TryGetProperty("name", out var n) ? n.GetString() : null);
                if (path == null) continue;
                // A missing size becomes 0 and a missing hash becomes empty. A size that is not a
                // JSON number makes GetInt64 throw, which aborts the whole collection.
                var size = item.TryGetProperty("size", out var s) ? s.GetInt64() : 0;
                var hash = item.TryGetProperty("hash", out var h) ? h.GetString() ?? "" : "";
                byPath[path.ToLowerInvariant()] = new ManifestEntry
                {
                    Path = path,
                    Bucket = bucket,
                    Size = size,
                    Hash = hash,
                };
            }
        }

        if (manifest.TryGetProperty("gameFiles", out var game)) Add(game, "game-files");
        if (manifest.TryGetProperty("updates", out var upd)) Add(upd, "updates");
        return byPath.Values.ToList();
    }

    /// <summary>
    /// Only files that already exist can be skipped, so a missing runtime-mutable file is still
    /// planned.
    /// </summary>
    private static bool ShouldSkipRuntime(string rel, string localPath, bool skip) =>
        skip && File.Exists(localPath) && IsRuntimeMutable(rel);

    private static bool FileNeedsUpdate(ManifestEntry entry, string localPath, bool verifyHash, bool missingOnly,
        bool hashUpdatesBucket = true)
    {
        // Entries in the updates bucket are hashed even without verifyHash, unless the caller
        // turns hashUpdatesBucket off.
        var forceHash = verifyHash || (entry.Bucket == "updates" && hashUpdatesBucket);

        // Missing-only mode ignores size and hash entirely.
        if (missingOnly)
            return !File.Exists(localPath);

        if (!File.Exists(localPath))
            return true;

        // Any exception, such as a locked file during hashing, counts as needing an update instead
        // of failing the plan.
        try
        {
            var fi = new FileInfo(localPath);
            // Size is checked first, so hashing runs only for files that could still match.
            // Example: a local file of 1000 bytes against a manifest size of 1024 needs an update
            // without being hashed.
            if (fi.Exists && fi.Length == entry.Size)
            {
                if (!forceHash || HashFile(localPath) == entry.Hash)
                    return false;
            }
        }
        catch
        {
            // fall through
        }

        return true;
    }

    public static List<PatchTask> PlanUpdates(string clientRoot, JsonElement manifest, bool verifyHash, bool missingOnly = false,
        bool skipRuntimeMutable = true, bool honorUpdatePatches = false, bool hashUpdatesBucket = true)
    {
        var tasks = new List<PatchTask>();
        var rootFull = Path.GetFullPath(clientRoot);

        foreach (var entry in CollectEntries(manifest))
        {
            var rel = NormalizeRel(entry.Path);
            if (rel == null) continue;
            // Resolving to a full path collapses relative segments. Entries whose result does not
            // begin with the root text are dropped.
            var localFull = Path.GetFullPath(Path.Combine(rootFull, rel.Replace('/', Path.DirectorySeparatorChar)));
            if (!localFull.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
                continue;
            if (ShouldSkipRuntime(rel, localFull, skipRuntimeMutable))
                continue;
            if (!FileNeedsUpdate(entry, localFull, verifyHash, missingOnly, hashUpdatesBucket))
                continue;
            tasks.Add(new PatchTask
            {
                Rel = rel,
                Bucket = entry.Bucket,
                Size = entry.Size,
                Hash = entry.Hash,
            });
        }

        return tasks;
    }

    public async Task<(string Version, string Base)> FetchRemoteVersionAsync(
        IEnumerable<string> bases, string manifestKey, string? preferred = null, CancellationToken ct = default)
    {
        // The base that answered is returned so later fetches can prefer it.
        var (baseUsed, raw) = await _http.FetchFromBasesAsync(bases, "version.vn", preferred, ct);
        var doc = NvCrypto.DecryptNv(raw, manifestKey);
        // A missing "version" property gives an empty remote version, which differs from any
        // non-empty local version.
        var remote = doc.TryGetProperty("version", out var v) ? v.GetString() ?? "" : "";
        return (remote, baseUsed);
    }

    public async Task<(JsonElement Manifest, string Base)> FetchRemoteManifestAsync(
        IEnumerable<string> bases, string manifestKey, string? preferred = null, CancellationToken ct = default)
    {
        var (baseUsed, raw) = await _http.FetchFromBasesAsync(bases, "listfile.nv", preferred, ct);
        return (NvCrypto.DecryptNv(raw, manifestKey), baseUsed);
    }

    public async Task<(bool NeedsUpdate, string Local, string Remote, string Base)> CheckVersionOnlyAsync(
        string clientRoot, IEnumerable<string> bases, string manifestKey, string? preferred = null,
        CancellationToken ct = default)
    {
        var local = ReadLocalVersion(clientRoot);
        var (remote, baseUsed) = await FetchRemoteVersionAsync(bases, manifestKey, preferred, ct);
        // An empty local version always needs an update, even when the remote version is also
        // empty.
        return (string.IsNullOrEmpty(local) || local != remote, local, remote, baseUsed);
    }

    public async Task<IntegrityResult> VerifyQuickAsync(string clientRoot, IEnumerable<string> bases, string manifestKey,
        IntegritySettings integrity, string? preferred = null, bool debugLog = false, CancellationToken ct = default)
    {
        // A null mode counts as balanced, and any mode other than strict or fast behaves the same
        // way.
        var mode = (integrity.IntegrityMode ?? "balanced").ToLowerInvariant();
        var log = debugLog || IsIntegrityDebugEnabled();

        var version = await CheckVersionOnlyAsync(clientRoot, bases, manifestKey, preferred, ct);
        // On a version mismatch the manifest is never fetched, so no per-file repair decision is
        // made across versions.
        if (version.NeedsUpdate)
        {
            if (log)
                WriteIntegrityLog(clientRoot, mode, version.Local, version.Remote, version.Base, Array.Empty<PatchTask>(),
                    "VERSION_MISMATCH → Update (not file repair). local=" + version.Local + " remote=" + version.Remote);
            return new IntegrityResult { UpToDate = false, NeedsUpdate = true, PreferredBase = version.Base };
        }

        // The base that served the version is preferred, so the version and the manifest come from
        // the same source when possible.
        var (manifest, baseUsed) = await FetchRemoteManifestAsync(bases, manifestKey, version.Base, ct);
        var strict = mode == "strict";
        var fast = mode == "fast";
        // Strict hashes every entry, including updates. Fast reports only missing files. Balanced
        // compares sizes without hashing, because both hash flags are false.
        var bad = PlanUpdates(clientRoot, manifest, strict, fast, true, false, strict);
        // Runtime-mutable files are removed here even when missing, so they never mark the client
        // as mismatched.
        bad = bad.Where(t => !IsRuntimeMutable(t.Rel)).ToList();

        if (log)
            WriteIntegrityLog(clientRoot, mode, version.Local, version.Remote, baseUsed, bad);

        if (bad.Count == 0)
            return new IntegrityResult { UpToDate = true, PreferredBase = baseUsed };

        // Repair is offered only when a game-files entry is bad and the setting allows it.
        // Mismatches confined to updates, or repair turned off, are reported as an update.
        var hasGameFiles = bad.Any(t => t.Bucket != "updates");
        if (integrity.ShowRepairWhenFilesMismatch && hasGameFiles)
            return new IntegrityResult { UpToDate = false, NeedsRepair = true, PreferredBase = baseUsed };

        return new IntegrityResult { UpToDate = false, NeedsUpdate = true, PreferredBase = baseUsed };
    }

    /// <summary>
    /// The flag file in local application data wins. Otherwise the launcher settings beside the
    /// executable are read, accepting a JSON boolean or a string such as "true". Any read or parse
    /// error yields false.
    /// </summary>
    public static bool IsIntegrityDebugEnabled()
    {
        try
        {
            var flag = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GardaRia", "ENABLE_INTEGRITY_LOG");
            if (File.Exists(flag))
                return true;

            var settingsPath = Path.Combine(AppContext.BaseDirectory, "launcher.settings.json");
            if (!File.Exists(settingsPath))
                return false;

            using var doc = JsonDocument.Parse(File.ReadAllText(settingsPath));
            if (doc.RootElement.TryGetProperty("IntegrityDebugLog", out var v))
            {
                if (v.ValueKind == JsonValueKind.True) return true;
                if (v.ValueKind == JsonValueKind.False) return false;
                if (v.ValueKind == JsonValueKind.String && bool.TryParse(v.GetString(), out var b))
                    return b;
            }
        }
        catch
        {
        }

        return false;
    }

    public static void WriteIntegrityLog(string clientRoot, string mode, string localVersion, string remoteVersion,
        string cdnBase, IReadOnlyList<PatchTask> bad, string? note = null)
    {
        // Every failure is swallowed, so logging can never change the integrity result.
        try
        {
            // Each run is appended to a shared log, while the copy in the client root is
            // overwritten and holds only the latest run.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GardaRia");
            Directory.CreateDirectory(dir);

            var sb = new StringBuilder();
            sb.AppendLine($"===== {DateTime.Now:yyyy-MM-dd HH:mm:ss} =====");
            sb.AppendLine($"clientRoot={clientRoot}");
            sb.AppendLine($"mode={mode}");
            sb.AppendLine($"cdnBase={cdnBase}");
            sb.AppendLine($"localVersion={localVersion}");
            sb.AppendLine($"remoteVersion={remoteVersion}");
            if (!string.IsNullOrWhiteSpace(note))
                sb.AppendLine(note);
            sb.AppendLine($"mismatched={bad.Count}");

            if (bad.Count == 0)
            {
                sb.AppendLine("OK — no mismatched files.");
            }
            else
            {
                // At most 300 files are listed and the rest are counted. Example: 450 bad files
                // give 300 lines plus "... and 150 more".
                for (var i = 0; i < bad.Count && i < 300; i++)
                {
                    var task = bad[i];
                    var local = Path.Combine(clientRoot, task.Rel.Replace('/', Path.DirectorySeparatorChar));
                    string status;
                    if (!File.Exists(local))
                    {
                        status = $"MISSING  expectedSize={task.Size}";
                    }
                    else
                    {
                        long got;
                        try { got = new FileInfo(local).Length; }
                        catch { got = -1; }
                        // An existing file with the expected size is in the list only because its
                        // hash differed or it could not be read, hence the combined label. got
                        // stays -1 when the length cannot be read.
                        status = got == task.Size
                            ? $"HASH_OR_LOCKED  size={got} expectedSize={task.Size}"
                            : $"SIZE_MISMATCH  got={got} expected={task.Size}";
                    }
                    sb.AppendLine($"  [{task.Bucket}] {task.Rel}  {status}");
                }

                if (bad.Count > 300)
                    sb.AppendLine($"  ... and {bad.Count - 300} more");
            }

            sb.AppendLine();
            var text = sb.ToString();
            File.AppendAllText(Path.Combine(dir, "log.txt"), text, Encoding.UTF8);
            if (!string.IsNullOrWhiteSpace(clientRoot) && Directory.Exists(clientRoot))
                File.WriteAllText(Path.Combine(clientRoot, "log.txt"), text, Encoding.UTF8);
        }
        catch
        {
        }
    }

    public async Task<(int Count, string Base)> DownloadUpdatesAsync(string clientRoot, IEnumerable<string> bases,
        string manifestKey, bool repair, string? preferred, IProgress<ProgressEvent>? progress,
        CancellationToken ct = default)
    {
        Directory.CreateDirectory(clientRoot);
        var versionInfo = await FetchRemoteVersionAsync(bases, manifestKey, preferred, ct);
        var (manifest, _) = await FetchRemoteManifestAsync(bases, manifestKey, versionInfo.Base, ct);
        // Repair turns on hashing for every entry; missing-only is off, and runtime-mutable files
        // that already exist are left alone.
        var tasks = PlanUpdates(clientRoot, manifest, repair, false, true, true, true);

        // Progress is weighted by bytes, falling back to a file count when all sizes are zero.
        // Example: four zero-size tasks give a total of 4, and each finished file adds 25 percent
        // because done grows by at least 1.
        long totalBytes = tasks.Sum(t => t.Size);
        if (totalBytes <= 0)
            totalBytes = Math.Max(1, tasks.Count);

        long done = 0;
        var baseUsed = versionInfo.Base;
        for (var i = 0; i < tasks.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var task = tasks[i];
            // The remote path carries the bucket prefix, as in updates/system/a.dat, while the
            // local path omits it.
            var remoteRel = task.Bucket + "/" + task.Rel.Replace('\\', '/');
            var localPath = Path.Combine(clientRoot, task.Rel.Replace('/', Path.DirectorySeparatorChar));

            // Percent stays capped at 99 until a file completes. Example: with sizes 300 and 700,
            // the second file starts at 30 percent.
            progress?.Report(new ProgressEvent
            {
                Phase = "download",
                File = task.Rel,
                Completed = i + 1,
                Total = tasks.Count,
                Percent = (int)Math.Min(99L, done * 100L / totalBytes),
            });

            // The base that served one file becomes the preferred base for the next, and the
            // expected hash and size go to the downloader with each file.
            baseUsed = await _http.DownloadFromBasesAsync(bases, remoteRel, localPath, task.Hash, task.Size, baseUsed,
                (received, speed) => progress?.Report(new ProgressEvent
                {
                    Phase = "download",
                    File = task.Rel,
                    Completed = i + 1,
                    Total = tasks.Count,
                    Percent = (int)Math.Min(99L, (done + received) * 100L / totalBytes),
                    SpeedBytesPerSec = speed,
                }), ct);

            done += Math.Max(1L, task.Size);
            progress?.Report(new ProgressEvent
            {
                Phase = "download",
                File = task.Rel,
                Completed = i + 1,
                Total = tasks.Count,
                Percent = (int)Math.Min(100L, done * 100L / totalBytes),
            });
        }

        // The version is written only after every task finishes, so cancellation or a failed
        // download leaves the old marker and the next check still reports a mismatch. An empty
        // remote version leaves the marker untouched.
        if (!string.IsNullOrEmpty(versionInfo.Version))
            WriteLocalVersion(clientRoot, versionInfo.Version);

        return (tasks.Count, baseUsed);
    }

}
