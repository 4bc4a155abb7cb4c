using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Archive.Recovery.Core.Utilities
{
    /// <summary>
    /// Reads at most a given number of bytes from the inner stream's current position; disposing it
    /// disposes the inner stream.
    /// </summary>
    public sealed class LimitedStream : Stream
    {
        private readonly Stream _inner;
        private long _remaining;
        private readonly long _length;

        public LimitedStream(Stream inner, long length)
        {
            _inner = inner;
            _length = Math.Max(0, length);
            _remaining = _length;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => _length;

        public override long Position
        {
            get => _length - _remaining;
            set => throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (_remaining <= 0) return 0;
            var n = _inner.Read(buffer, offset, (int)Math.Min(count, _remaining));
            _remaining -= n;
            return n;
        }

        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct)
        {
            if (_remaining <= 0) return 0;
            var n = await _inner.ReadAsync(buffer, offset, (int)Math.Min(count, _remaining), ct).ConfigureAwait(false);
            _remaining -= n;
            return n;
        }

        public override void Flush() { }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
