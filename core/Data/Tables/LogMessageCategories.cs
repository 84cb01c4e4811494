/*
 * Holds a single log message category name string.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class LogMessageCategories
    {
        public string Category_Name { get; set; }
    }
}
