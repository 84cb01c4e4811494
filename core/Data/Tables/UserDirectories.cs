/*
 * Holds a user directory's id, name and configuration text.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class UserDirectories
    {
        public int UserDirectory_Id { get; set; }
        public string UserDirectory_Name { get; set; }
        public string UserDirectory_Configuration { get; set; }
    }
}
