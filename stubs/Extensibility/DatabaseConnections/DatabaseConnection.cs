// Replacement for the outside Privobex.Extensibility library: the base class of database providers; a
// connection is a provider with its connection string.
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.Extensibility.DatabaseConnections
{
    public abstract class DatabaseConnection
    {
        public string ConnectionString { get; set; }

        /// <summary>Runs the query (a change script: one or more statements) against the database; throws the database's error.</summary>
        public abstract Task ExecuteQueryAsync(string query, CancellationToken cancellationToken);
    }
}
