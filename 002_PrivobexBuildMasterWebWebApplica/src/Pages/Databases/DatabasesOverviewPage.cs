/*
 * Two pages manage database connections: one lists the current application's connections in a
 * table, and a modal page creates or edits a single connection. The list page loads connections
 * from DB and builds one row per connection. Each row's edit and delete links, and the add button,
 * open modal pages that refresh the table when closed. The edit page loads the stored connection
 * on first use, turns its saved configuration back into an extension-supplied connection object,
 * and fills the form from it. On save, it builds a new object of the chosen type, serializes it,
 * and sends it with the form values in one create-or-update call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Databases;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Data;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.BuildMaster.Web.Security;
using Privobex.Web.HttpArgs;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Databases
{
    [CanonicalUrl("/databases")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageDatabases)]
    [PageTitle("Database Connections")]
    internal sealed class DatabasesOverviewPage : BuildMasterSimplePage, PageFree.IApplicationHandler
    {
        public ApplicationId ApplicationId { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public bool Global { get; set; }

        public static string BuildUrl(ApplicationId applicationId = default, bool global = false) => BuildUrlBase<DatabasesOverviewPage>(applicationId, SimplePageBase.Arg(nameof(Global), global));

        protected override void CreateChildControls()
        {
            // The page's ApplicationId is passed to the connection lookup through its conversion
            // to a nullable int.
            int? appId = this.ApplicationId;
            IList<DatabaseConnections_Extended> connections = DB.DatabaseConnections_GetConnections(appId);

            var noProvidersMessage = new InfoBox(
                Privobex.Web.Controls.InfoBoxType.Information,
                "No Database connections exist. Database connections are essentially named database connection strings for a specific type of database. See our ",
                new A("https://docs.example/docs/buildmaster/deployments/targets/databases?utm_source=buildmaster&utm_medium=product&utm_campaign=buildmaster6", "documentation") { Target = "_blank" },
                " for more information."
            )
            {
                // The message and the table use opposite visibility tests, so with zero
                // connections only the message is shown.
                Visible = !connections.Any()
            };

            var gvwConnections = new StyledTable(new StyledTableHeaderRow("Connection Name", "Description", "Environment", "Environment Restriction", ""))
            {
                Visible = connections.Any()
            };

            foreach (var provider in connections)
            {
                // Edit rights need both application administration and the database-connection
                // permission for this row's own environment, so the check runs per row. When
                // either check fails, the name is shown as plain text and the delete link is
                // hidden.
                bool canEdit = WebUserContext.CanPerformTask(BuildMasterSecuredTask.ManageApplications_Administrate, null, this.ApplicationId, null, null)
                    && WebUserContext.CanPerformTask(BuildMasterSecuredTask.ManageEnvironments_ManageDatabaseConnections, null, this.ApplicationId, provider.Environment_Id, null);
                // Each link sets UpdateOnClose to the table, so closing the edit or delete modal
                // redraws the list. The cast to object lets ?? fall back from a null description
                // string to an italic "(none)" control. An unrestricted connection gets the
                // completed badge style and a generic tooltip; a restricted one gets the started
                // style and names its environment in the tooltip.
                gvwConnections.Rows.Add(
                    new StyledTableRow(
                        new StyledTableCell(
                            new ModalHyperLink(EditDatabaseProviderPage.BuildUrl(this.ApplicationId, provider.DatabaseConnection_Id), provider.DatabaseConnection_Name) { Visible = canEdit, UpdateOnClose = gvwConnections },
                            new Span(provider.DatabaseConnection_Name) { Visible = !canEdit }
                        ),
                        (object)provider.DatabaseConnection_Description ?? new I("(none)"),
                        provider.Environment_Name,
                        new InfoBlock(!provider.RestrictEnvironment_Indicator ? "Unrestricted" : "Restricted") { Solid = false, BlockType = !provider.RestrictEnvironment_Indicator ? Privobex.Web.Controls.InfoBlockType.ProcessCompleted : Privobex.Web.Controls.InfoBlockType.ProcessStarted, Attributes = { { "title", !provider.RestrictEnvironment_Indicator ? "Change scripts uses this connection can be executed in any environment within OtterScript." : "When a change script is executed in OtterScript, the " + provider.Environment_Name + " environment must be in context." } }},
                        new ActionButtonContainer(new ModalHyperLink(DeleteDatabaseProviderPage.BuildUrl(provider.DatabaseConnection_Id), "delete") { Visible = canEdit, UpdateOnClose = gvwConnections })
                    )
                );
            }

            // This placeholder row only goes into a table that is already hidden when there are no
            // connections.
            if (connections.Count == 0)
            {
                gvwConnections.Rows.Add(
                    new StyledTableRow(new StyledTableCell("No databases are registered.") { ColumnSpan = 5 })
                );
            }

            // The add link is built without a connection id, so the edit page opens in create
            // mode.
            var btnAdd = new OpenModalButtonLink
            {
                InnerText = "Add Database Connection",
                Href = EditDatabaseProviderPage.BuildUrl(this.ApplicationId),
                ModalWidth = 800,
                ModalHeight = 600,
                UpdateOnClose = gvwConnections
            };

            this.MainContent.Add(
                new ApplicationNavigationBanner(this.ApplicationId.Id, this.Title),
                new ContentContainer(
                    noProvidersMessage,
                    gvwConnections,
                    new ActionButtonContainer(btnAdd) { Visible = WebUserContext.CanPerformTask(BuildMasterSecuredTask.ManageApplications_Administrate, null, this.ApplicationId, null, null) }
                )
            );
        }
    }

    [ModalPage]
    [CanonicalUrl("/databases/edit-provider")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageApplications_ManageBuild_ManageDatabases)]
    internal sealed class EditDatabaseProviderPage : BuildMasterSimplePage, ISecuredByApplicationShim
    {
        /// <summary>
        /// The constructor runs before ProviderId is bound, so the lookup is lazy. The connection
        /// is fetched at most once and shared by the security shim and CreateChildControls.
        /// </summary>
        private readonly Lazy<DatabaseConnections_Extended> connection;

        [IdQueryStringArgument(IsOptional = true)]
        public ApplicationId ApplicationId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? ProviderId { get; set; }

        /// <summary>
        /// When editing, security is checked against the stored connection's own application, not
        /// the query string; when creating, the page's ApplicationId is used.
        /// </summary>
        int? ISecuredByApplicationShim.ApplicationId => this.connection.Value?.Application_Id ?? (int?)this.ApplicationId;

        /// <summary>
        /// Leaving databaseConnectionId null produces a URL with no ProviderId, which puts the page
        /// in create mode.
        /// </summary>
        public static string BuildUrl(ApplicationId applicationId, int? databaseConnectionId = null) => HttpArgumentProvider.BuildUrl<EditDatabaseProviderPage>(SimplePageBase.Arg(nameof(ProviderId), databaseConnectionId), SimplePageBase.Arg(nameof(ApplicationId), applicationId));

        public EditDatabaseProviderPage()
        {
            // No ProviderId means a new connection, and Value is null.
            this.connection = new Lazy<DatabaseConnections_Extended>(() => this.ProviderId == null ? null : DB.DatabaseConnections_GetConnection(this.ProviderId));
        }

        protected override void CreateChildControls()
        {
            // The list is materialized because the type dropdown's option values are positions in
            // it, and the save handler indexes back into it.
            var connectionTypes = Extensibility.ExtensionsManager.GetComponentsByBaseClass<Privobex.Extensibility.DatabaseConnections.DatabaseConnection>().ToList();

            // With no connection types, a new connection's type could not be chosen, so the page
            // shows a warning and a close button and stops.
            if (!connectionTypes.Any())
            {
                this.MainContent.Add(
                    InfoBox.Warning(
                        new P("There are no database providers in any currently installed extensions."),
                        new P("Visit the ", new A("extensions page") { Href = Administration.Extensions.ExtensionsOverviewPage.BuildUrl(), Target = "_top"}, " in BuildMaster administration to install an extension.")
                    ),
                    new ActionButtonContainer(
                        new CloseModalButtonLink()
                    )
                );
                return;
            }

            // Only an existing connection has stored configuration. A new one leaves instance
            // null, and that null later shows the Type field and triggers the index lookup on
            // save.
            var instance = this.connection.Value != null ? Persistence.DeserializeFromPersistedObjectXml<Privobex.Extensibility.DatabaseConnections.DatabaseConnection>(this.connection.Value.DatabaseConnection_Configuration, true) : null;

            // Option values are list indexes. For example, the second type gets value "1", and on
            // save int.Parse turns it back into connectionTypes[1].
            var ddlTypes = new Select(
                connectionTypes.Select((t, i) => new Option(t.Name, i.ToString()))
            );

            var txtName = new AhTextInput { MaxLength = 50, Required = true, Value = this.connection.Value?.DatabaseConnection_Name };
            var txtConnectionString = new AhTextInput { Required = true, Value = instance?.ConnectionString };
            var txtDescription = new AhTextInput { Value = this.connection.Value?.DatabaseConnection_Description };

            // For a new connection, SelectedValue is null, so the dropdown starts at whatever it
            // shows by default.
            var ddlServer = new Select { SelectedValue = this.connection.Value?.ExecuteOn_Server_Id.ToString() };
            foreach (var s in DB.Servers_GetServers(YNIndicator.No))
                ddlServer.Items.Add(new Option(s.Server_Name, s.Server_Id.ToString()));

            var ddlEnvironment = new Select { SelectedValue = this.connection.Value?.Environment_Id.ToString() };
            foreach (var env in DB.Environments_GetEnvironments())
                ddlEnvironment.Items.Add(new Option(env.Environment_Name, env.Environment_Id.ToString()));

            var chkEnvironmentRestriction = new AhCheckboxInput
            {
                LabelText = "Restrict deployments using this connection to selected environment",
                Checked = this.connection.Value?.RestrictEnvironment_Indicator ?? false
            };

            var btnSave = new PostBackButtonLink(
                "Save",
                () =>
                {
                    // An existing connection keeps its current type, because its Type field is
                    // hidden. Only new connections take the type from the dropdown.
                    var type = instance?.GetType() ?? connectionTypes[int.Parse(ddlTypes.SelectedValue)].ComponentType;
                    // The saved object is a new instance, so the connection string is the only
                    // setting copied from the form into it.
                    var connection = (Privobex.Extensibility.DatabaseConnections.DatabaseConnection)Activator.CreateInstance(type);
                    connection.ConnectionString = txtConnectionString.Value.Trim();

                    // A description that is empty after trimming is stored as null. The
                    // application id comes from the stored connection when editing and from the
                    // page when creating. A null connection id as the last argument creates a new
                    // record.
                    DB.DatabaseConnections_CreateOrUpdateConnection(txtName.Value.Trim(), AH.NullIf(txtDescription.Value.Trim(), string.Empty), Persistence.SerializeToPersistedObjectXml(connection), int.Parse(ddlServer.SelectedValue), this.connection.Value != null ? this.connection.Value.Application_Id : (int?)this.ApplicationId, int.Parse(ddlEnvironment.SelectedValue), chkEnvironmentRestriction.Checked, this.connection.Value?.DatabaseConnection_Id);

                    // Closing the modal fires the list page's UpdateOnClose refresh, so the saved
                    // row appears.
                    this.CloseModalWindow();
                }
            );

            // The Type field is shown only when creating, because an existing connection cannot
            // change its type here.
            this.MainContent.Add(
                new SlimFormField("Type:", ddlTypes) { Visible = instance == null },
                new SlimFormField("Name:", txtName),
                new SlimFormField("Server:", ddlServer) { HelpText = "Server association is only used for manual database change script deployments and as a default server for legacy plan action groups. In those cases, scripts will execute on the selected server, as if a \"for server\" statement were used in OtterScript. If you are unsure which server to select, choose \"localhost\" or whatever server represents the server that BuildMaster is installed on." },
                new SlimFormField("Environment:", ddlEnvironment),
                new SlimFormField("Environment restriction:", chkEnvironmentRestriction),
                new SlimFormField("Description:", txtDescription),
                new SlimFormField("Connection string:", txtConnectionString),
                new ActionButtonContainer(btnSave, new CloseModalButtonLink())
            );
        }
    }
}
