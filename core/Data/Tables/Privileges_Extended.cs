/*
 * Describes a privilege that grants a role to a principal of a user directory, optionally scoped
 * to an application group, an application and an environment, with each name beside its id.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class Privileges_Extended
    {
        public int Privilege_Id { get; set; }
        public int UserDirectory_Id { get; set; }
        public string Principal_Name { get; set; }
        public string PrincipalType_Code { get; set; }
        public int Role_Id { get; set; }
        public string Role_Name { get; set; }
        public int? ApplicationGroup_Id { get; set; }
        public string ApplicationGroup_Name { get; set; }
        public int? Application_Id { get; set; }
        public string Application_Name { get; set; }
        public int? Environment_Id { get; set; }
        public string Environment_Name { get; set; }
        public string PrivilegeType_Code { get; set; }
    }
}
