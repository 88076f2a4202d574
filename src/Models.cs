/*
 * Defines the JSON shapes of the sign-in reply: a session with its preferences and its app
 * catalog, plus the exception types carrying user-facing messages. AppEntry turns its raw string
 * fields into enums, a display title and a group, and checks its own links and keys, throwing
 * CloudAppsException with a readable message on anything it does not accept.
 */
using System.Text.Json.Serialization;

namespace CloudApps.Core;

public class CloudAppsException : Exception
{
    public CloudAppsException(string message)
        : base(message) { }
}

/// <summary>
/// Derives from CloudAppsException, so a handler for the base type also receives wrong-credential
/// failures.
/// </summary>
public sealed class InvalidCredentialsException : CloudAppsException
{
    public InvalidCredentialsException()
        : base("Incorrect username or password.") { }
}

public sealed class AppEntry
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    [JsonPropertyName("name")]
    public string? Name { get; init; }

    [JsonPropertyName("category")]
    public string? Category { get; init; }

    [JsonPropertyName("description")]
    public string? Description { get; init; }

    [JsonPropertyName("size_bytes")]
    public long Size { get; init; }

    [JsonPropertyName("cache_key")]
    public string CacheKey { get; init; } = "";

    [JsonPropertyName("archive_name")]
    public string ArchiveName { get; init; } = "";

    [JsonPropertyName("executable")]
    public string Executable { get; init; } = "";

    [JsonPropertyName("package_type")]
    public string? PackageType { get; init; }

    [JsonPropertyName("launch_action")]
    public string? LaunchAction { get; init; }

    [JsonPropertyName("icon_url")]
    public string? IconUrl { get; init; }

    [JsonPropertyName("icon_version")]
    public string? IconVersion { get; init; }

    [JsonPropertyName("download_url")]
    public string DownloadUrl { get; init; } = "";

    /// <summary>
    /// Falls back to the archive's name without extension, e.g. 'Tool.7z' gives 'Tool'.
    /// </summary>
    public string Title =>
        string.IsNullOrWhiteSpace(Name)
            ? Path.GetFileNameWithoutExtension(ArchiveName)!
            : Name;

    /// <summary>
    /// Blank or missing categories land in 'Others'; others are trimmed so ' Tools ' and 'Tools'
    /// group together.
    /// </summary>
    public string Group =>
        !string.IsNullOrWhiteSpace(Category) ? Category.Trim() : "Others";

    /// <summary>
    /// A missing package_type counts as an archive; any unrecognised value throws instead of
    /// guessing.
    /// </summary>
    public PackageKind GetPackageKind() =>
        PackageType switch
        {
            "archive" or null => PackageKind.Archive,
            "file" => PackageKind.File,
            "installer" => PackageKind.Installer,
            _ => throw new CloudAppsException("This package type is not supported."),
        };

    /// <summary>
    /// An explicit launch_action wins; without one the action follows the package kind, so a null
    /// package type yields Archive and then Run, and an unknown one throws from GetPackageKind.
    /// </summary>
    public CatalogAction GetAction() =>
        LaunchAction switch
        {
            "run" => CatalogAction.Run,
            "install" => CatalogAction.Install,
            "open_folder" => CatalogAction.OpenFolder,
            "prepare_only" => CatalogAction.PrepareOnly,
            null => GetPackageKind() switch
            {
                PackageKind.File => CatalogAction.OpenFolder,
                PackageKind.Installer => CatalogAction.Install,
                _ => CatalogAction.Run,
            },
            _ => throw new CloudAppsException("This app requires an action this launcher does not support."),
        };

    public Uri DownloadUri()
    {
        if (!TryR2Uri(DownloadUrl, out Uri? uri))
            throw new CloudAppsException("The download link is invalid.");
        return uri!;
    }

    /// <summary>
    /// Accepts only absolute HTTPS links on the default port, without user info or fragment, whose
    /// IDN host form ends with the fixed storage suffix; query strings are allowed.
    /// </summary>
    internal static bool TryR2Uri(string? value, out Uri? uri)
    {
        return Uri.TryCreate(value, UriKind.Absolute, out uri) &&
            uri.Scheme == Uri.UriSchemeHttps &&
            uri.IsDefaultPort &&
            uri.UserInfo.Length == 0 &&
            uri.IdnHost.EndsWith(".r2.cloudflarestorage.com", StringComparison.OrdinalIgnoreCase) &&
            uri.Fragment.Length == 0;
    }

    /// <summary>
    /// '\z' anchors at the true end of input, where '$' would also match before a trailing newline;
    /// uppercase hex fails.
    /// </summary>
    internal static bool ValidCacheKey(string? value)
    {
        return value is not null &&
            value.Length == 32 &&
            System.Text.RegularExpressions.Regex.IsMatch(value, "^[a-f0-9]{32}\\z");
    }

    /// <summary>
    /// Throws on the first problem found; the discarded GetAction, Segments and DownloadUri calls
    /// are made only for the checks they perform.
    /// </summary>
    internal void Validate()
    {
        if (!ValidCacheKey(CacheKey) ||
            string.IsNullOrWhiteSpace(Id) ||
            Size <= 0 ||
            ArchiveName is null || !SafePath.ValidSegment(ArchiveName) ||
            (!ArchiveName.EndsWith(".7z", StringComparison.OrdinalIgnoreCase) &&
             !ArchiveName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)))
        {
            throw new CloudAppsException("This app entry is invalid.");
        }
        GetAction();
        // An empty Executable is allowed; a non-empty one must end in .exe and split into valid
        // path segments.
        if (!string.IsNullOrEmpty(Executable))
        {
            if (!Executable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                throw new CloudAppsException("This app entry has an invalid executable.");
            _ = SafePath.Segments(Executable);
        }
        _ = DownloadUri();
    }

    public override string ToString() => Id;
}

public sealed class Session
{
    [JsonPropertyName("session_token")]
    public string Token { get; init; } = "";

    [JsonPropertyName("archive_password")]
    public string ArchivePassword { get; init; } = "";

    [JsonPropertyName("expires_at")]
    public DateTimeOffset ExpiresAt { get; init; }

    [JsonPropertyName("download_urls_expire_at")]
    public DateTimeOffset DownloadUrlsExpireAt { get; init; }

    [JsonPropertyName("preferences")]
    public Preferences Preferences { get; init; } = new();

    [JsonPropertyName("apps")]
    public List<AppEntry> Apps { get; init; } = [];

    /// <summary>
    /// Take(2) stops at a second match, which is enough to report a duplicate; no match returns
    /// null, and ids compare ordinally.
    /// </summary>
    public AppEntry? Find(string id)
    {
        List<AppEntry> matches = [.. Apps.Where(entry => entry.Id == id).Take(2)];
        if (matches.Count > 1)
            throw new CloudAppsException("The catalog contains a duplicate app.");
        return matches.SingleOrDefault();
    }
}

public sealed class Preferences
{
    [JsonPropertyName("theme")]
    public string Theme { get; init; } = "system";
}
