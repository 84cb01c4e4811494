// Replacement for the outside Privobex.Web library: the response body of an API request; what is
// written goes to the response and (its first megabyte) to the request log.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.Web.Handlers.Api
{
    public sealed class LoggedResponseStream : Stream
    {
        private const int MaxLoggedBytes = 1024 * 1024;
        private readonly Stream inner;
        private readonly MemoryStream logged = new MemoryStream();

        public LoggedResponseStream(Stream inner) => this.inner = inner ?? throw new ArgumentNullException(nameof(inner));

        /// <summary>The bytes written so far (at most the first megabyte).</summary>
        public byte[] GetLoggedBytes() => this.logged.ToArray();

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override void Write(byte[] buffer, int offset, int count)
        {
            this.Log(buffer, offset, count);
            this.inner.Write(buffer, offset, count);
        }
        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            this.Log(buffer, offset, count);
            return this.inner.WriteAsync(buffer, offset, count, cancellationToken);
        }
        public override void Flush() => this.inner.Flush();
        public override Task FlushAsync(CancellationToken cancellationToken) => this.inner.FlushAsync(cancellationToken);
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                this.inner.Flush();
            base.Dispose(disposing);
        }

        private void Log(byte[] buffer, int offset, int count)
        {
            int room = MaxLoggedBytes - (int)this.logged.Length;
            if (room > 0)
                this.logged.Write(buffer, offset, Math.Min(room, count));
        }
    }
}
