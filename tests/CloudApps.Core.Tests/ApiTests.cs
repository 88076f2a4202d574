/*
 * Checks Api sign-in and sign-out against a Handler that returns one canned HTTP answer and
 * records every request. Serve builds the Api over that handler. SessionJson builds a sign-in body
 * in which a test can spoil one field at a time. Each test then compares the resulting Session,
 * the recorded request or the CloudAppsException message. CatalogTests checks AppEntry and Session
 * rules with no HTTP at all: title and group fallbacks, how the action is chosen, which download
 * links are accepted, and lookup of duplicate ids.
 */
using System.Net;
using System.Text;

namespace CloudApps.Core.Tests;

public class ApiTests
{
    /// <summary>
    /// One minimal catalog entry; a refusal row lists it twice to produce a duplicate id.
    /// </summary>
    private const string App = """{"id":"a1","name":"Tools","archive_name":"Tools.7z"}""";

    private static (Api api, Handler handler) Serve(
        HttpStatusCode status, string body, string type = "application/json")
    {
        var handler = new Handler(_ => new HttpResponseMessage(status)
        {
            Content = new StringContent(body, Encoding.UTF8, type),
        });
        return (new Api(new HttpClient(handler) { BaseAddress = new("http://127.0.0.1/api/") }), handler);
    }

    /// <summary>
    /// The defaults give a valid session that expires an hour from now, and hours: -1 gives an
    /// expires_at that has already passed. The round-trip O format keeps the offset in the text.
    /// </summary>
    private static string SessionJson(
        string token = "tok", string password = "pw", int hours = 1, string apps = App) =>
        $$"""
        {"session_token":"{{token}}","archive_password":"{{password}}",
         "expires_at":"{{DateTimeOffset.UtcNow.AddHours(hours):O}}","apps":[{{apps}}]}
        """;

    [Fact]
    public async Task LoginReturnsTheSessionAndItsCatalog()
    {
        var (api, handler) = Serve(HttpStatusCode.OK, SessionJson());

        var session = await api.LoginAsync("ada", "secret", default);

        Assert.Equal(("tok", "pw"), (session.Token, session.ArchivePassword));
        Assert.Equal("Tools", Assert.Single(session.Apps).Title);
        // Assert.Single proves that sign-in sends one request and nothing more.
        var request = Assert.Single(handler.Requests);
        Assert.Equal((HttpMethod.Post, "http://127.0.0.1/api/v1/login"),
            (request.Method, request.RequestUri!.ToString()));
        // Only the username is checked in the request body.
        Assert.Contains("\"username\":\"ada\"", await request.Content!.ReadAsStringAsync());
    }

    /// <summary>
    /// Each row holds a status, a content type, a body and the expected message. HTTP failures map
    /// to fixed messages. A non-JSON content type or an unparsable body is refused even with 200. A
    /// parsed session is refused when it has already expired, has a blank token or an empty archive
    /// password, or has a catalog with a blank or repeated id.
    /// </summary>
    public static TheoryData<HttpStatusCode, string, string, string> Refusals => new()
    {
        { HttpStatusCode.Unauthorized, "application/json", "{}", "Incorrect username or password." },
        { HttpStatusCode.TooManyRequests, "application/json", "{}", "Too many attempts. Try again later." },
        { HttpStatusCode.BadGateway, "application/json", "{}", "Sign-in failed (HTTP 502)." },
        { HttpStatusCode.OK, "text/html", "<html></html>", "The sign-in server returned an unexpected response." },
        { HttpStatusCode.OK, "application/json", "not json", "Unable to read the sign-in response." },
        { HttpStatusCode.OK, "application/json", SessionJson(hours: -1), "The sign-in response is incomplete. Try again." },
        { HttpStatusCode.OK, "application/json", SessionJson(token: " "), "The sign-in response is incomplete. Try again." },
        { HttpStatusCode.OK, "application/json", SessionJson(password: ""), "The sign-in response is incomplete. Try again." },
        { HttpStatusCode.OK, "application/json", SessionJson(apps: """{"id":" "}"""), "The catalog contains an invalid or duplicate app." },
        { HttpStatusCode.OK, "application/json", SessionJson(apps: App + "," + App), "The catalog contains an invalid or duplicate app." },
    };

