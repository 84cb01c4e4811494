/*
 * Pairs a role with one task, carrying both their ids and names.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class RoleTasks_Extended
    {
        public int Role_Id { get; set; }
        public string Role_Name { get; set; }
        public int Task_Id { get; set; }
        public string Task_Name { get; set; }
    }
}
