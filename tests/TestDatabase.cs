using System;
using System.IO;
using Npgsql;
using Xunit;

// Tests share the console, the database and the stand-ins' record folders: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Privobex.BuildMaster.Tests
{
    /// <summary>
    /// A database of the tests' own, made new once a run, and the configuration file that points at it.
    /// Every test class that reaches the database is in the "Database" collection.
    /// </summary>
    public sealed class TestDatabase
    {
        /// <summary>buildmaster_tests, or the name BUILDMASTER_TESTS_DB gives (for several checkouts tested at once).</summary>
        public static readonly string Name = Environment.GetEnvironmentVariable("BUILDMASTER_TESTS_DB") ?? "buildmaster_tests";
        private static readonly object initLock = new object();
        private static bool created;

        public TestDatabase()
        {
            lock (initLock)
            {
                if (created)
                    return;

                var admin = "Host=localhost;Username=buildmaster;Password=buildmaster;Database=postgres;Pooling=false";
                using (var conn = new NpgsqlConnection(admin))
                {
                    conn.Open();
                    new NpgsqlCommand($"DROP DATABASE IF EXISTS {Name} WITH (FORCE)", conn).ExecuteNonQuery();
                    new NpgsqlCommand($"CREATE DATABASE {Name}", conn).ExecuteNonQuery();
                }

                var configPath = Path.Combine(Path.GetTempPath(), Name + ".config");
                File.WriteAllText(configPath,
                    "<BuildMasterConfig>" +
                    $"<ConnectionString>Host=localhost;Database={Name};Username=buildmaster;Password=buildmaster</ConnectionString>" +
                    "<WebServer Enabled=\"true\" Urls=\"http://localhost:8622/\" />" +
                    $"<Messenger Endpoint=\"tcp://127.0.0.1:{4243 + Math.Abs(Name.GetHashCode() % 1000)}\" Key=\"tests\" />" +
                    "</BuildMasterConfig>");
                Environment.SetEnvironmentVariable(SharedConfig.PathVariable, configPath);
                SharedConfig.Reload();
                BuildMasterConfig.InvalidateCache();
                created = true;
            }
        }
    }

    [CollectionDefinition("Database")]
    public sealed class DatabaseCollection : ICollectionFixture<TestDatabase>
    {
    }
}
