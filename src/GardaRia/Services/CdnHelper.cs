namespace GardaRia.Services;

public static class CdnHelper
{
    /// <summary>Trimmed base URLs, blanks and duplicates dropped, each ending in one "/".</summary>
    public static List<string> NormalizeBaseUrls(IEnumerable<string>? urls) =>
        (urls ?? [])
            .Select(u => (u ?? "").Trim().TrimEnd('/'))
            .Where(u => u.Length > 0)
            .Select(u => u + "/")
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
}
