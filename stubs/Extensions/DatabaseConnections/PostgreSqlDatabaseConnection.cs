// Replacement for the outside PostgreSQL database extension: a PostgreSQL database reached through
// Npgsql with the connection's connection string (PostgreSQL runs on this machine).
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Npgsql;
using Privobex.Extensibility.DatabaseConnections;

namespace Privobex.Extensions.DatabaseConnections
{
    [DisplayName("PostgreSQL")]
    [Description("A PostgreSQL database, reached with an Npgsql connection string such as Host=localhost;Database=db;Username=user;Password=pass.")]
    public sealed class PostgreSqlDatabaseConnection : DatabaseConnection
    {
        public override async Task ExecuteQueryAsync(string query, CancellationToken cancellationToken)
        {
            using (var connection = new NpgsqlConnection(this.ConnectionString))
            {
                await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                using (var command = new NpgsqlCommand(query, connection))
                {
                    await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }
    }
}
