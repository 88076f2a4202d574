// Stand-in for SharpSevenZip and the native 7-Zip engine on non-Windows builds. It reads zip and
// 7z archives through the managed SharpCompress package; the engine path it is given is unused.
using SharpCompress.Archives;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Archives.Zip;
using SharpCompress.Common;
using SharpCompress.Readers;
using SharpSevenZip.EventArguments;

namespace SharpSevenZip;

public enum InArchiveFormat
{
    SevenZip,
    Zip,
}

public enum EventSynchronizationStrategy
{
    AlwaysSynchronous,
}

public readonly record struct ArchiveFileInfo(
    string FileName, uint Attributes, bool IsDirectory, ulong Size);

public abstract class SharpSevenZipBase
{
    /// <summary>The managed engine loads no library, so the path is not used.</summary>
    public static void SetLibraryPath(string libraryPath) { }
}

public sealed class SharpSevenZipExtractor : SharpSevenZipBase, IDisposable
{
    private readonly IArchive archive;

    public SharpSevenZipExtractor(string archiveFullName, string password, InArchiveFormat format)
    {
        var options = new ReaderOptions { Password = password };
        archive = format == InArchiveFormat.Zip
            ? ZipArchive.Open(archiveFullName, options)
            : SevenZipArchive.Open(archiveFullName, options);
        ArchiveFileData = [.. archive.Entries.Select(Describe)];
    }

    private static ArchiveFileInfo Describe(IEntry entry) =>
        new(entry.Key ?? "", (uint)(entry.Attrib ?? 0), entry.IsDirectory, (ulong)entry.Size);

    public EventSynchronizationStrategy EventSynchronization { get; set; }

    public bool PreserveDirectoryStructure { get; set; } = true;

    public IReadOnlyList<ArchiveFileInfo> ArchiveFileData { get; }

    public event EventHandler<FileEventArgs>? FileExtractionStarted;

    public event EventHandler<FileEventArgs>? FileExists;

    public event EventHandler<ProgressEventArgs>? Extracting;

    public event EventHandler<EventArgs>? ExtractionFinished;

    /// <summary>
    /// Writes the entries in archive order and stops at the first cancelled event; the finished
    /// event is raised only when every entry was written.
    /// </summary>
    public void ExtractArchive(string directory)
    {
        var total = Math.Max(1, ArchiveFileData.Sum(entry => (long)entry.Size));
        long done = 0;
        foreach (var (entry, write) in Entries())
        {
            var info = Describe(entry);
            var started = new FileEventArgs();
            FileExtractionStarted?.Invoke(this, started);
            if (started.Cancel)
                return;
            var relative = info.FileName.Replace('\\', '/');
            var target = Path.Combine(
                directory, PreserveDirectoryStructure ? relative : Path.GetFileName(relative));
            if (info.IsDirectory)
            {
                Directory.CreateDirectory(target);
                continue;
            }
            if (File.Exists(target))
            {
                var exists = new FileEventArgs();
                FileExists?.Invoke(this, exists);
                if (exists.Cancel)
                    return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using (var output = File.Create(target))
                write(output);
            done += (long)info.Size;
            Extracting?.Invoke(this, new ProgressEventArgs((byte)(100 * done / total)));
        }
        ExtractionFinished?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A 7z archive is read front to back in one pass, since its entries share compressed
    /// blocks; a zip archive opens each entry on its own.
    /// </summary>
    private IEnumerable<(IEntry entry, Action<Stream> write)> Entries()
    {
        if (archive.Type != ArchiveType.SevenZip)
        {
            foreach (var entry in archive.Entries)
                yield return (entry, output => entry.WriteTo(output));
            yield break;
        }
        using var reader = archive.ExtractAllEntries();
        while (reader.MoveToNextEntry())
            yield return (reader.Entry, reader.WriteEntryTo);
    }

    public void Dispose() => archive.Dispose();
}
