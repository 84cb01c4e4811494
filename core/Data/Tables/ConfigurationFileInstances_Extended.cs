/*
 * Describes one named instance of a configuration file, optionally tied to an environment, with
 * its template and transform settings and its latest version.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class ConfigurationFileInstances_Extended
    {
        public int ConfigurationFile_Id { get; set; }
        public int Application_Id { get; set; }
        public string Instance_Name { get; set; }
        public int? Environment_Id { get; set; }
        public string Environment_Name { get; set; }
        public bool Active_Indicator { get; set; }
        public bool Template_Indicator { get; set; }
        public string Template_Instance_Name { get; set; }
        public string TransformType_Code { get; set; }
        public string EditorType_Code { get; set; }
        public int? Display_Sequence { get; set; }
        /// <summary>
        /// The latest version number and bytes are both nullable, and nothing here makes sure they
        /// are set together.
        /// </summary>
        public int? LatestVersion_Version_Number { get; set; }
        public byte[] LatestVersion_File_Bytes { get; set; }
    }
}
