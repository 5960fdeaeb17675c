/*
 * Plain data classes that carry settings, server listings, file manifests and download state
 * between JSON and the rest of the program; none holds logic or shared state. Classes whose
 * properties carry JsonPropertyName attributes bind to the exact keys named there through
 * System.Text.Json. ManifestEntry, PatchTask, IntegrityResult and ProgressEvent have no
 * attributes, so a serializer would use their property names under its own naming policy. Values
 * set in the initializers stay in place whenever a key is absent from the JSON.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GardaRia.Models;

public sealed class SelfUpdateSettings
{
    /// <summary>
    /// Defaults to true, so a missing key leaves the feature on and only an explicit false turns it
    /// off; CheckOnStartup behaves the same way.
    /// </summary>
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Starts as an empty list rather than null, so callers can enumerate it even when the JSON
    /// omits the key.
    /// </summary>
    [JsonPropertyName("urls")]
    public List<string> Urls { get; set; } = new();

    [JsonPropertyName("autoDownload")]
    public bool AutoDownload { get; set; }

    [JsonPropertyName("checkOnStartup")]
    public bool CheckOnStartup { get; set; } = true;
}

public sealed class LanguageInfo
{
    [JsonPropertyName("code")]
    public string Code { get; set; } = "EN";

    [JsonPropertyName("locale")]
    public string Locale { get; set; } = "en";

    [JsonPropertyName("label")]
    public string Label { get; set; } = "English";

    [JsonPropertyName("flagFile")]
    public string FlagFile { get; set; } = "en";
}

public sealed class BootstrapEnvironment
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "live";

    [JsonPropertyName("games")]
    public List<GameServer> Games { get; set; } = new();
}

public sealed class GameServer
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    /// <summary>
    /// The JSON key title maps to DisplayTitle, so renaming the property leaves the JSON format
    /// unchanged, while editing the attribute changes it.
    /// </summary>
    [JsonPropertyName("title")]
    public string DisplayTitle { get; set; } = "";

    [JsonPropertyName("subtitle")]
    public string Subtitle { get; set; } = "";

    [JsonPropertyName("chronicle")]
    public string Chronicle { get; set; } = "";

    [JsonPropertyName("image")]
    public string Image { get; set; } = "";

    [JsonPropertyName("comingSoon")]
    public bool ComingSoon { get; set; }

    /// <summary>
    /// Relative path with forward slashes, used whenever the JSON gives no executable.
    /// </summary>
    [JsonPropertyName("executable")]
    public string Executable { get; set; } = "system/L2.exe";

    [JsonPropertyName("cdnUrls")]
    public List<string> CdnUrls { get; set; } = new();
}

public sealed class ManifestEntry
{
    public string Path { get; set; } = "";
    public string Bucket { get; set; } = "game-files";
    public long Size { get; set; }
    public string Hash { get; set; } = "";
}

public sealed class PatchTask
{
    public string Rel { get; set; } = "";
    public string Bucket { get; set; } = "";
    public long Size { get; set; }
    public string Hash { get; set; } = "";
}

public sealed class IntegrityResult
{
    public bool UpToDate { get; set; }
    public bool NeedsUpdate { get; set; }
    public bool NeedsRepair { get; set; }
    /// <summary>
    /// Nullable, so having no error or no preferred base is represented by null rather than an
    /// empty string.
    /// </summary>
    public string? PatchError { get; set; }
    public string? PreferredBase { get; set; }
}

public sealed class ProgressEvent
{
    public string Phase { get; set; } = "download";
    public string File { get; set; } = "";
    public int Completed { get; set; }
    public int Total { get; set; }
    /// <summary>
    /// Stored separately from Completed and Total, and nothing here derives or checks it: setting
    /// Completed to 3 and Total to 12 does not make Percent 25.
    /// </summary>
    public int Percent { get; set; }
    /// <summary>
    /// Nullable, so an unknown rate stays distinct from zero bytes per second.
    /// </summary>
    public long? SpeedBytesPerSec { get; set; }
}

public sealed class LauncherSettings
{
    /// <summary>
    /// These keys repeat the PascalCase property names, so settings files must use the same casing
    /// unless the serializer is set to be case-insensitive.
    /// </summary>
    [JsonPropertyName("BootstrapUrls")]
    public List<string> BootstrapUrls { get; set; } = new();

    [JsonPropertyName("SelfUpdateUrls")]
    public List<string> SelfUpdateUrls { get; set; } = new();

    [JsonPropertyName("ManifestKey")]
    public string ManifestKey { get; set; } = "MANIFEST_KEY_PLACEHOLDER_32BYTES";

    [JsonPropertyName("DefaultInstallDir")]
    public string DefaultInstallDir { get; set; } = @"C:\Games\L2Lanrerix";

    [JsonPropertyName("VersionCheckTimeoutSeconds")]
    public int VersionCheckTimeoutSeconds { get; set; } = 15;

    [JsonPropertyName("DownloadStallTimeoutSeconds")]
    public int DownloadStallTimeoutSeconds { get; set; } = 15;

    [JsonPropertyName("GameConnectTimeoutSeconds")]
    public int GameConnectTimeoutSeconds { get; set; } = 15;

    [JsonPropertyName("GameRetriesPerCdn")]
    public int GameRetriesPerCdn { get; set; } = 2;

    [JsonPropertyName("GameMaxConcurrentDownloads")]
    public int GameMaxConcurrentDownloads { get; set; } = 4;

    [JsonPropertyName("IntegrityDebugLog")]
    public bool IntegrityDebugLog { get; set; }
}
