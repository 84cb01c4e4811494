/*
 * Pairs a configuration file version, by file id and version number, with an instance name.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class ConfigurationFileVersions_ModifiedInstances
    {
        public int ConfigurationFile_Id { get; set; }
        public int Version_Number { get; set; }
        public string Instance_Name { get; set; }
    }
}
