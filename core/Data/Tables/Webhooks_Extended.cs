/*
 * Holds a webhook's id, name and configuration, with the application it belongs to, if any.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class Webhooks_Extended
    {
        public int Webhook_Id { get; set; }
        public string Webhook_Name { get; set; }
        public int? Application_Id { get; set; }
        public string Application_Name { get; set; }
        public string Webhook_Configuration { get; set; }
    }
}