    [Theory]
    [MemberData(nameof(Refusals))]
    public async Task LoginRefusesFailuresAndBadSessions(
        HttpStatusCode status, string type, string body, string message)
    {
        var (api, _) = Serve(status, body, type);

        var error = await Assert.ThrowsAnyAsync<CloudAppsException>(() => api.LoginAsync("u", "p", default));

        Assert.Equal(message, error.Message);
        // Only the 401 row may raise the InvalidCredentialsException subtype; every other row must
        // raise a CloudAppsException that is not that subtype.
        Assert.Equal(status == HttpStatusCode.Unauthorized, error is InvalidCredentialsException);
    }

    [Fact]
    public async Task LogoutPostsTheBearerToken()
    {
        var (api, handler) = Serve(HttpStatusCode.NoContent, "");

        // Logout reads only the token, so a Session with nothing else set is enough.
        await api.LogoutAsync(new Session { Token = "tok" }, default);

        var request = Assert.Single(handler.Requests);
        // The token travels as a Bearer authorization header on a POST to v1/logout.
        Assert.Equal((HttpMethod.Post, "http://127.0.0.1/api/v1/logout", "Bearer tok"),
            (request.Method, request.RequestUri!.ToString(), request.Headers.Authorization!.ToString()));
    }
}

public class CatalogTests
{
    [Fact]
    public void TitleAndGroupFallBack()
    {
        var bare = new AppEntry { ArchiveName = "Tools.7z", Category = "  " };
        var named = new AppEntry { Name = "Editor", ArchiveName = "Tools.7z", Category = " Office " };

        // With no name, Title falls back to the archive name without its extension. A blank
        // category falls back to Others, and a padded category is trimmed.
        Assert.Equal(("Tools", "Others"), (bare.Title, bare.Group));
        Assert.Equal(("Editor", "Office"), (named.Title, named.Group));
    }

    /// <summary>
    /// No package type means a portable app to run. file opens its folder, installer installs, and
    /// installer with prepare_only only prepares.
    /// </summary>
    [Theory]
    [InlineData(null, null, CatalogAction.Run)]
    [InlineData("file", null, CatalogAction.OpenFolder)]
    [InlineData("installer", null, CatalogAction.Install)]
    [InlineData("installer", "prepare_only", CatalogAction.PrepareOnly)]
    public void ActionFollowsThePackageKind(string? type, string? action, CatalogAction expected)
    {
        Assert.Equal(expected, new AppEntry { PackageType = type, LaunchAction = action }.GetAction());
    }

    /// <summary>
    /// A package type or launch action outside the known ones throws instead of falling back to a
    /// default.
    /// </summary>
    [Theory]
    [InlineData("zip", null)]
    [InlineData(null, "uninstall")]
    public void UnknownKindsAndActionsAreRefused(string? type, string? action)
    {
        Assert.Throws<CloudAppsException>(() => new AppEntry { PackageType = type, LaunchAction = action }.GetAction());
    }

    /// <summary>
    /// Only an https link on a host ending in r2.cloudflarestorage.com is accepted, with no port,
    /// user info or fragment. A host that contains that name and then goes on to another domain is
    /// refused.
    /// </summary>
    [Theory]
    [InlineData("https://bucket.r2.cloudflarestorage.com/Tools.7z", true)]
    [InlineData("http://bucket.r2.cloudflarestorage.com/Tools.7z", false)]
    [InlineData("https://bucket.r2.cloudflarestorage.com:8443/Tools.7z", false)]
    [InlineData("https://user@bucket.r2.cloudflarestorage.com/Tools.7z", false)]
    [InlineData("https://r2.cloudflarestorage.com.example.com/Tools.7z", false)]
    [InlineData("https://bucket.r2.cloudflarestorage.com/Tools.7z#part", false)]
    public void DownloadUriTakesOnlyHttpsR2Links(string url, bool accepted)
    {
        var entry = new AppEntry { DownloadUrl = url };

        if (accepted)
            Assert.Equal(url, entry.DownloadUri().ToString());
        else
            Assert.Equal("The download link is invalid.", Assert.Throws<CloudAppsException>(entry.DownloadUri).Message);
    }

    [Fact]
    public void FindRefusesADuplicate()
    {
        var session = new Session { Apps = [new() { Id = "a" }, new() { Id = "b" }, new() { Id = "b" }] };

        // Find returns null for an absent id, but it throws when an id occurs more than once, even
        // though a first match exists.
        Assert.Equal("a", session.Find("a")?.Id);
        Assert.Null(session.Find("c"));
        Assert.Throws<CloudAppsException>(() => session.Find("b"));
    }
}
