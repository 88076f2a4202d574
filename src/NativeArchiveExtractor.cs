/*
 * Extracts a zip or 7z archive using the 7-Zip library embedded as a resource, loaded through
 * SharpSevenZip. The library is copied into a folder named by its SHA-256 and kept open while it
 * is used. Before extracting, every entry is checked for reserved marker names, links and
 * duplicate paths, and empty archives are refused. After extracting, each expected file is checked
 * for existence and exact size.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using SharpSevenZip;
using SharpSevenZip.EventArguments;

namespace CloudApps.Core;

[SupportedOSPlatform("windows")]
public sealed class NativeArchiveExtractor : IArchiveExtractor
{
    public void Extract(
        string archive, string destination, string password, IProgress<TransferState> progress,
        CancellationToken cancellation)
    {
        // Opened with FileShare.Read and kept until Extract returns, so the verified library
        // cannot be rewritten while it is loaded.
        using var engine = OpenEmbeddedEngine();
        SharpSevenZipBase.SetLibraryPath(engine.Name);
        // Only a .zip extension selects Zip; every other extension is opened as 7z.
        var format = Path.GetExtension(archive).Equals(".zip", StringComparison.OrdinalIgnoreCase)
            ? InArchiveFormat.Zip : InArchiveFormat.SevenZip;
        using var extractor = new SharpSevenZipExtractor(archive, password, format)
        {
            EventSynchronization = EventSynchronizationStrategy.AlwaysSynchronous,
            PreserveDirectoryStructure = true
        };
        var destinations = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var outputs = new List<(string path, ulong size)>();
        foreach (var entry in extractor.ArchiveFileData)
        {
            cancellation.ThrowIfCancellationRequested();
            // Trailing separators and backslashes are normalized so directory entries segment the
            // same way as files.
            var relative = entry.FileName.TrimEnd('/', '\\').Replace('\\', '/');
            var segments = SafePath.Segments(relative);
            // The layout marker is refused at any depth; the ready and pending markers only at the
            // top level, where Installer reads them.
            if (segments.Any(segment =>
                    segment.Equals(Installer.LayoutMarker, StringComparison.OrdinalIgnoreCase))
                || segments[0].Equals(Installer.PendingMarker, StringComparison.OrdinalIgnoreCase)
                || segments[0].Equals(Installer.ReadyMarker, StringComparison.OrdinalIgnoreCase))
                throw new CloudAppsException("A file in the archive uses a reserved name.");
            // The high 16 bits carry the Unix mode, where 0xA000 marks a symlink.
            if ((entry.Attributes & (uint)FileAttributes.ReparsePoint) != 0
                || (entry.Attributes >> 16 & 0xF000) == 0xA000)
                throw new CloudAppsException("The archive contains a Windows file link or symbolic link.");
            var target = SafePath.Resolve(destination, relative);
            if (!entry.IsDirectory)
            {
                // The set is case-insensitive, so "A.txt" and "a.txt" count as the same output on
                // Windows.
                if (!destinations.Add(target))
                    throw new CloudAppsException("The archive contains two files at the same path.");
                outputs.Add((target, entry.Size));
            }
        }
        if (outputs.Count == 0)
            throw new CloudAppsException("This archive contains no files to extract.");

        var timer = System.Diagnostics.Stopwatch.StartNew();
        long nextUpdate = 0;
        int displayed = 0;
        var completed = false;
        progress.Report(new("Loading · 0%", 0));
        // Cancellation is honoured per file; existing files are never overwritten.
        extractor.FileExtractionStarted += (_, args) => args.Cancel = cancellation.IsCancellationRequested;
        extractor.FileExists += (_, args) => args.Cancel = true;
        // Stays false unless extraction finishes normally, which lets a silent stop be detected
        // below.
        extractor.ExtractionFinished += (_, _) => completed = true;
        extractor.Extracting += (_, args) =>
        {
            // Capped at 99 until verification; the shown value only rises, at most every 250 ms.
            int percent = Math.Min((int)args.PercentDone, 99);
            if (percent <= displayed || timer.ElapsedMilliseconds < nextUpdate)
                return;
            displayed = percent;
            nextUpdate = timer.ElapsedMilliseconds + 250;
            progress.Report(new($"Loading · {percent}%", percent));
        };
        extractor.ExtractArchive(destination);
        cancellation.ThrowIfCancellationRequested();
        if (!completed)
            throw new CloudAppsException("7-Zip stopped extracting the archive.");
        progress.Report(new("Loading · 99%", 99));
        // Sizes come from the archive header scan above.
        foreach (var (path, size) in outputs)
        {
            cancellation.ThrowIfCancellationRequested();
            SafePath.RejectReparsePoint(path);
            var output = new FileInfo(path);
            if (!output.Exists || output.Length != (long)size)
                throw new CloudAppsException("7-Zip extracted an incomplete file: " + output.Name);
        }
    }

    private static FileStream OpenEmbeddedEngine()
    {
        using var resource = typeof(NativeArchiveExtractor).Assembly
                .GetManifestResourceStream("CloudApps.Core.Native.7z.dll")
            ?? throw new CloudAppsException("The embedded extraction engine is missing.");
        // Hashing the resource names its folder, so different library contents never share a path.
        var hash = SHA256.HashData(resource);
        var folder = SafePath.Resolve(
            AppContext.BaseDirectory,
            "C-Apps-Data/Runtime/" + Convert.ToHexString(hash));
        Directory.CreateDirectory(folder);
        var path = SafePath.Resolve(folder, "7z.dll");
        if (File.Exists(path))
        {
            var opened = OpenVerified(path, hash);
            if (opened is not null)
                return opened;
        }
        // Written under a unique name and then moved into place, so a reader never sees a partly
        // written library.
        var temporary = SafePath.Resolve(folder, Guid.NewGuid().ToString("N") + ".part");
        try
        {
            using (var output = new FileStream(temporary, FileMode.CreateNew,
                FileAccess.Write, FileShare.None))
            {
                resource.Position = 0;
                resource.CopyTo(output);
            }
            try
            {
                File.Move(temporary, path, overwrite: true);
            }
            catch (IOException) when (File.Exists(path))
            {
                // Another process may win the race. Its replacement is verified below.
            }
            // Verified again, since another process may have replaced the file.
            return OpenVerified(path, hash)
                ?? throw new CloudAppsException("Could not prepare the extraction engine.");
        }
        finally
        {
            // Runs after a successful move too; File.Delete does not throw for a missing file.
            File.Delete(temporary);
        }
    }

    /// <summary>
    /// Returns the open stream only when its hash matches; it is disposed on a mismatch, and on an
    /// error before rethrowing.
    /// </summary>
    private static FileStream? OpenVerified(string path, byte[] expected)
    {
        var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            if (SHA256.HashData(stream).AsSpan().SequenceEqual(expected))
                return stream;
        }
        catch
        {
            stream.Dispose();
            throw;
        }
        stream.Dispose();
        return null;
    }
}
