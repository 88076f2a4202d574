/*
 * Checks AppIconCache, which fetches an icon over HTTP once and keeps it at Cache/Icons/<cache
 * key>/<icon version>.img in the data folder. Later calls read the icon from that file. Png builds
 * the smallest body the cache inspects, so a test can vary only the width or the total length. A
 * refused body, a bad cache key and a non-R2 link all give null rather than an exception.
 */
using System.Net;

namespace CloudApps.Core.Tests;

public class IconCacheTests : Workspace
{
    private const string Version = "fedcba9876543210fedcba9876543210";

    /// <summary>A PNG signature and IHDR chunk of the given size, which is all the cache reads.</summary>
    private static byte[] Png(int width = 16, int length = 40)
    {
        var bytes = new byte[length];
        new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82 }.CopyTo(bytes, 0);
        // The width is cast to a single byte, so only 0 to 255 can be expressed; 0 is one of the
        // refused cases.
        bytes[19] = (byte)width;
        bytes[23] = 16;
        return bytes;
    }

    private static AppEntry Icon(string url = "https://bucket.r2.cloudflarestorage.com/icon.png",
        string key = "0123456789abcdef0123456789abcdef") => new()
    {
        CacheKey = key,
        IconVersion = Version,
        IconUrl = url,
    };

    [Fact]
    public async Task DownloadsOnceThenServesFromTheCache()
    {
        var png = Png();
        var handler = Handler.Files(new() { ["icon.png"] = png });
        var cache = new AppIconCache(Path.Combine(Root, "C-Apps-Data"), new HttpClient(handler));

        Assert.Equal(png, await cache.GetAsync(Icon(), default));
        Assert.Equal(png, await cache.GetAsync(Icon(), default));

        // The second call is served from disk, so the handler sees only one request.
        Assert.Single(handler.Requests);
        Assert.Equal(png, File.ReadAllBytes(Path.Combine(
            Root, "C-Apps-Data/Cache/Icons/0123456789abcdef0123456789abcdef", Version + ".img")));
    }

    /// <summary>
    /// The refused bodies are one that is not an image, one with a zero width, and one a single
    /// byte over 1 MiB.
    /// </summary>
    public static TheoryData<byte[]> Refused => new()
    {
        "<html>not an image at all</html>"u8.ToArray(),
        Png(width: 0),
        Png(length: 1024 * 1024 + 1),
    };

    [Theory]
    [MemberData(nameof(Refused))]
    public async Task NonImagesAndOversizedIconsGiveNull(byte[] body)
    {
        var handler = Handler.Files(new() { ["icon.png"] = body });
        var cache = new AppIconCache(Path.Combine(Root, "C-Apps-Data"), new HttpClient(handler));

        Assert.Null(await cache.GetAsync(Icon(), default));
        // A refused icon leaves no data folder behind, not even an empty one.
        Assert.False(Directory.Exists(Path.Combine(Root, "C-Apps-Data")));
    }

    [Theory]
    [InlineData("https://bucket.r2.cloudflarestorage.com/icon.png", "../icons")]
    [InlineData("https://example.com/icon.png", "0123456789abcdef0123456789abcdef")]
    public async Task InvalidKeysAndLinksGiveNullWithoutARequest(string url, string key)
    {
        var handler = new Handler(_ => new HttpResponseMessage(HttpStatusCode.OK));
        var cache = new AppIconCache(Path.Combine(Root, "C-Apps-Data"), new HttpClient(handler));

        Assert.Null(await cache.GetAsync(Icon(url, key), default));
        Assert.Empty(handler.Requests);
    }
}
