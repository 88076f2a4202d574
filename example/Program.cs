// Signs in, shows the catalog by group, fetches each icon, prepares each portable app or downloads
// each installer and file, then signs out.
// dotnet run --project example -- <service URL> <user> <password> [storage URL]
using CloudApps.Core;

if (args.Length is < 3 or > 4)
{
    Console.Error.WriteLine("usage: <service URL> <user> <password> [storage URL]");
    return 2;
}
using var service = new HttpClient { BaseAddress = new Uri(args[0]) };
using var storage = new HttpClient(new StorageRedirect(new Uri(args.Length > 3 ? args[3] : args[0])));
var api = new Api(service);
Session session;
try
{
    session = await api.LoginAsync(args[1], args[2], default);
}
catch (CloudAppsException error)
{
    Console.Error.WriteLine(error.Message);
    return 1;
}

// The workspace is C-Apps-Data beside the program, where the engine's Runtime folder goes too.
var installer = new Installer(AppContext.BaseDirectory, storage, new NativeArchiveExtractor());
var icons = new AppIconCache(installer.DataFolder, storage);
var progress = new Printer();
foreach (var group in session.Apps.GroupBy(app => app.Group))
{
    Console.WriteLine(group.Key);
    foreach (var app in group)
    {
        try
        {
            Console.WriteLine($"  {app.Title} ({app.GetAction()})");
            var icon = await icons.GetAsync(app, default);
            Console.WriteLine(icon is null ? "    no icon" : $"    icon: {icon.Length} bytes");
            if (app.GetPackageKind() == PackageKind.Archive)
            {
                var (folder, executable, _) = await installer.PrepareAsync(app, session, progress, default);
                Console.WriteLine($"    folder: {folder}\n    executable: {executable}");
            }
            else
                Console.WriteLine($"    path: {await installer.DownloadFileAsync(app, session, progress, default)}");
        }
        catch (CloudAppsException error)
        {
            Console.WriteLine($"    {error.Message}");
        }
    }
}
await api.LogoutAsync(session, default);
Console.WriteLine("Signed out.");
return 0;

/// <summary>Prints each progress step as it is reported.</summary>
internal sealed class Printer : IProgress<TransferState>
{
    public void Report(TransferState state) =>
        Console.WriteLine($"    {state.Text}{(state.Total > 0 ? $" {state.Bytes}/{state.Total} bytes" : "")}");
}

/// <summary>
/// Sends R2 storage links to the storage URL: that setting points R2 at this machine.
/// </summary>
internal sealed class StorageRedirect(Uri storage) : DelegatingHandler(new HttpClientHandler())
{
    protected override Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken cancellation)
    {
        if (request.RequestUri!.IdnHost.EndsWith(".r2.cloudflarestorage.com", StringComparison.OrdinalIgnoreCase))
            request.RequestUri = new Uri(storage, request.RequestUri.PathAndQuery);
        return base.SendAsync(request, cancellation);
    }
}
