/*
 * Holds a task's id and name, and whether it can be scoped to an application or to an environment.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class Tasks
    {
        public int Task_Id { get; set; }
        public string Task_Name { get; set; }
        public bool Application_Scopeable_Indicator { get; set; }
        public bool Environment_Scopeable_Indicator { get; set; }
    }
}
