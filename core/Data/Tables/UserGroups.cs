/*
 * Pairs a user name with a group name.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class UserGroups
    {
        public string User_Name { get; set; }
        public string Group_Name { get; set; }
    }
}
