/*
 * One application group, carrying its parent's id and name in the same row; both may be null.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class ApplicationGroups
    {
        public int ApplicationGroup_Id { get; set; }
        public string ApplicationGroup_Name { get; set; }
        public string ApplicationGroup_Description { get; set; }
        public int? Parent_ApplicationGroup_Id { get; set; }
        public string Parent_ApplicationGroup_Name { get; set; }
    }
}
