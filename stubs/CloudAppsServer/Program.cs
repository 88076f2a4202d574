// Stand-in for the Cloud-Apps sign-in service and its R2 storage, so the library can be tried on
// this machine. It signs one user in, hands out the catalog of its files folder with R2 links to
// those files, and serves the files' bytes at /<file name>.
// Settings (command line or environment): Username, Password, ArchivePassword, Files, Bucket.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
string Setting(string name, string fallback) => builder.Configuration[name] ?? fallback;
var files = Path.GetFullPath(Setting("Files", Path.Combine(AppContext.BaseDirectory, "files")));
var bucket = Setting("Bucket", "cloud-apps");
string Link(string name) => $"https://{bucket}.r2.cloudflarestorage.com/{name}";
var app = builder.Build();

app.MapPost("/v1/login", (Credentials credentials) =>
{
    if (credentials.Username != Setting("Username", "demo")
        || credentials.Password != Setting("Password", "demo-password"))
        return Results.Unauthorized();
    // The catalog names files of the folder; each becomes an R2 link with the file's size.
    var apps = JsonNode.Parse(File.ReadAllText(Path.Combine(files, "catalog.json")))!.AsArray();
    foreach (var entry in apps.OfType<JsonObject>())
    {
        var download = (string)entry["download_url"]!;
        entry["size_bytes"] = new FileInfo(Path.Combine(files, download)).Length;
        entry["download_url"] = Link(download);
        if (entry["icon_url"] is JsonValue icon)
            entry["icon_url"] = Link((string)icon!);
    }
    return Results.Json(new JsonObject
    {
        ["session_token"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)),
        ["archive_password"] = Setting("ArchivePassword", "sample-archive"),
        ["expires_at"] = DateTimeOffset.UtcNow.AddHours(12),
        ["download_urls_expire_at"] = DateTimeOffset.UtcNow.AddHours(1),
        ["preferences"] = new JsonObject { ["theme"] = "system" },
        ["apps"] = apps,
    });
});

app.MapPost("/v1/logout", () => Results.NoContent());

app.MapGet("/{name}", (string name) =>
{
    var path = Path.Combine(files, name);
    return Path.GetFileName(name) == name && File.Exists(path)
        ? Results.File(path, "application/octet-stream")
        : Results.NotFound();
});

app.Run();

internal sealed record Credentials(string? Username, string? Password);
