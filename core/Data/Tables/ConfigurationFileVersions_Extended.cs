/*
 * Holds one stored version of a configuration file instance, including its full bytes, notes and
 * author, with the file's application, deployable, path, environment, template and transform
 * settings.
 */
using System;
namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class ConfigurationFileVersions_Extended
    {
        public int ConfigurationFile_Id { get; set; }
        public int Application_Id { get; set; }
        public int? ApplicationGroup_Id { get; set; }
        public int? Deployable_Id { get; set; }
        public string FilePath_Text { get; set; }
        public string Instance_Name { get; set; }
        public int? Environment_Id { get; set; }
        public string Environment_Name { get; set; }
        public int Version_Number { get; set; }
        /// <summary>
        /// The whole file content as raw bytes; nothing here decodes or checks it.
        /// </summary>
        public byte[] File_Bytes { get; set; }
        public string VersionNotes_Text { get; set; }
        public DateTime Version_CreatedOn_Date { get; set; }
        public string Version_CreatedBy_User_Name { get; set; }
        public bool Template_Indicator { get; set; }
        public string Template_Instance_Name { get; set; }
        public string TransformType_Code { get; set; }
    }
}
