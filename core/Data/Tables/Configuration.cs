/*
 * Pairs a configuration key name with its value, both as strings.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class Configuration
    {
        public string Key_Name { get; set; }
        public string Value_Text { get; set; }
    }
}
