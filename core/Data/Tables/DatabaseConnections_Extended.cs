/*
 * Describes a named database connection with its configuration text, an optional application,
 * environment and execution server, and an environment restriction flag.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class DatabaseConnections_Extended
    {
        public int DatabaseConnection_Id { get; set; }
        public string DatabaseConnection_Name { get; set; }
        public string DatabaseConnection_Description { get; set; }
        public string DatabaseConnection_Configuration { get; set; }
        public int? Application_Id { get; set; }
        public string Application_Name { get; set; }
        public int? Environment_Id { get; set; }
        public string Environment_Name { get; set; }
        /// <summary>
        /// The execution server is nullable, and its name sits beside the id.
        /// </summary>
        public int? ExecuteOn_Server_Id { get; set; }
        public string ExecuteOn_Server_Name { get; set; }
        public bool RestrictEnvironment_Indicator { get; set; }
    }
}
