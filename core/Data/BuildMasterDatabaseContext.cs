using System;
using System.Data;
using System.Text.RegularExpressions;
using Npgsql;
using Privobex.Data;

namespace Privobex.BuildMaster.Data
{
    /// <summary>
    /// Calls the database's stored procedures (PostgreSQL functions returning rows) by name.
    /// </summary>
    public class BuildMasterDatabaseContext
    {
        private static readonly Regex ProcedureName = new Regex(@"^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.CultureInvariant);

        /// <param name="keepConnection">Not used: each call opens its own connection, closed with its result.</param>
        public BuildMasterDatabaseContext(bool keepConnection = false)
        {
        }

        /// <summary>
        /// The rows the stored procedure <paramref name="procedureName"/> returns (it takes no arguments).
        /// </summary>
        protected DatabaseResult Execute(string procedureName)
        {
            if (procedureName == null || !ProcedureName.IsMatch(procedureName))
                throw new ArgumentException("Invalid stored procedure name.", nameof(procedureName));

            var connection = DB.OpenConnection();
            try
            {
                var command = new NpgsqlCommand("SELECT * FROM " + procedureName + "()", connection);
                return new DatabaseResult(command.ExecuteReader(CommandBehavior.CloseConnection));
            }
            catch
            {
                connection.Dispose();
                throw;
            }
        }
    }
}
