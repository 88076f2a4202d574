/*
 * Signs in and out through one shared HttpClient; the relative v1 paths depend on that client's
 * base address. LoginAsync turns failed statuses and malformed replies into CloudAppsException, so
 * a Session is returned only after its status, media type, JSON body, expiry and app list all
 * pass; LogoutAsync reuses that session's token.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace CloudApps.Core;

public sealed class Api(HttpClient client)
{
    public async Task<Session> LoginAsync(
        string username,
        string password,
        CancellationToken cancellation
    )
    {
        using HttpResponseMessage response = await client
            .PostAsJsonAsync("v1/login", new { username, password }, cancellation)
            .ConfigureAwait(false);
        // Status checks come before any body is read: 401 becomes InvalidCredentialsException and
        // 429 a retry-later message, and both derive from CloudAppsException.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
            throw new InvalidCredentialsException();
        if (response.StatusCode == HttpStatusCode.TooManyRequests)
            throw new CloudAppsException("Too many attempts. Try again later.");
        if (!response.IsSuccessStatusCode)
            throw new CloudAppsException(
                $"Sign-in failed (HTTP {(int)response.StatusCode})."
            );
        // MediaType omits parameters, so 'application/json; charset=utf-8' compares as
        // 'application/json'; a missing Content-Type is rejected.
        string? mediaType = response.Content.Headers.ContentType?.MediaType;
        if (mediaType is null)
            throw new CloudAppsException("The sign-in server returned an unexpected response.");
        bool isJson = mediaType.Equals(
            "application/json",
            StringComparison.OrdinalIgnoreCase
        );
        // Variants such as 'application/problem+json' are accepted because they start with
        // 'application/' and end with '+json'.
        bool isJsonVariant =
            mediaType.StartsWith(
                "application/",
                StringComparison.OrdinalIgnoreCase
            )
            && mediaType.EndsWith(
                "+json",
                StringComparison.OrdinalIgnoreCase
            );
        if (!isJson && !isJsonVariant)
            throw new CloudAppsException("The sign-in server returned an unexpected response.");
        Session? session;
        try
        {
            session = await response.Content
                .ReadFromJsonAsync<Session>(cancellation)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (
            exception is JsonException or InvalidOperationException or NotSupportedException
        )
        {
            // Only these content and deserialization errors are translated; cancellation and
            // transport exceptions propagate unchanged.
            throw new CloudAppsException("Unable to read the sign-in response.");
        }
        // A session already expired by the local UTC clock is treated as incomplete.
        if (
            session is null ||
            string.IsNullOrWhiteSpace(session.Token) ||
            string.IsNullOrEmpty(session.ArchivePassword) ||
            session.ExpiresAt <= DateTimeOffset.UtcNow ||
            session.Apps is null
        )
        {
            throw new CloudAppsException("The sign-in response is incomplete. Try again.");
        }
        // Because || short-circuits, Select only runs once no entry is null; then a distinct-id
        // count below Apps.Count means duplicates, e.g. ids a, b, a give 2 != 3.
        if (session.Apps.Any(entry => entry is null || string.IsNullOrWhiteSpace(entry.Id)) ||
            session.Apps.Select(entry => entry.Id).Distinct(StringComparer.Ordinal).Count()
                != session.Apps.Count)
        {
            throw new CloudAppsException("The catalog contains an invalid or duplicate app.");
        }
        return session;
    }

    public async Task LogoutAsync(Session session, CancellationToken cancellation)
    {
        using HttpRequestMessage request = new(HttpMethod.Post, "v1/logout");
        // The reply's status is never read, so only transport errors or cancellation surface from
        // logout.
        request.Headers.Authorization = new(
            "Bearer",
            session.Token
        );
        using HttpResponseMessage response = await client
            .SendAsync(
                request,
                cancellation
            )
            .ConfigureAwait(false);
    }
}
