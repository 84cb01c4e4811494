namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A privilege of a directory with one of the tasks its role holds.</summary>
    public sealed class PrivilegeTasks
    {
        public string Principal_Name { get; set; }
        public string PrincipalType_Code { get; set; }
        public int Task_Id { get; set; }
        public int? ApplicationGroup_Id { get; set; }
        public int? Application_Id { get; set; }
        public int? Environment_Id { get; set; }
        public string PrivilegeType_Code { get; set; }
    }
}
