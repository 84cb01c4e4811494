/*
 * Describes an application's configuration file, optionally under a deployable, with its path,
 * description and active flag, and a summary of its latest deployment and version.
 */
using System;
namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class ConfigurationFiles_Extended
    {
        public int ConfigurationFile_Id { get; set; }
        public int Application_Id { get; set; }
        public string Application_Name { get; set; }
        public int? Deployable_Id { get; set; }
        public string Deployable_Name { get; set; }
        public string ConfigurationFile_Name { get; set; }
        public string FilePath_Text { get; set; }
        public string Description_Text { get; set; }
        public bool Active_Indicator { get; set; }
        /// <summary>
        /// The latest deployment and version fields are nullable, so a file can have neither yet.
        /// </summary>
        public DateTime? LatestDeployment_DeployedOn_Date { get; set; }
        public string LatestDeployment_Server_Name { get; set; }
        public int? LatestVersion_Version_Number { get; set; }
    }
}
