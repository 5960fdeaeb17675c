/*
 * Plain data classes that System.Text.Json fills from a bootstrap document: BootstrapRoot holds
 * one BootstrapConfig plus a list of environments, and the config nests integrity, self-update,
 * language and social-link settings. Each JSON key is bound by its JsonPropertyName attribute, so
 * C# property names can change without changing the document format. Every list and nested object
 * starts as a new instance and most scalars have initializers, so a key missing from the JSON
 * keeps that default instead of becoming null.
 */
using System.Text.Json.Serialization;

namespace GardaRia.Models;

public sealed class BootstrapRoot
{
    [JsonPropertyName("config")]
    public BootstrapConfig Config { get; set; } = new();

    [JsonPropertyName("environments")]
    public List<BootstrapEnvironment> Environments { get; set; } = new();
}

public sealed class BootstrapConfig
{
    /// <summary>
    /// ManifestKey and DefaultInstallDir are the only nullable properties with no initializer, so
    /// they stay null when their keys are absent.
    /// </summary>
    [JsonPropertyName("manifestKey")]
    public string? ManifestKey { get; set; }

    [JsonPropertyName("defaultInstallDir")]
    public string? DefaultInstallDir { get; set; }

    [JsonPropertyName("remoteUiUrls")]
    public List<string> RemoteUiUrls { get; set; } = new();

    [JsonPropertyName("launcherName")]
    public string LauncherName { get; set; } = "GardaRia";

    [JsonPropertyName("tagline")]
    public string Tagline { get; set; } = "Forge Your Destiny";

    [JsonPropertyName("footerTagline")]
    public string FooterTagline { get; set; } = "Built by players, for champions!";

    [JsonPropertyName("websiteUrl")]
    public string WebsiteUrl { get; set; } = "https://game-server.example";

    [JsonPropertyName("lanrerixShieldGateUrl")]
    public string LanrerixShieldGateUrl { get; set; } = "";

    [JsonPropertyName("lanrerixShieldGateToken")]
    public string LanrerixShieldGateToken { get; set; } = "";

    [JsonPropertyName("lanrerixShieldGateRequired")]
    public bool LanrerixShieldGateRequired { get; set; } = true;

    [JsonPropertyName("lanrerixShieldGateTimeoutMs")]
    public int LanrerixShieldGateTimeoutMs { get; set; } = 8000;

    [JsonPropertyName("integrity")]
    public IntegritySettings Integrity { get; set; } = new();

    [JsonPropertyName("selfUpdate")]
    public SelfUpdateSettings SelfUpdate { get; set; } = new();

    [JsonPropertyName("language")]
    public string Language { get; set; } = "EN";

    [JsonPropertyName("languages")]
    public List<LanguageInfo> Languages { get; set; } = new();

    [JsonPropertyName("social")]
    public List<SocialLink> Social { get; set; } = new();
}

public sealed class IntegritySettings
{
    /// <summary>
    /// IntegrityMode and CheckOnStartup are plain strings rather than enums, so any value in the
    /// JSON is accepted at this point.
    /// </summary>
    [JsonPropertyName("integrityMode")]
    public string IntegrityMode { get; set; } = "balanced";

    [JsonPropertyName("checkBeforePlay")]
    public bool CheckBeforePlay { get; set; } = true;

    [JsonPropertyName("checkOnStartup")]
    public string CheckOnStartup { get; set; } = "background";

    [JsonPropertyName("playGraceMinutes")]
    public int PlayGraceMinutes { get; set; } = 15;

    [JsonPropertyName("showRepairWhenFilesMismatch")]
    public bool ShowRepairWhenFilesMismatch { get; set; } = true;
}

public sealed class SocialLink
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("url")]
    public string Url { get; set; } = "";
}
