/*
 * Reads, lists and deletes webhooks, returning each row with the name of its application when it
 * has one. Static DB methods forward to Context.Default, which runs the PostgreSQL queries.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data
{
    partial class DB
    {
        public static Webhooks_Extended Webhooks_GetWebhook(int? Webhook_Id, string Webhook_Name) => Context.Default.Webhooks_GetWebhook(Webhook_Id, Webhook_Name);
        public static Task<Webhooks_Extended> Webhooks_GetWebhookAsync(int? Webhook_Id, string Webhook_Name) => Context.Default.Webhooks_GetWebhookAsync(Webhook_Id, Webhook_Name);
        public static Task Webhooks_DeleteWebhookAsync(int Webhook_Id) => Context.Default.Webhooks_DeleteWebhookAsync(Webhook_Id);
        public static Task<List<Webhooks_Extended>> Webhooks_GetWebhooksAsync() => Context.Default.Webhooks_GetWebhooksAsync();

        partial class Context
        {
            /// <summary>
            /// When an id is given it decides alone and the name is ignored; only a null id makes
            /// the name count, matched in any case. The ::INT casts give a null id a type. With
            /// both null the name comparison is null, so no row matches.
            /// </summary>
            private const string GetWebhookSql = @"SELECT w.*, a.Application_Name
  FROM Webhooks w
  LEFT JOIN Applications a ON a.Application_Id = w.Application_Id
 WHERE (@Webhook_Id::INT IS NOT NULL AND w.Webhook_Id = @Webhook_Id) OR (@Webhook_Id::INT IS NULL AND lower(w.Webhook_Name) = lower(@Webhook_Name))";

            /// <summary>The webhook with this id or, when no id is given, this name (any case).</summary>
            public Webhooks_Extended Webhooks_GetWebhook(int? Webhook_Id, string Webhook_Name) => this.QueryFirst<Webhooks_Extended>(GetWebhookSql, new { Webhook_Id, Webhook_Name });
            public Task<Webhooks_Extended> Webhooks_GetWebhookAsync(int? Webhook_Id, string Webhook_Name) => this.QueryFirstAsync<Webhooks_Extended>(GetWebhookSql, new { Webhook_Id, Webhook_Name });
            /// <summary>
            /// The left join keeps webhooks with no application; results are sorted by name.
            /// </summary>
            public Task<List<Webhooks_Extended>> Webhooks_GetWebhooksAsync() => this.QueryAsync<Webhooks_Extended>(
                "SELECT w.*, a.Application_Name FROM Webhooks w LEFT JOIN Applications a ON a.Application_Id = w.Application_Id ORDER BY w.Webhook_Name");
            /// <summary>
            /// A missing id deletes nothing.
            /// </summary>
            public Task Webhooks_DeleteWebhookAsync(int Webhook_Id) => this.ExecuteAsync("DELETE FROM Webhooks WHERE Webhook_Id = @Webhook_Id", new { Webhook_Id });
        }
    }
}
