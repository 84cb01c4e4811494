/*
 * A JSON endpoint for visual editing of action statements in the plan editor. With no "save" query
 * value, it reads a TsStatement from the body and returns the operation's editor view HTML plus
 * its DP context invocation. With "save" holding a qualified operation name, it reads that
 * operation's model from the body, builds an ActionStatement and returns it as a TsStatement. The
 * optional query arguments identify the plan, and the handler passes itself to OperationEditor as
 * the editor context.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.PlanEditor;
using Privobex.BuildMaster.Web.WebApplication.Controls.DP;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Variables;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Newtonsoft.Json;

namespace Privobex.BuildMaster.WebApplication.Pages.Plans.Editor
{
    [CanonicalUrl("/plans/editor/action-statement-editor")]
    internal sealed class ActionStatementEditorHandler : SimpleHandler, IOperationEditorContext
    {
        [QueryStringArgument(IsOptional = true)]
        public int? ApplicationId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? PlanId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public RaftItemType? PlanType { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? RaftId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string PlanName { get; set; }

        /// <summary>
        /// The editor context's project is the ApplicationId query argument.
        /// </summary>
        public int? ProjectId => this.ApplicationId;

        /// <summary>
        /// Keys use nameof of the properties, so InitializeArguments binds them back to the same
        /// properties.
        /// </summary>
        public static string BuildUrl(int? applicationId, int? planId, RaftItemType? planType, int? raftId, string planName)
        {
            return HttpArgumentProvider.BuildUrl<ActionStatementEditorHandler>(
                new KeyValuePair<string, object>(nameof(ApplicationId), applicationId),
                new KeyValuePair<string, object>(nameof(PlanId), planId),
                new KeyValuePair<string, object>(nameof(PlanType), planType),
                new KeyValuePair<string, object>(nameof(RaftId), raftId),
                new KeyValuePair<string, object>(nameof(PlanName), planName)
                );
        }

        private static ActionStatementEditor GetActionStatementEditor(TsStatement tsstatement, IOperationEditorContext editorContext)
        {
            var actionName = QualifiedName.Parse(tsstatement.ActionName);

            // Matched by exact, case-sensitive name; the result has a View but no Context.
            if (tsstatement.ActionName == "Execute-LegacyAction")
            {
                return new ActionStatementEditor()
                {
                    View = InfoBox.Error("Legacy Actions cannot be edited in Visual Mode.").ToString()
                };
            }

            // Null when no loaded extension provides an operation with that namespace and name.
            var operationType = ExtensionsManager.TryGetOperation(actionName.Namespace, actionName.Name);

            if (operationType == null)
            {
                return new ActionStatementEditor()
                {
                    View = InfoBox.Error("An operation named ", new B(tsstatement.ActionName), " could not be loaded.").ToString()
                };
            }

            var operationEditor = OperationEditor.FromOperationType(operationType, editorContext);

            // ToStatement must yield an ActionStatement here, otherwise the cast throws
            // InvalidCastException.
            var statement = (ActionStatement)tsstatement.ToStatement();

            // The view and the context are both built from the same statement.
            return new ActionStatementEditor()
            {
                View = operationEditor.CreateView(statement).ToString(),
                Context = operationEditor.CreateDpContextInvocation(statement)
            };
        }

        protected override void ProcessRequest(HttpContext context)
        {
            // Query arguments must be bound before this handler is used as the editor context.
            HttpArgumentProvider.InitializeArguments(this, context);

            var serializer = JsonSerializer.CreateDefault();
            var saveActionName = context.Request.QueryString["save"];

            context.Response.ContentType = "application/json";


            // A missing or empty "save" value selects load mode.
            if (string.IsNullOrEmpty(saveActionName))
            {
                var tsstatement = (TsStatement)serializer.Deserialize(new StreamReader(context.Request.InputStream), typeof(TsStatement));

                serializer.Serialize(context.Response.Output, GetActionStatementEditor(tsstatement, this));
            }
            else
            {
                var actionName = QualifiedName.Parse(saveActionName);
                var operationType = ExtensionsManager.TryGetOperation(actionName.Namespace, actionName.Name);
                // The editor's ModelType decides what type the request body is read as.
                var oe = OperationEditor.FromOperationType(operationType, this);

                var actual = serializer.Deserialize(new StreamReader(context.Request.InputStream), oe.ModelType);
                var statement = oe.CreateActionStatement(actionName, actual);

                // The saved statement goes back to the client in the same TsStatement form that
                // load mode accepts.
                serializer.Serialize(context.Response.Output, TsStatement.FromStatement(statement));
            }
        }

        /// <summary>
        /// The load-mode response: View is rendered HTML and Context is the editor's DP context
        /// invocation.
        /// </summary>
        public class ActionStatementEditor
        {
            public string View { get; set; }
            public DpContextInvocation Context { get; set; }
        }
    }
}
