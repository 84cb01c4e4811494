/*
 * Holds a single group name string and nothing else.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class Groups
    {
        public string Group_Name { get; set; }
    }
}
