/*
 * Wraps a readable stream and passes the byte count of each read to a callback, so a caller can
 * total the bytes as they are consumed. The wrapper is read-only and forward-only: length,
 * position, seek, set-length, write and flush all throw NotSupportedException. Disposing the
 * wrapper also disposes the inner stream.
 */
namespace SiteChecker;

/// <summary>Measures actual received/read bytes outside SocketsHttpHandler/proxy/TLS internals.</summary>
public sealed class CountingStream(Stream inner, Action<int> counted) : Stream
{
    public override bool CanRead => true; public override bool CanSeek => false; public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException(); public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    /// <summary>
    /// The callback also receives 0 when the inner stream reports end of data, because n is passed
    /// on without a check.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count) { var n = inner.Read(buffer, offset, count); counted(n); return n; }
    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) { var n = await inner.ReadAsync(buffer, cancellationToken); counted(n); return n; }
    /// <summary>
    /// The array overload forwards to the Memory overload, so each read is counted once.
    /// </summary>
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => ReadAsync(buffer.AsMemory(offset,count), cancellationToken).AsTask();
    protected override void Dispose(bool disposing) { if (disposing) inner.Dispose(); base.Dispose(disposing); }
    public override void Flush() => throw new NotSupportedException(); public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException(); public override void SetLength(long value) => throw new NotSupportedException(); public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}
