/*
 * Holds a role's id, name and description, and whether it can be scoped to an application or to an
 * environment.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class Roles
    {
        public int Role_Id { get; set; }
        public string Role_Name { get; set; }
        public string Role_Description { get; set; }
        public bool Application_Scopeable_Indicator { get; set; }
        public bool Environment_Scopeable_Indicator { get; set; }
    }
}
