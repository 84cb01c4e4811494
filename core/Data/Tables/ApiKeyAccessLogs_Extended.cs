/*
 * One logged request made with an API key, with the key's text joined in. Request and response
 * bodies are kept as raw bytes, and decoding them is left to the reader.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class ApiKeyAccessLogs_Extended
    {
        public int ApiKeyAccessLog_Id { get; set; }
        public int ApiKey_Id { get; set; }
        public string ApiKey_Text { get; set; }
        public System.DateTime Request_Date { get; set; }
        public string Request_Url { get; set; }
        public string Request_Method { get; set; }
        public string Request_Ip_Address { get; set; }
        public int? Response_StatusCode { get; set; }
        public byte[] Request_Body { get; set; }
        public byte[] Response_Body { get; set; }
    }
}
