/*
 * Returns an app's icon bytes, preferring a copy on disk and otherwise downloading it, with null
 * meaning no usable icon. Cached and downloaded bytes both must pass IsSupported, so a corrupt or
 * oversized cache file simply leads to a fresh download. New downloads are written to a uniquely
 * named temporary file and moved over the cache path, and any disk failure only skips caching
 * without affecting the returned bytes.
 */
using System.Buffers.Binary;

namespace CloudApps.Core;

public sealed class AppIconCache(string dataFolder, HttpClient http)
{
    /// <summary>
    /// One mebibyte (1,048,576 bytes) caps the cached file, the Content-Length header and the
    /// streamed body alike.
    /// </summary>
    private const int MaxBytes = 1024 * 1024;

    public async Task<byte[]?> GetAsync(AppEntry app, CancellationToken cancellation)
    {
        // Both keys must be 32 lowercase hex characters, so they cannot carry separators or '..'
        // when joined into Cache/Icons/<key>/<version>.img below.
        if (!AppEntry.ValidCacheKey(app.CacheKey) ||
            !AppEntry.ValidCacheKey(app.IconVersion) ||
            !AppEntry.TryR2Uri(app.IconUrl, out Uri? uri))
        {
            return null;
        }
        string stem = "Cache/Icons/" + app.CacheKey;
        string path = stem + "/" + app.IconVersion + ".img";
        byte[]? cached = null;
        try
        {
            SafePath.RejectReparsePoint(dataFolder);
            FileInfo cachedFile = new(SafePath.Resolve(dataFolder, path));
            if (cachedFile.Exists)
            {
                long size = cachedFile.Length;
                if (size > 0 && size <= MaxBytes)
                    cached = await File.ReadAllBytesAsync(cachedFile.FullName, cancellation).ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or CloudAppsException
        )
        {
            cached = null;
        }
        if (cached is not null && IsSupported(cached))
            return cached;
        using CancellationTokenSource timeout =
            CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The eight-second limit covers only the download and is linked to the caller's token, so
        // either one cancels the request.
        timeout.CancelAfter(TimeSpan.FromSeconds(8));
        CancellationToken token = timeout.Token;
        using HttpResponseMessage response = await http
            .GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token)
            .ConfigureAwait(false);
        // A missing Content-Length passes this check; the read loop enforces the cap instead.
        if (!response.IsSuccessStatusCode ||
            response.Content.Headers.ContentLength is > MaxBytes)
        {
            return null;
        }
        await using Stream input = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        using MemoryStream output = new();
        byte[] buffer = new byte[8192];
        int read;
        while ((read = await input.ReadAsync(buffer.AsMemory(), token).ConfigureAwait(false)) > 0)
        {
            // Checking before writing rejects the body as soon as it would pass the cap, e.g.
            // 1,048,000 buffered plus 8,192 read; exactly MaxBytes is still accepted.
            if (output.Length + read > MaxBytes)
                return null;
            output.Write(buffer, 0, read);
        }
        byte[] bytes = output.ToArray();
        if (!IsSupported(bytes))
            return null;
        string? temporary = null;
        try
        {
            SafePath.RejectReparsePoint(dataFolder);
            Directory.CreateDirectory(SafePath.Resolve(dataFolder, stem));
            temporary = SafePath.Resolve(
                dataFolder,
                $"{stem}/{Guid.NewGuid():N}.part"
            );
            await File.WriteAllBytesAsync(temporary, bytes, cancellation).ConfigureAwait(false);
            // Moving a complete temporary file means this method never leaves a partly written
            // file at the cache path.
            File.Move(temporary, SafePath.Resolve(dataFolder, path), true);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or CloudAppsException
        )
        {
        }
        finally
        {
            // After a successful move the temporary path is gone and File.Delete does nothing;
            // after a failed write or move it removes the leftover .part file.
            if (temporary is not null)
            {
                try { File.Delete(temporary); }
                catch (Exception exception) when (
                    exception is IOException or UnauthorizedAccessException
                ) { }
            }
        }
        return bytes;
    }

    private static bool IsSupported(ReadOnlySpan<byte> bytes)
    {
        // Both accepted formats need at least 22 bytes; the first branch needs 33 so the width and
        // height after the IHDR tag can be read.
        if (bytes.Length < 22 || bytes.Length > MaxBytes)
            return false;
        if (bytes.StartsWith(stackalloc byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }))
        {
            if (bytes.Length < 33 || !bytes.Slice(12, 4).SequenceEqual("IHDR"u8))
                return false;
            uint width = BinaryPrimitives.ReadUInt32BigEndian(bytes.Slice(16));
            uint height = BinaryPrimitives.ReadUInt32BigEndian(bytes.Slice(20));
            return width is > 0 and <= 1024 && height is > 0 and <= 1024;
        }
        // Any other input must start with a fixed little-endian 32-bit value and hold a 16-bit
        // count at offset 4 between 1 and 32.
        if (BinaryPrimitives.ReadUInt32LittleEndian(bytes) != 0x00010000)
            return false;
        ushort images = BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(4));
        return images is > 0 and <= 32;
    }
}
