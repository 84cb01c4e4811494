/*
 * Holds the version number, creation date, author and notes of a configuration file version,
 * without its bytes or instance.
 */
using System;
namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class ConfigurationFileVersions_Combined
    {
        public int ConfigurationFile_Id { get; set; }
        public int Version_Number { get; set; }
        public DateTime Version_CreatedOn_Date { get; set; }
        public string Version_CreatedBy_User_Name { get; set; }
        public string VersionNotes_Text { get; set; }
    }
}
