/*
 * Checks Installer.PrepareAsync and NativeArchiveExtractor. PrepareAsync downloads an archive,
 * extracts it into C-Apps-Data/apps/<name> and marks that folder ready. Zip builds archives in
 * memory, Serve puts one on a recording Handler, and AppFolder gives the folder each app is
 * expected in. The tests follow an app through preparation and reuse, a wrong archive password,
 * refused archive contents, expired sessions and links, and cancellation through DownloadControl.
 */
using System.IO.Compression;

namespace CloudApps.Core.Tests;

public class PrepareTests : Workspace
{
    /// <summary>Stored entries of random bytes; names ending in / are folders.</summary>
    private static byte[] Zip(string[] names, int mode = 0, int size = 16)
    {
        using var memory = new MemoryStream();
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
            foreach (var name in names)
            {
                var entry = zip.CreateEntry(name, CompressionLevel.NoCompression);
                // A nonzero mode goes into the upper 16 bits of each entry's external attributes;
                // the refusal rows use it to mark an entry as a link.
                if (mode != 0)
                    entry.ExternalAttributes = mode << 16;
                // A name ending in / gets no data written, which makes it a folder entry.
                if (!name.EndsWith('/'))
                    using (var stream = entry.Open())
                        stream.Write(Random.Shared.GetItems<byte>(new byte[256], size));
            }
        return memory.ToArray();
    }

    private (Installer installer, Handler handler) Serve(string name, byte[] archive)
    {
        var handler = Handler.Files(new() { [name] = archive });
        return (NewInstaller(handler), handler);
    }

    private string AppFolder(string name) => Path.Combine(Root, "C-Apps-Data", "apps", name);

    [Fact]
    public async Task PreparesAPortableAppOnceThenReusesIt()
    {
        var zip = Zip(["Tools/Tools.exe", "Tools/readme.txt"]);
        var (installer, handler) = Serve("Tools.zip", zip);
        // The executable is named relative to the app folder, not to the archive's Tools folder.
        var app = App("Tools.zip", zip.Length, executable: "Tools.exe");

        var (folder, executable, installed) = await installer.PrepareAsync(app, Session(), Quiet, default);

        Assert.Equal((AppFolder("Tools"), Path.Combine(AppFolder("Tools"), "Tools.exe"), true),
            (folder, executable, installed));
        // The archive's single top folder Tools is folded away, so its files sit directly in the
        // app folder.
        Assert.False(Directory.Exists(Path.Combine(folder, "Tools")));
        // The ready marker holds the app id. The Temp folder the archive was downloaded into must
        // be empty afterwards.
        Assert.Equal(app.Id, File.ReadAllText(Path.Combine(folder, ".cloud-apps-ready")));
        Assert.Empty(Directory.GetFiles(Path.Combine(Root, "C-Apps-Data", "Temp")));
        // A second call reports installed as false and sends no request, because it reuses the
        // ready folder.
        Assert.Equal((folder, executable, false), await installer.PrepareAsync(app, Session(), Quiet, default));
        Assert.Single(handler.Requests);
    }

    [Fact]
    public async Task ExtractsAPasswordProtected7zOnlyWithTheRightPassword()
    {
        var archive = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", "Secret.7z"));
        var (installer, _) = Serve("Secret.7z", archive);
        var app = App("Secret.7z", archive.Length, executable: "Secret/Secret.exe");

        var error = await Assert.ThrowsAsync<CloudAppsException>(
            () => installer.PrepareAsync(app, Session(password: "wrong"), Quiet, default));
        // A wrong password makes extraction fail. The downloaded archive is kept in Temp and named
        // in the message, and no app folder is created.
        Assert.StartsWith("Could not extract the archive (", error.Message);
        Assert.EndsWith("Archive kept: C-Apps-Data\\Temp\\Secret.7z", error.Message);
        Assert.False(Directory.Exists(AppFolder("Secret")));

        var (folder, executable, _) = await installer.PrepareAsync(app, Session(), Quiet, default);
        // The executable was given as Secret/Secret.exe, but the result sits directly in the
        // folder, in line with the top folder being folded away.
        Assert.Equal(Path.Combine(folder, "Secret.exe"), executable);
        Assert.Equal("MZ secret tool\n", File.ReadAllText(executable!));
    }

