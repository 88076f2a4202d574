// Stand-in for SharpSevenZip's event arguments on non-Windows builds; only the members that
// CloudApps.Core reads or sets.
namespace SharpSevenZip.EventArguments;

/// <summary>Lets a handler stop the extraction before the entry at hand is written.</summary>
public sealed class FileEventArgs : EventArgs
{
    public bool Cancel { get; set; }
}

public sealed class ProgressEventArgs(byte percentDone) : EventArgs
{
    public byte PercentDone { get; } = percentDone;
}
