using System.Diagnostics;

namespace BrareRix;

internal readonly record struct ProgressSnapshot(int FilesDone, int FilesTotal, long BytesDone, long BytesTotal, double BytesPerSec);

/// <summary>Progresso dos downloads paralelos; seguro entre as tarefas e o mostrador.</summary>
internal sealed class ProgressTracker
{
    private readonly int _filesTotal;
    private readonly long _bytesTotal;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private int _files;
    private long _bytes;

    public ProgressTracker(int filesTotal, long bytesTotal) { _filesTotal = filesTotal; _bytesTotal = bytesTotal; }

    public long Bytes => Interlocked.Read(ref _bytes);
    public void Add(long bytes) => Interlocked.Add(ref _bytes, bytes);
    public void FileDone() => Interlocked.Increment(ref _files);

    public ProgressSnapshot Snapshot()
    {
        var b = Bytes;
        var secs = _clock.Elapsed.TotalSeconds;
        return new ProgressSnapshot(Volatile.Read(ref _files), _filesTotal, b, _bytesTotal, secs > 0 ? b / secs : 0);
    }
}
