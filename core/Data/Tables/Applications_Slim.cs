/*
 * A lighter application row: the id, name, group and active flag that Applications_Extended also
 * carries.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class Applications_Slim
    {
        public int Application_Id { get; set; }
        public string Application_Name { get; set; }
        public int? ApplicationGroup_Id { get; set; }
        public string ApplicationGroup_Name { get; set; }
        public bool Active_Indicator { get; set; }
    }
}
