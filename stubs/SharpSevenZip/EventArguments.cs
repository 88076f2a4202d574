// Stand-in for SharpSevenZip's event arguments on non-Windows builds; only the members that
// CloudApps.Core reads or sets.
namespace SharpSevenZip.EventArguments;

public sealed class FileInfoEventArgs(ArchiveFileInfo fileInfo) : EventArgs
{
    public ArchiveFileInfo FileInfo { get; } = fileInfo;

    public bool Cancel { get; set; }
}

public sealed class FileOverwriteEventArgs(string fileName) : EventArgs
{
    public string FileName { get; } = fileName;

    public bool Cancel { get; set; }
}

public sealed class ProgressEventArgs(byte percentDone) : EventArgs
{
    public byte PercentDone { get; } = percentDone;
}
