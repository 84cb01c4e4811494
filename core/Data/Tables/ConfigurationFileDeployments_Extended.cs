/*
 * Records one deployment of a configuration file instance: which version went where, when and by
 * whom, together with the file's name and path and the related release and build.
 */
using System;
namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class ConfigurationFileDeployments_Extended
    {
        public int ConfigurationFileDeployment_Id { get; set; }
        public int ConfigurationFile_Id { get; set; }
        public string ConfigurationFile_Name { get; set; }
        public string FilePath_Text { get; set; }
        public int Application_Id { get; set; }
        public string Instance_Name { get; set; }
        /// <summary>
        /// A required version number, naming which version of the file was deployed.
        /// </summary>
        public int Version_Number { get; set; }
        /// <summary>
        /// Server and environment are both nullable, so a row may name either, both or neither.
        /// </summary>
        public int? Server_Id { get; set; }
        public string Server_Name { get; set; }
        public int? Environment_Id { get; set; }
        public string Environment_Name { get; set; }
        public string DeployedTo_Path { get; set; }
        public DateTime DeployedOn_Date { get; set; }
        public string DeployedBy_User_Name { get; set; }
        /// <summary>
        /// The execution and release links are nullable, and Build_Number is a bare string with no
        /// build id beside it.
        /// </summary>
        public int? Execution_Id { get; set; }
        public int? Release_Id { get; set; }
        public string Release_Number { get; set; }
        public string Release_Name { get; set; }
        public string Build_Number { get; set; }
    }
}
