namespace WaveSmith.Desktop;

/// <summary>
/// The right to run the managed yt-dlp: holds the tools folder's gate and a read handle on the
/// executable, so the updater cannot swap it while it runs. Dispose gives both back, once.
/// </summary>
internal sealed class YtDlpExecutionLease(string executable, FileStream file, SemaphoreSlim gate) : IDisposable
{
    private int _disposed;

    public string Executable { get; } = executable;

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        file.Dispose();
        gate.Release();
    }
}
