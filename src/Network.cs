/*
 * Declares two message-only IOException subtypes and a stopwatch gate whose Due returns true at
 * most once per 100 ms.
 */
namespace RenlaZo;

using System.Diagnostics;
using System.IO;

internal sealed class TransientDownloadException : IOException
{
    public TransientDownloadException(string message) : base(message) { }
}

internal sealed class CorruptDownloadException : IOException
{
    public CorruptDownloadException(string message) : base(message) { }
}

// Throttles a callback to ~10 Hz.
internal sealed class ProgressThrottle
{
    private readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// Starting at -1000 makes the first call due: at 0 ms, 0 - (-1000) = 1000 is past the 100 ms
    /// gap.
    /// </summary>
    private long last = -1000;
    public bool Due()
    {
        long now = this.clock.ElapsedMilliseconds;
        if (now - this.last < 100)
        {
            return false;
        }

        this.last = now;
        return true;
    }
}
