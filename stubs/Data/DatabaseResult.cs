// Replacement for the outside Privobex.Data library: the rows a stored procedure returned, read
// once; disposing it (or reading to the end through StrongDataReader) closes its connection.
using System;
using System.Data;

namespace Privobex.Data
{
    public sealed class DatabaseResult : IDisposable
    {
        public DatabaseResult(IDataReader reader) => this.Reader = reader ?? throw new ArgumentNullException(nameof(reader));

        public IDataReader Reader { get; }

        public void Dispose() => this.Reader.Dispose();
    }
}
