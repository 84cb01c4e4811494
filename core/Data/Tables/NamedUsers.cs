/*
 * Holds a user name with the nullable date it was last accessed.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class NamedUsers
    {
        public string User_Name { get; set; }
        public System.DateTime? LastAccessed_Date { get; set; }
    }
}
