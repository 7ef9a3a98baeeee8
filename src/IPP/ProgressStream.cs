/*
 * Wraps a stream for reading and reports the bytes read so far with the inner stream's length;
 * writing and SetLength throw, while seeking and Position go to the inner stream.
 */
using System.Diagnostics;

namespace PrintServer.IPP;

/// <summary>
/// Reads through another stream and reports the bytes read and the stream's length, at most once
/// per interval (milliseconds) and once when the end is reached.
/// </summary>
public class ProgressStream(Stream inner, Action<long, long> progress, int interval) : Stream
{
    /// <summary>
    /// The timer starts at construction, so the first report comes only on a read made once the
    /// interval has passed.
    /// </summary>
    private readonly Stopwatch _sinceReport = Stopwatch.StartNew();
    private long _bytesRead;
    private bool _endReported;

    public override int Read(byte[] buffer, int offset, int count)
    {
        var read = inner.Read(buffer, offset, count);
        _bytesRead += read;
        // The first zero-byte read marks the end and reports once; later zero-byte reads report
        // nothing.
        if (read == 0 && !_endReported)
        {
            _endReported = true;
            progress(_bytesRead, inner.Length);
        }
        else if (read > 0 && _sinceReport.ElapsedMilliseconds >= interval)
        {
            // The timer restarts at each report, so with an interval of 500, reads within half a
            // second of the last report are not reported.
            _sinceReport.Restart();
            progress(_bytesRead, inner.Length);
        }
        return read;
    }

    public override bool CanRead => inner.CanRead;
    public override bool CanSeek => inner.CanSeek;
    public override bool CanWrite => false;
    public override long Length => inner.Length;

    public override long Position
    {
        get => inner.Position;
        set => inner.Position = value;
    }

    public override void Flush() => inner.Flush();
    public override long Seek(long offset, SeekOrigin origin) => inner.Seek(offset, origin);
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}
