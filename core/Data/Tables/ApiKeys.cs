/*
 * One API key row as Dapper fills it, with its configuration held as plain text.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class ApiKeys
    {
        public int ApiKey_Id { get; set; }
        public string ApiKey_Text { get; set; }
        public string ApiKey_Description { get; set; }
        public string ApiKey_Configuration { get; set; }
    }
}
