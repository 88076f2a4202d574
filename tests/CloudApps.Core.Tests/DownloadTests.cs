/*
 * Checks Installer.DownloadFileAsync, which fetches installers and plain files into the Downloads
 * folder of the workspace, and the static helpers that list, delete and quarantine that workspace.
 * Both classes inherit Workspace, so each runs in a fresh temporary root and builds the installer
 * over a recording Handler. The tests assert the returned path or message, what is left on disk,
 * and how many requests reached the handler.
 */
using System.Net;

namespace CloudApps.Core.Tests;

public class DownloadTests : Workspace
{
    /// <summary>
    /// The content does not matter here; only its length is compared with the entry's Size.
    /// </summary>
    private static readonly byte[] Setup = "MZ tiny installer"u8.ToArray();

    [Fact]
    public async Task DownloadsAnInstallerIntoTheCacheOnce()
    {
        var handler = Handler.Files(new() { ["Setup.exe"] = Setup });
        var installer = NewInstaller(handler);
        var app = App("Setup.exe", Setup.Length, "installer");

        var path = await installer.DownloadFileAsync(app, Session(), Quiet, default);

        // A file lands at C-Apps-Data/Downloads/<cache key>/<archive name> under the base
        // directory.
        Assert.Equal(Path.Combine(Root, "C-Apps-Data", "Downloads", app.CacheKey, "Setup.exe"), path);
        Assert.Equal(Setup, File.ReadAllBytes(path));
        // The second call passes links that have already expired, yet it still gets the path and
        // sends no second request. A file already in the cache is reused without needing a valid
        // link.
        Assert.Equal(path, await installer.DownloadFileAsync(app, Session(linkHours: -1), Quiet, default));
        Assert.Single(handler.Requests);
    }

    /// <summary>
    /// An entry with no package type is an archive, which is refused here because it belongs to
    /// PrepareAsync. The other rows pair an installer or a file with an action or an extension that
    /// does not fit it.
    /// </summary>
    public static TheoryData<AppEntry, string> Refused => new()
    {
        { App("Tools.7z", 10), "This download entry is invalid." },
        { App("Setup.exe", 10, "installer", "run"), "The package and its action are incompatible." },
        { App("Setup.zip", 10, "installer"), "The package and its action are incompatible." },
        { App("data.bin", 10, "file", "install"), "The package and its action are incompatible." },
    };

    [Theory]
    [MemberData(nameof(Refused))]
    public async Task ArchivesAndMismatchedActionsAreRefused(AppEntry app, string message)
    {
        var handler = Handler.Files([]);
        var installer = NewInstaller(handler);

        var error = await Assert.ThrowsAsync<CloudAppsException>(
            () => installer.DownloadFileAsync(app, Session(), Quiet, default));

        Assert.Equal(message, error.Message);
        // Every refusal happens before any request is sent.
        Assert.Empty(handler.Requests);
    }

    /// <summary>
    /// A size error of plus or minus one makes the received length differ from the catalog size.
    /// The 403 and 500 rows fail on the status instead.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Forbidden, 0, "The download link was rejected. Sign in again.")]
    [InlineData(HttpStatusCode.InternalServerError, 0, "Download failed (HTTP 500).")]
    [InlineData(HttpStatusCode.OK, 1, "The download size has changed. Sign in again.")]
    [InlineData(HttpStatusCode.OK, -1, "The download size has changed. Sign in again.")]
    public async Task HttpFailuresLeaveNothingBehind(HttpStatusCode status, int sizeError, string message)
    {
        var handler = new Handler(_ => new HttpResponseMessage(status) { Content = new ByteArrayContent(Setup) });
        var installer = NewInstaller(handler);
        var app = App("Setup.exe", Setup.Length + sizeError, "installer");

        var error = await Assert.ThrowsAsync<CloudAppsException>(
            () => installer.DownloadFileAsync(app, Session(), Quiet, default));

        Assert.Equal(message, error.Message);
        // GetWorkspaceFiles of the root is empty, so a failed download leaves no partial file
        // anywhere in the workspace.
        Assert.Empty(Installer.GetWorkspaceFiles(Root));
    }
}

public class WorkspaceTests : Workspace
{
    private string Seed()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Root, "C-Apps-Data", "apps", "Tools")).FullName;
        var file = Path.Combine(folder, "Tools.exe");
        File.WriteAllText(file, "MZ");
        // The read-only flag makes sure deletion still works on such files; Workspace.Dispose
        // clears the attributes for the same reason.
        File.SetAttributes(file, FileAttributes.ReadOnly);
        return file;
    }

    [Fact]
    public void ListsThenDeletesTheWorkspace()
    {
        var file = Seed();

        Assert.Equal([file], Installer.GetWorkspaceFiles(Root));
        Installer.DeleteWorkspaceAt(Root);

        Assert.False(Directory.Exists(Path.Combine(Root, "C-Apps-Data")));
        Assert.Empty(Installer.GetWorkspaceFiles(Root));
    }

    [Fact]
    public void RefusesToDeleteThroughASymbolicLink()
    {
        var file = Seed();
        // The link points at a real file. Deletion must refuse and leave the target in place.
        File.CreateSymbolicLink(Path.Combine(Path.GetDirectoryName(file)!, "link"), file);

        var error = Assert.Throws<CloudAppsException>(() => Installer.DeleteWorkspaceAt(Root));

        Assert.Equal("A Windows file link was found in the working folder.", error.Message);
        Assert.True(File.Exists(file));
    }

    [Fact]
    public void QuarantinesThenDeletesTheWorkspace()
    {
        Seed();

        // Quarantine renames C-Apps-Data to C-Apps-Data.deleting-<id>, with the id in N format,
        // and returns the id. A second call returns null because nothing is left to move.
        var id = Installer.QuarantineWorkspaceAt(Root)!.Value;

        var moved = Path.Combine(Root, $"C-Apps-Data.deleting-{id:N}");
        Assert.True(File.Exists(Path.Combine(moved, "apps", "Tools", "Tools.exe")));
        Assert.Null(Installer.QuarantineWorkspaceAt(Root));
        Installer.DeleteQuarantinedWorkspaceAt(Root, id);
        Assert.False(Directory.Exists(moved));
    }
}
