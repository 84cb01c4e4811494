/*
 * Holds a setup template's name, configuration text and whether it is active.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class SetupTemplates
    {
        public string SetupTemplate_Name { get; set; }
        public string SetupTemplate_Configuration { get; set; }
        public bool Active_Indicator { get; set; }
    }
}
