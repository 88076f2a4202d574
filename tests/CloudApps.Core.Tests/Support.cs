using System.Net;

namespace CloudApps.Core.Tests;

/// <summary>Answers the library's requests and records them; nothing of the library is replaced.</summary>
internal sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<HttpRequestMessage> Requests { get; } = [];

    protected override Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken cancellation)
    {
        Requests.Add(request);
        return Task.FromResult(answer(request));
    }

    /// <summary>Serves the named files by their path, 404 for any other.</summary>
    public static Handler Files(Dictionary<string, byte[]> files) => new(request =>
        files.TryGetValue(request.RequestUri!.AbsolutePath.TrimStart('/'), out var bytes)
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) }
            : new HttpResponseMessage(HttpStatusCode.NotFound));
}

/// <summary>Reports synchronously, on the thread that reports.</summary>
internal sealed class Sink(Action<TransferState> report) : IProgress<TransferState>
{
    public void Report(TransferState value) => report(value);
}

/// <summary>A fresh folder that plays the launcher's base directory.</summary>
public abstract class Workspace : IDisposable
{
    protected readonly string Root = Directory.CreateTempSubdirectory("cloud-apps-").FullName;

    protected static readonly IProgress<TransferState> Quiet = new Sink(_ => { });

    /// <summary>An installer joined as the launcher joins it, over the given HTTP answers.</summary>
    private protected Installer NewInstaller(Handler handler) =>
        new(Root, new HttpClient(handler), new NativeArchiveExtractor());

    protected static Session Session(int linkHours = 1, string password = "P4ssw0rd") => new()
    {
        Token = "token",
        ArchivePassword = password,
        ExpiresAt = DateTimeOffset.UtcNow.AddHours(1),
        DownloadUrlsExpireAt = DateTimeOffset.UtcNow.AddHours(linkHours),
    };

    protected static AppEntry App(
        string archiveName, long size, string? type = null, string? action = null,
        string executable = "") => new()
    {
        Id = "app-" + archiveName,
        ArchiveName = archiveName,
        Size = size,
        CacheKey = "0123456789abcdef0123456789abcdef",
        PackageType = type,
        LaunchAction = action,
        Executable = executable,
        DownloadUrl = "https://bucket.r2.cloudflarestorage.com/" + archiveName,
    };

    public void Dispose()
    {
        foreach (var file in Directory.EnumerateFiles(Root, "*", SearchOption.AllDirectories))
            File.SetAttributes(file, FileAttributes.Normal);
        Directory.Delete(Root, recursive: true);
    }
}
