using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Npgsql;

namespace Privobex.BuildMaster.Data
{
    /// <summary>
    /// The database's procedures. Each area has its own file (DB.Users.cs, ...): a procedure is written
    /// once as a method of <see cref="Context"/>, and the static form is a one-line call of it.
    /// </summary>
    public static partial class DB
    {
        private static readonly object schemaLock = new object();
        private static string checkedConnectionString;

        /// <summary>
        /// Row sets of the procedures that return more than one; one class a procedure.
        /// </summary>
        public static partial class Outputs
        {
        }

        /// <summary>
        /// Opens a connection and, on the first one to a database, applies the schema when its tables
        /// are missing.
        /// </summary>
        internal static NpgsqlConnection OpenConnection()
        {
            SharedConfig.Initialize();
            // TLS only where the connection string requires it: Mono's TLS hangs or crashes the process
            // when the web application's domain unloads (a restart) with such a connection in it.
            var builder = new NpgsqlConnectionStringBuilder(SharedConfig.ConnectionString);
            if (builder.SslMode == SslMode.Prefer)
                builder.SslMode = SslMode.Disable;
            var conn = new NpgsqlConnection(builder.ConnectionString);
            conn.Open();
            if (checkedConnectionString != SharedConfig.ConnectionString)
            {
                lock (schemaLock)
                {
                    if (checkedConnectionString != SharedConfig.ConnectionString)
                    {
                        EnsureSchema(conn);
                        checkedConnectionString = SharedConfig.ConnectionString;
                    }
                }
            }
            return conn;
        }

        /// <summary>
        /// Runs each embedded schema script (Data/Schema/*.sql, in name order) that the database's
        /// SchemaScripts table does not list yet.
        /// </summary>
        private static void EnsureSchema(NpgsqlConnection conn)
        {
            conn.Execute("CREATE TABLE IF NOT EXISTS SchemaScripts (Script_Name TEXT PRIMARY KEY)");
            var applied = new HashSet<string>(conn.Query<string>("SELECT Script_Name FROM SchemaScripts"));
            var asm = typeof(DB).Assembly;
            foreach (var name in asm.GetManifestResourceNames().Where(n => n.EndsWith(".sql") && !applied.Contains(n)).OrderBy(n => n, StringComparer.Ordinal))
            {
                using (var reader = new StreamReader(asm.GetManifestResourceStream(name)))
                using (var tran = conn.BeginTransaction())
                {
                    conn.Execute(reader.ReadToEnd(), transaction: tran);
                    conn.Execute("INSERT INTO SchemaScripts (Script_Name) VALUES (@name)", new { name }, tran);
                    tran.Commit();
                }
            }
        }

        /// <summary>
        /// A unit of work: one connection, opened on first use, and an optional transaction.
        /// <see cref="Default"/> opens a connection for each call instead.
        /// </summary>
        public sealed partial class Context : IDisposable
        {
            private readonly bool perCall;
            private NpgsqlConnection connection;
            private NpgsqlTransaction transaction;

            public Context()
                : this(false)
            {
            }
            public Context(bool openTransaction)
            {
                if (openTransaction)
                    this.BeginTransaction();
            }
            private Context(bool perCall, bool unused)
            {
                this.perCall = perCall;
            }

            public static Context Default { get; } = new Context(true, false);

            /// <summary>The command timeout in seconds (null: the provider's default).</summary>
            public int? Timeout { get; set; }

            public void BeginTransaction()
            {
                if (this.perCall)
                    throw new InvalidOperationException("The default context has no transaction.");
                this.transaction = this.GetConnection().BeginTransaction();
            }
            public void CommitTransaction()
            {
                this.transaction?.Commit();
                this.transaction = null;
            }
            public void RollbackTransaction()
            {
                this.transaction?.Rollback();
                this.transaction = null;
            }

            private NpgsqlConnection GetConnection() => this.connection ?? (this.connection = OpenConnection());

            private T Run<T>(Func<IDbConnection, IDbTransaction, T> action)
            {
                if (!this.perCall)
                    return action(this.GetConnection(), this.transaction);

                using (var conn = OpenConnection())
                    return action(conn, null);
            }
            private async Task<T> RunAsync<T>(Func<IDbConnection, IDbTransaction, Task<T>> action)
            {
                if (!this.perCall)
                    return await action(this.GetConnection(), this.transaction).ConfigureAwait(false);

                using (var conn = OpenConnection())
                    return await action(conn, null).ConfigureAwait(false);
            }

            /// <summary>Rows of <paramref name="sql"/>, columns bound to properties by name (any case).</summary>
            internal List<T> Query<T>(string sql, object args = null) => this.Run((c, t) => c.Query<T>(sql, args, t, commandTimeout: this.Timeout).AsList());
            internal Task<List<T>> QueryAsync<T>(string sql, object args = null) => this.RunAsync(async (c, t) => (await c.QueryAsync<T>(sql, args, t, this.Timeout).ConfigureAwait(false)).AsList());
            internal T QueryFirst<T>(string sql, object args = null) => this.Run((c, t) => c.QueryFirstOrDefault<T>(sql, args, t, this.Timeout));
            internal Task<T> QueryFirstAsync<T>(string sql, object args = null) => this.RunAsync((c, t) => c.QueryFirstOrDefaultAsync<T>(sql, args, t, this.Timeout));
            internal T Scalar<T>(string sql, object args = null) => this.Run((c, t) => c.ExecuteScalar<T>(sql, args, t, this.Timeout));
            internal Task<T> ScalarAsync<T>(string sql, object args = null) => this.RunAsync((c, t) => c.ExecuteScalarAsync<T>(sql, args, t, this.Timeout));
            internal int Execute(string sql, object args = null) => this.Run((c, t) => c.Execute(sql, args, t, this.Timeout));
            internal Task<int> ExecuteAsync(string sql, object args = null) => this.RunAsync((c, t) => c.ExecuteAsync(sql, args, t, this.Timeout));
            /// <summary>Several result sets, read in order by <paramref name="read"/>.</summary>
            internal T QueryMultiple<T>(string sql, object args, Func<SqlMapper.GridReader, T> read) => this.Run((c, t) => { using (var grid = c.QueryMultiple(sql, args, t, this.Timeout)) return read(grid); });

            public void Dispose()
            {
                if (this.perCall)
                    return;
                this.transaction?.Dispose();
                this.transaction = null;
                this.connection?.Dispose();
                this.connection = null;
            }
        }
    }
}
