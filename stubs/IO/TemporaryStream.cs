// Replacement for the outside Privobex library: a read/write stream over a temporary file that is
// deleted when the stream is closed.
using System.IO;

namespace Privobex.IO
{
    public sealed class TemporaryStream : Stream
    {
        private readonly FileStream inner = new FileStream(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose);

        /// <summary>A new temporary stream; this replacement always keeps the data in a temporary file, whatever <paramref name="memoryThreshold"/> is.</summary>
        public static TemporaryStream Create(long memoryThreshold) => new TemporaryStream();

        public override bool CanRead => true;
        public override bool CanSeek => true;
        public override bool CanWrite => true;
        public override long Length => this.inner.Length;
        public override long Position { get => this.inner.Position; set => this.inner.Position = value; }

        public override void Flush() => this.inner.Flush();
        public override int Read(byte[] buffer, int offset, int count) => this.inner.Read(buffer, offset, count);
        public override long Seek(long offset, SeekOrigin origin) => this.inner.Seek(offset, origin);
        public override void SetLength(long value) => this.inner.SetLength(value);
        public override void Write(byte[] buffer, int offset, int count) => this.inner.Write(buffer, offset, count);

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                this.inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
