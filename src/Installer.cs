/*
 * Prepares catalog apps under the C-Apps-Data folder and caches other downloads there.
 * PrepareAsync holds a per-package lock file in Temp for its whole run. It returns a folder
 * already marked ready, or it downloads the archive to a .part file, extracts it with the injected
 * extractor into a new apps folder, and flattens a single wrapper directory. It then renames the
 * pending marker to the ready marker, which holds the app id. DownloadFileAsync uses the same lock
 * and size checks to cache installers under Downloads/<CacheKey>. The static workspace methods
 * delete, quarantine or list the data tree after checking every ancestor and descendant for
 * reparse points.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CloudApps.Core;

public sealed class Installer
{
    /// <summary>
    /// Parent of the data folder; DeleteWorkspace passes it to the static workspace methods.
    /// </summary>
    private readonly string appDirectory;
    private readonly HttpClient http;
    private readonly string dataFolder;
    private readonly IArchiveExtractor extractor;
    /// <summary>
    /// The three marker names are shared with the extractor, which rejects archive entries that use
    /// them so an archive cannot forge or overwrite them.
    /// </summary>
    internal const string ReadyMarker = ".cloud-apps-ready";
    internal const string PendingMarker = ".cloud-apps-extracting";
    /// <summary>
    /// Holds the wrapper's name while NormalizeLayout moves its contents, so an interrupted flatten
    /// can be resumed on the next call.
    /// </summary>
    internal const string LayoutMarker = ".cloud-apps-layout";
    /// <summary>
    /// Content of the pending marker while extraction runs; it is replaced by the app id before the
    /// rename to the ready marker.
    /// </summary>
    private static readonly byte[] MarkerValue = { 1 };

    public Installer(string baseDirectory, HttpClient http, IArchiveExtractor extractor)
    {
        appDirectory = baseDirectory;
        this.http = http;
        this.extractor = extractor;
        dataFolder = Path.Combine(appDirectory, "C-Apps-Data");
    }

    public string DataFolder => dataFolder;

    /// <summary>
    /// Looks for an already prepared copy under either folder name. For a Run action, a ready
    /// folder with a locatable executable wins; otherwise the first ready folder is returned with a
    /// null executable.
    /// </summary>
    private (string folder, string? executable)? FindReadyApp(AppEntry app, CatalogAction action)
    {
        (string folder, string? executable)? unmarked = null;
        // Names come in FolderNames order, archive-derived first, so the first ready folder with a
        // locatable executable wins.
        foreach (var name in FolderNames(app))
        {
            var folder = AppFolder(name);
            var marker = SafePath.Resolve(folder, ReadyMarker);
            if (!File.Exists(marker))
                continue;
            // A one-byte ready marker is accepted only in the folder named by CacheKey; elsewhere
            // the marker's text must equal the app id exactly.
            if ((name == app.CacheKey && new FileInfo(marker).Length == 1)
                || MarkerMatches(marker, app.Id))
            {
                // Runs on reuse too, so a flatten left unfinished by an earlier process is
                // completed before the executable is searched for.
                NormalizeLayout(folder, app);
                var executable = action == CatalogAction.Run
                    ? FindExecutable(folder, app)
                    : null;
                if (action != CatalogAction.Run || executable != null)
                    return (folder, executable);
                // Keeps only the earliest ready folder lacking an executable, returned if no
                // folder has one.
                unmarked ??= (folder, null);
            }
        }
        return unmarked;
    }

    /// <summary>
    /// Example: ArchiveName "Tool-1.2.zip" with CacheKey "k1" yields ["Tool-1.2", "k1"]; an archive
    /// base name that is not a valid segment throws before any folder is touched.
    /// </summary>
    private static string[] FolderNames(AppEntry app)
    {
        var archiveFolder = Path.GetFileNameWithoutExtension(app.ArchiveName);
        if (!SafePath.ValidSegment(archiveFolder))
            throw new CloudAppsException("Windows does not support this package name.");
        return new[] { archiveFolder, app.CacheKey };
    }

    /// <summary>
    /// Flattens in two phases: the wrapper name is recorded in the layout marker, each child is
    /// moved up, the empty wrapper is removed, and the marker is deleted last. If a run stops
    /// partway, the next call reads the marker and moves only what is still inside the wrapper.
    /// </summary>
    private static void NormalizeLayout(string folder, AppEntry app)
    {
        var layoutMarker = SafePath.Resolve(folder, LayoutMarker);
        string? wrapper;
        if (File.Exists(layoutMarker))
        {
            var relative = File.ReadAllText(layoutMarker);
            // The recorded name must pass SafePath.ValidSegment as a single segment, or the resume
            // is refused.
            if (!SafePath.ValidSegment(relative))
                throw new CloudAppsException("Could not resume the portable folder update.");
            wrapper = SafePath.Resolve(folder, relative);
        }
        else
        {
            // A directory named after the archive base name is always flattened; any other
            // directory is a candidate only under the checks below.
            var expected = Path.GetFileNameWithoutExtension(app.ArchiveName);
            wrapper = SafePath.Resolve(folder, expected);
            if (!Directory.Exists(wrapper))
            {
                // Take(2) is enough to tell one entry from several; marker files are ignored.
                // Example: a folder holding "Tool/" and the pending marker counts as one entry.
                var entries = Directory.EnumerateFileSystemEntries(folder)
                    .Where(path => !IsControlFile(Path.GetFileName(path))).Take(2).ToArray();
                if (entries.Length != 1 || !Directory.Exists(entries[0]))
                    return;
                wrapper = entries[0];
                SafePath.RejectReparsePoint(wrapper);
                // With no configured executable, an unexpected wrapper is left in place.
                if (string.IsNullOrEmpty(app.Executable))
                    return;
                var wanted = SafePath.Segments(app.Executable);
                var executableName = wanted[^1];
                // Only the executable's file name is checked, directly inside the candidate
                // wrapper.
                if (!File.Exists(SafePath.Resolve(wrapper, executableName)))
                    return;
            }
            // Conflicts are detected before the marker is written, so a refusal leaves no resume
            // state behind.
            ValidateMoves(folder, wrapper);
            // Written before any move, so an interruption after this point is resumed through the
            // marker branch above.
            using var marker = new FileStream(
                layoutMarker, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            using var writer = new StreamWriter(marker);
            writer.Write(Path.GetFileName(wrapper));
        }

        if (Directory.Exists(wrapper))
        {
            // Validation is repeated because the resume branch reaches here without it and the
            // entries may have changed since.
            foreach (var source in ValidateMoves(folder, wrapper))
            {
                var destination = Path.Combine(folder, Path.GetFileName(source));
                if (Directory.Exists(source))
                    Directory.Move(source, destination);
                else
                    File.Move(source, destination);
            }
            // Non-recursive delete; after the moves the wrapper must be empty, otherwise this
            // throws.
            Directory.Delete(wrapper);
        }

        // Deleting the marker last means its presence always signals an unfinished flatten.
        File.Delete(layoutMarker);
    }

    /// <summary>
    /// Case-insensitive, matching how Windows treats file names.
    /// </summary>
    private static bool IsControlFile(string name) =>
        name.Equals(ReadyMarker, StringComparison.OrdinalIgnoreCase)
        || name.Equals(PendingMarker, StringComparison.OrdinalIgnoreCase)
        || name.Equals(LayoutMarker, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Checks every child before anything moves. Example: a wrapper "Tool" that contains its own
    /// "Tool" child fails, because folder/Tool is the wrapper itself. Returns the entries so the
    /// caller moves exactly the set it checked.
    /// </summary>
    private static string[] ValidateMoves(string folder, string wrapper)
    {
        var entries = Directory.GetFileSystemEntries(wrapper);
        foreach (var source in entries)
        {
            SafePath.RejectReparsePoint(source);
            var name = Path.GetFileName(source);
            if (IsControlFile(name) || Path.Exists(SafePath.Resolve(folder, name)))
                throw new CloudAppsException(
                    "Cannot reorganize this app because files at the destination already exist.");
        }
        return entries;
    }

    /// <summary>
    /// Tries candidates in order. Example: Executable "Tool/bin/t.exe" with archive "Tool.zip"
    /// tries folder/Tool/bin/t.exe, folder/bin/t.exe and folder/t.exe. Then, if the folder has
    /// exactly one subdirectory W, it tries W/Tool/bin/t.exe and W/bin/t.exe.
    /// </summary>
    private static string? FindExecutable(string folder, AppEntry app)
    {
        if (string.IsNullOrEmpty(app.Executable))
            return null;
        var exact = SafePath.Resolve(folder, app.Executable);
        if (File.Exists(exact))
            return exact;
        var wanted = SafePath.Segments(app.Executable);
        if (wanted.Length > 1 && wanted[0].Equals(
                Path.GetFileNameWithoutExtension(app.ArchiveName), StringComparison.OrdinalIgnoreCase))
        {
            var withoutWrapper = SafePath.Resolve(folder, string.Join("/", wanted.Skip(1)));
            if (File.Exists(withoutWrapper))
                return withoutWrapper;
        }
        var topLevel = SafePath.Resolve(folder, wanted[^1]);
        if (File.Exists(topLevel))
            return topLevel;
        // Returns null rather than letting enumeration throw on a missing folder.
        if (!Directory.Exists(folder))
            return null;
        // Marker files are files, so they never count as wrappers here.
        var wrappers = Directory.EnumerateDirectories(folder).Take(2).ToArray();
        if (wrappers.Length != 1)
            return null;
        var wrapper = wrappers[0];
        SafePath.RejectReparsePoint(wrapper);
        var nested = SafePath.Resolve(wrapper, app.Executable);
        if (File.Exists(nested))
            return nested;
        var nestedWithoutWrapper = SafePath.Resolve(
            wrapper, string.Join("/", wanted.Skip(wanted.Length > 1 ? 1 : 0)));
        return File.Exists(nestedWithoutWrapper) ? nestedWithoutWrapper : null;
    }

    /// <summary>
    /// The length cap keeps an oversized marker from being read into memory; the comparison is
    /// ordinal and exact.
    /// </summary>
    private static bool MarkerMatches(string marker, string id) =>
        new FileInfo(marker).Length <= 4096
        && string.Equals(File.ReadAllText(marker), id, StringComparison.Ordinal);

    /// <summary>
    /// Returns installed as false when a ready copy is reused and true after a fresh download and
    /// extraction. The session and entry are validated before any disk work.
    /// </summary>
    public async Task<(string folder, string? executable, bool installed)> PrepareAsync(
        AppEntry app, Session session, IProgress<TransferState> progress, CancellationToken cancellation,
        DownloadControl? download = null)
    {
        if (session.ExpiresAt <= DateTimeOffset.UtcNow)
            throw new CloudAppsException("Your session has expired. Sign in again.");
        if (app.GetPackageKind() != PackageKind.Archive || app.GetAction() == CatalogAction.Install)
            throw new CloudAppsException("This entry is not a portable archive.");
        app.Validate();
        var action = app.GetAction();
        var temp = SafePath.Resolve(DataFolder, "Temp");
        Directory.CreateDirectory(temp);
        // Held for the rest of the method, including the ready-folder lookup, so a second window
        // fails fast instead of extracting the same package.
        using var packageLock = LockPackage(temp, app);
        // Reuse needs no download link, so link expiry is checked only after this.
        var existing = FindReadyApp(app, action);
        if (existing is not null)
            return (existing.Value.folder, existing.Value.executable, false);

        if (session.DownloadUrlsExpireAt <= DateTimeOffset.UtcNow)
            throw new CloudAppsException("The download link has expired. Sign in again.");
        // Picks the first candidate path that does not exist at all; folders that exist without a
        // matching ready marker are never reused or overwritten.
        var folder = FolderNames(app).Select(AppFolder).FirstOrDefault(path => !Path.Exists(path))
            ?? throw new CloudAppsException("This app’s folders already exist. Check C-Apps-Data.");
        var archive = SafePath.Resolve(temp, app.ArchiveName);
        var partial = SafePath.Resolve(temp, app.ArchiveName + ".part");
        // A right-sized archive kept from a failed extraction is reused without downloading again;
        // a wrong-sized one is discarded.
        if (File.Exists(archive) && new FileInfo(archive).Length != app.Size)
            File.Delete(archive);
        // A stale partial must go because DownloadAsync opens its destination with CreateNew.
        TryDelete(partial);

        var createdFolder = false;
        var ready = false;
        try
        {
            if (!File.Exists(archive))
            {
                try
                {
                    await DownloadAsync(app, partial, progress, cancellation, download)
                        .ConfigureAwait(false);
                }
                finally
                {
                    // Finish runs whether the download completes or throws.
                    download?.Finish();
                }
                // Checked before the rename so a cancelled transfer never becomes the archive.
                cancellation.ThrowIfCancellationRequested();
                File.Move(partial, archive);
            }

            cancellation.ThrowIfCancellationRequested();
            Directory.CreateDirectory(folder);
            // Set only after this call creates the folder, so the cleanup below never removes a
            // folder it did not make.
            createdFolder = true;
            File.WriteAllBytes(Path.Combine(folder, PendingMarker), MarkerValue);
            progress.Report(new("Loading"));
            try
            {
                // Extraction runs on the thread pool. Failures other than cancellation and
                // out-of-memory are rewrapped with the kept archive's path; ready stays false, so
                // the archive survives.
                await Task.Run(
                    () => extractor.Extract(
                        archive, folder, session.ArchivePassword, progress, cancellation),
                    cancellation).ConfigureAwait(false);
            }
            catch (Exception error) when (error is not OperationCanceledException
                and not OutOfMemoryException)
            {
                throw new CloudAppsException(
                    (error is CloudAppsException
                        ? error.Message
                        : $"Could not extract the archive ({error.GetType().Name}).")
                    + "\n\nArchive kept: C-Apps-Data\\Temp\\" + app.ArchiveName);
            }
            // Flattening first means the executable path returned reflects the final layout.
            NormalizeLayout(folder, app);
            var executable = action == CatalogAction.Run
                ? FindExecutable(folder, app)
                : null;
            cancellation.ThrowIfCancellationRequested();
            // The id is written under the pending name and then renamed, so the ready marker
            // appears with its full content in one step.
            File.WriteAllText(Path.Combine(folder, PendingMarker), app.Id);
            File.Move(Path.Combine(folder, PendingMarker), Path.Combine(folder, ReadyMarker));
            ready = true;
            progress.Report(new("Loading · 100%", 100));
            return (folder, executable, true);
        }
        finally
        {
            // A failed or cancelled attempt removes its half-built folder; delete errors are
            // swallowed so the original exception propagates.
            if (createdFolder && !ready)
            {
                try { Directory.Delete(folder, recursive: true); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            TryDelete(partial);
            // The archive is removed only on success and kept otherwise for a retry.
            if (ready)
                TryDelete(archive);
        }
    }

    /// <summary>
    /// Exclusive sharing with DeleteOnClose makes the file a cross-process lock that disappears
    /// when disposed; the stream is never written. Low-word HResults 32 and 33 are the Win32
    /// sharing and lock violation codes.
    /// </summary>
    private static FileStream LockPackage(string temp, AppEntry app)
    {
        var path = SafePath.Resolve(temp, app.ArchiveName + ".lock");
        try
        {
            return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                FileShare.None, 1, FileOptions.DeleteOnClose);
        }
        catch (IOException error) when ((error.HResult & 0xFFFF) is 32 or 33)
        {
            throw new CloudAppsException("Another Cloud-Apps window is preparing this app.");
        }
    }

    private string AppFolder(string name)
    {
        // The data folder is checked on every call, before any apps subfolder path is built.
        SafePath.RejectReparsePoint(DataFolder);
        return SafePath.Resolve(DataFolder, "apps/" + name);
    }

    private async Task DownloadAsync(
        AppEntry app, string destination, IProgress<TransferState> progress,
        CancellationToken cancellation, DownloadControl? download)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // Caps the transfer at 45 minutes while still honouring the caller's token.
        limit.CancelAfter(TimeSpan.FromMinutes(45));
        var timeout = limit.Token;
        progress.Report(new("Download"));
        using var response = await http.GetAsync(app.DownloadUri(),
            HttpCompletionOption.ResponseHeadersRead, timeout).ConfigureAwait(false);
        if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
            throw new CloudAppsException("The download link was rejected. Sign in again.");
        if (response.StatusCode != System.Net.HttpStatusCode.OK)
            throw new CloudAppsException($"Download failed (HTTP {(int)response.StatusCode}).");
        // A missing Content-Length is allowed; the running total below then enforces the size.
        var size = response.Content.Headers.ContentLength;
        if (size is { } length && length != app.Size)
            throw new CloudAppsException("The download size has changed. Sign in again.");
        await using var source = await response.Content.ReadAsStreamAsync(timeout).ConfigureAwait(false);
        await using var output = new FileStream(
            destination, FileMode.CreateNew, FileAccess.Write,
            FileShare.None, 1024 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        var buffer = new byte[1024 * 1024];
        long total = 0;
        long updateAt = 0;
        var timer = System.Diagnostics.Stopwatch.StartNew();
        for (int read; (read = await source.ReadAsync(buffer, timeout).ConfigureAwait(false)) != 0;)
        {
            var previous = total;
            total += read;
            // Reported before the size check, so an oversize total is also passed to ReportBytes
            // before the throw.
            download?.ReportBytes(total, app.Size);
            if (total > app.Size)
                throw new CloudAppsException("The download exceeded the expected size.");
            await output.WriteAsync(buffer.AsMemory(0, read), timeout).ConfigureAwait(false);
            // Reports at most every 250 ms, plus at completion and once on crossing 95%. Example:
            // Size 1000 puts the threshold at 950, so a chunk taking the total from 900 to 960
            // forces a report.
            if (timer.ElapsedMilliseconds >= updateAt || total == app.Size
                || previous < app.Size - app.Size / 20 && total >= app.Size - app.Size / 20)
            {
                // The 1 ms floor avoids dividing by zero for the first chunk.
                progress.Report(new("Download", (int)(100.0 * total / app.Size),
                    total, app.Size, total / Math.Max(timer.Elapsed.TotalSeconds, .001)));
                updateAt = timer.ElapsedMilliseconds + 250;
            }
        }
        // A short body throws; callers delete the partial file.
        if (total != app.Size)
            throw new CloudAppsException("The download is incomplete. Try again.");
        await output.FlushAsync(timeout).ConfigureAwait(false);
    }

    private static void TryDelete(string file)
    {
        try { File.Delete(file); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>Downloads an installer or payload into the normal C-Apps cache.</summary>
    public async Task<string> DownloadFileAsync(
        AppEntry app, Session session, IProgress<TransferState> progress, CancellationToken cancellation)
    {
        // Only installer or payload entries are valid here. Installers must use the Install action
        // and end in .exe or .msi; other kinds must not use Install, and Run is always refused.
        var kind = app.GetPackageKind();
        var action = app.GetAction();
        var archiveName = app.ArchiveName;
        if (kind == PackageKind.Archive || !AppEntry.ValidCacheKey(app.CacheKey) || string.IsNullOrWhiteSpace(app.Id)
            || app.Size <= 0 || !SafePath.ValidSegment(archiveName))
            throw new CloudAppsException("This download entry is invalid.");
        if (action == CatalogAction.Run || kind == PackageKind.Installer && (
            action != CatalogAction.Install || (!archiveName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            && !archiveName.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)))
            || (kind != PackageKind.Installer && action == CatalogAction.Install))
            throw new CloudAppsException("The package and its action are incompatible.");
        // Called only so any exception it raises surfaces before disk work.
        _ = app.DownloadUri();
        if (session.ExpiresAt <= DateTimeOffset.UtcNow)
            throw new CloudAppsException("Your session has expired. Sign in again.");

        SafePath.RejectReparsePoint(DataFolder);
        var folder = SafePath.Resolve(DataFolder, "Downloads/" + app.CacheKey);
        Directory.CreateDirectory(folder);
        using var gate = LockPackage(folder, app);
        var path = SafePath.Resolve(folder, archiveName);
        var cached = new FileInfo(path);
        // A cache hit is decided by size alone.
        if (cached is { Exists: true, Length: var length } && length == app.Size)
            return path;
        if (session.DownloadUrlsExpireAt <= DateTimeOffset.UtcNow)
            throw new CloudAppsException("The download link has expired. Sign in again.");

        // A random partial name avoids clashing with leftovers; overwrite replaces a cached file
        // whose size was wrong.
        var partial = SafePath.Resolve(folder, $"{Guid.NewGuid():N}.part");
        try
        {
            await DownloadAsync(app, partial, progress, cancellation, null)
                .ConfigureAwait(false);
            cancellation.ThrowIfCancellationRequested();
            File.Move(partial, path, overwrite: true);
            return path;
        }
        finally
        {
            TryDelete(partial);
        }
    }

    public void DeleteWorkspace() => DeleteWorkspaceAt(appDirectory);

    public static void DeleteWorkspaceAt(string baseDirectory)
    {
        var folder = WorkspacePath(baseDirectory);
        ValidateAncestors(folder);
        if (Directory.Exists(folder))
            DeleteValidatedTree(folder);
    }

    /// <summary>
    /// Enumerating the whole tree first rejects any reparse point before the rename. The GUID
    /// returned names the sibling folder that DeleteQuarantinedWorkspaceAt removes later; null
    /// means there was no workspace.
    /// </summary>
    public static Guid? QuarantineWorkspaceAt(string baseDirectory)
    {
        var folder = WorkspacePath(baseDirectory);
        ValidateAncestors(folder);
        if (!Directory.Exists(folder))
            return null;
        EnumerateWorkspace(folder);
        var id = Guid.NewGuid();
        Directory.Move(folder, QuarantinePath(baseDirectory, id));
        return id;
    }

    public static void DeleteQuarantinedWorkspaceAt(string baseDirectory, Guid id)
    {
        var folder = QuarantinePath(baseDirectory, id);
        ValidateAncestors(folder);
        if (Directory.Exists(folder))
            DeleteValidatedTree(folder);
    }

    public static string[] GetWorkspaceFiles(string baseDirectory)
    {
        var folder = WorkspacePath(baseDirectory);
        ValidateAncestors(folder);
        // Directories are filtered out by File.Exists, so only files are returned.
        return Directory.Exists(folder)
            ? EnumerateWorkspace(folder).Where(File.Exists).ToArray()
            : [];
    }

    private static string WorkspacePath(string baseDirectory) =>
        Path.GetFullPath(Path.Combine(baseDirectory, "C-Apps-Data"));

    private static string QuarantinePath(string baseDirectory, Guid id) =>
        Path.GetFullPath(Path.Combine(baseDirectory, $"C-Apps-Data.deleting-{id:N}"));

    private static void ValidateAncestors(string folder)
    {
        // Walks every ancestor up to the root, since a linked parent would redirect the whole
        // tree.
        for (var directory = new DirectoryInfo(folder); directory is not null; directory = directory.Parent)
            SafePath.RejectReparsePoint(directory.FullName);
    }

    private static void DeleteValidatedTree(string folder)
    {
        // Detect links before touching any descendant. Disk,
        // metadata, and platform failures remain exceptional and propagate.
        foreach (var path in EnumerateWorkspace(folder))
        {
            SafePath.RejectReparsePoint(path);
            var attributes = File.GetAttributes(path);
            // Read-only files are cleared because a recursive Directory.Delete fails on them.
            if ((attributes & FileAttributes.ReadOnly) != 0
                && (attributes & FileAttributes.Directory) == 0)
                File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
        }
        Directory.Delete(folder, recursive: true);
    }

    /// <summary>
    /// Iterative depth-first walk that checks each folder and entry for reparse points; it returns
    /// files and directories, each parent before its children.
    /// </summary>
    private static List<string> EnumerateWorkspace(string root)
    {
        var paths = new List<string>();
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.TryPop(out var folder))
        {
            SafePath.RejectReparsePoint(folder);
            foreach (var path in Directory.EnumerateFileSystemEntries(folder))
            {
                SafePath.RejectReparsePoint(path);
                paths.Add(path);
                if (Directory.Exists(path))
                    pending.Push(path);
            }
        }
        return paths;
    }
}
