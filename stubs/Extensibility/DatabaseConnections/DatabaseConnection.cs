// Replacement for the outside Privobex.Extensibility library: the base class of database providers; a
// connection is a provider with its connection string.
namespace Privobex.Extensibility.DatabaseConnections
{
    public abstract class DatabaseConnection
    {
        public string ConnectionString { get; set; }
    }
}
