using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.Agents.Connections
{
    /// <summary>
    /// Buffers reads and writes separately over one duplex stream, so a read loop and a writer
    /// can use it at the same time.
    /// </summary>
    internal sealed class DualBufferedStream : Stream
    {
        private readonly Stream inner;
        private readonly BufferedStream reader;
        private readonly BufferedStream writer;

        public DualBufferedStream(Stream inner)
        {
            this.inner = inner;
            this.reader = new BufferedStream(inner);
            this.writer = new BufferedStream(inner);
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override int Read(byte[] buffer, int offset, int count) => this.reader.Read(buffer, offset, count);
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => this.reader.ReadAsync(buffer, offset, count, cancellationToken);
        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) => this.reader.ReadAsync(buffer, cancellationToken);
        public override void Write(byte[] buffer, int offset, int count) => this.writer.Write(buffer, offset, count);
        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => this.writer.WriteAsync(buffer, offset, count, cancellationToken);
        public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default) => this.writer.WriteAsync(buffer, cancellationToken);
        public override void Flush() => this.writer.Flush();
        public override Task FlushAsync(CancellationToken cancellationToken) => this.writer.FlushAsync(cancellationToken);
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                this.inner.Dispose();

            base.Dispose(disposing);
        }
    }
}
