/*
 * Holds progress snapshots for transfers and gates cancellation so a download can only be
 * cancelled before its final stretch.
 */
using System.Net.Http;

namespace CloudApps.Core;

public sealed record TransferState(
    string Text,
    int? Percent = null,
    long Bytes = 0,
    long Total = 0,
    double BytesPerSecond = 0);

public sealed class DownloadControl
{
    private bool available;
    private readonly object gate = new();

    internal void ReportBytes(long received, long size)
    {
        // Cancelling stays possible until the last twentieth, e.g. size 1000 allows it below 950
        // bytes; size 0 never does.
        lock (gate)
            available = received < size - size / 20;
    }

    internal void Finish()
    {
        lock (gate)
            available = false;
    }

    public bool TryCancel(CancellationTokenSource operation)
    {
        lock (gate)
        {
            if (!available)
                return false;
            available = false;
        }
        operation.Cancel();
        return true;
    }
}
