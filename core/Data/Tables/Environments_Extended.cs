/*
 * Describes an environment with an optional parent, display order, active flag and server count.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class Environments_Extended
    {
        public int Environment_Id { get; set; }
        public string Environment_Name { get; set; }
        /// <summary>
        /// Nullable, so an environment can have no parent.
        /// </summary>
        public int? Parent_Environment_Id { get; set; }
        public string Parent_Environment_Name { get; set; }
        public int? Display_Order { get; set; }
        public bool Active_Indicator { get; set; }
        public int Servers_Count { get; set; }
    }
}