    /// <summary>
    /// Each archive breaks one rule: a top-level entry named like the ready marker, a link entry,
    /// two names that differ only by case, and folders with no files.
    /// </summary>
    public static TheoryData<byte[], string> Refused => new()
    {
        { Zip(["Tools/Tools.exe", ".cloud-apps-ready"]), "A file in the archive uses a reserved name." },
        { Zip(["Tools/link"], mode: 0xA1FF), "The archive contains a Windows file link or symbolic link." },
        { Zip(["Tools/a.exe", "Tools/A.EXE"]), "The archive contains two files at the same path." },
        { Zip(["Tools/"]), "This archive contains no files to extract." },
    };

    [Theory]
    [MemberData(nameof(Refused))]
    public void TheExtractorRefusesBeforeWriting(byte[] zip, string message)
    {
        var archive = Path.Combine(Root, "Tools.zip");
        File.WriteAllBytes(archive, zip);
        var destination = Directory.CreateDirectory(Path.Combine(Root, "out")).FullName;

        var error = Assert.Throws<CloudAppsException>(
            () => new NativeArchiveExtractor().Extract(archive, destination, "", Quiet, default));

        Assert.Equal(message, error.Message);
        // The destination stays empty, so each of these checks is made before any entry is
        // written.
        Assert.Empty(Directory.GetFileSystemEntries(destination));
    }

    [Fact]
    public async Task ExpiredSessionsAndLinksAreRefusedButReadyAppsStillOpen()
    {
        var zip = Zip(["Tools/Tools.exe"]);
        var (installer, _) = Serve("Tools.zip", zip);
        var app = App("Tools.zip", zip.Length, executable: "Tools.exe");
        var expired = new Session { ArchivePassword = "P4ssw0rd", ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(-1) };

        var error = await Assert.ThrowsAsync<CloudAppsException>(
            () => installer.PrepareAsync(app, expired, Quiet, default));
        // An expired session is checked first; nothing is created, not even the data folder.
        Assert.Equal("Your session has expired. Sign in again.", error.Message);
        Assert.False(Directory.Exists(installer.DataFolder));

        error = await Assert.ThrowsAsync<CloudAppsException>(
            () => installer.PrepareAsync(app, Session(linkHours: -1), Quiet, default));
        // A valid session whose links have expired is refused while the app is not yet prepared.
        Assert.Equal("The download link has expired. Sign in again.", error.Message);

        var (folder, _, _) = await installer.PrepareAsync(app, Session(), Quiet, default);
        // Once the app is ready, the same expired links still open it without a download.
        var again = await installer.PrepareAsync(app, Session(linkHours: -1), Quiet, default);
        Assert.Equal((folder, false), (again.folder, again.installed));
    }

    [Fact]
    public async Task ADownloadCanBeCancelledOnlyBefore95Percent()
    {
        // The big archive is cancelled while it downloads; the small one is used to see a cancel
        // refused.
        var big = Zip(["Tools/Tools.exe", "Tools/data.bin"], size: 3 << 20);
        var small = Zip(["Small/Small.exe"]);
        var handler = Handler.Files(new() { ["Tools.zip"] = big, ["Small.zip"] = small });
        var installer = NewInstaller(handler);
        var control = new DownloadControl();
        using var operation = new CancellationTokenSource();
        var answers = new List<bool>();
        // On each report that carries bytes, the callback asks the control to cancel and records
        // the answer.
        var progress = new Sink(state => { if (state.Bytes > 0) answers.Add(control.TryCancel(operation)); });

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => installer.PrepareAsync(
            App("Tools.zip", big.Length), Session(), progress, operation.Token, control));
        Assert.False(Directory.Exists(AppFolder("Tools")));

        await installer.PrepareAsync(App("Small.zip", small.Length), Session(), progress, default, control);
        // Exactly two reports carried bytes. The first came during the big download, and its
        // cancel took effect. The second came during the small download, and its cancel was
        // refused, so that app was still prepared.
        Assert.Equal([true, false], answers);
        Assert.True(Directory.Exists(AppFolder("Small")));
    }
}
