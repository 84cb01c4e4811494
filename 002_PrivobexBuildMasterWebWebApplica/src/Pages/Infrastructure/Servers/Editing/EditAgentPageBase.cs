/*
 * A shared add/edit modal for servers, specialised per agent type. CreateChildControls builds the
 * common fields: name, environment and active flag. Between them it calls the subclass hook
 * CreateEditAgentControls, which adds agent-specific fields and hands back a factory. On Save,
 * that factory builds the agent, which is serialized to persisted-object XML and stored with the
 * other values through one create-or-update call. The stored configuration is read back as TAgent
 * for editing.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers;
using Privobex.Data;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Option = Privobex.Web.Controls.SimpleHtml.Option;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers.Editing
{
    internal abstract class EditAgentPageBase<TAgent> : EditServerPageBase
        where TAgent : BuildMasterAgent
    {
        /// <summary>
        /// Assigned before CreateEditAgentControls runs, so subclasses can overwrite its value or
        /// read it in their agent factory.
        /// </summary>
        protected AhTextInput txtServerName;
        /// <summary>
        /// Subclasses add their fields to MainContent and set createAgent, which runs only when
        /// Save is clicked, so it must read the control values at that time. agent is null for a
        /// new server or when the stored configuration can't be read as TAgent.
        /// </summary>
        protected abstract void CreateEditAgentControls(TAgent agent, Privobex.BuildMaster.Data.Tables.Servers server, out Func<TAgent> createAgent);

        /// <summary>
        /// Sealed so every agent page keeps the same field order and save path.
        /// </summary>
        protected sealed override void CreateChildControls()
        {
            if (this.Server == null)
                this.Title = "Add Server";
            else
                this.Title = "Edit Server " + this.Server.Server_Name;

            this.txtServerName = new AhTextInput
            {
                Required = true,
                Value = this.Server?.Server_Name,
                ServerValidate = value =>
                {
                    // The name check trims both sides and ignores case, so " Web1 " collides with
                    // "web1". The current server is excluded so it can keep its own name. When
                    // adding, Server?.Server_Id is null and no existing server is excluded.
                    var exists = DB.Servers_GetServers()
                        .Where(
                            s =>
                                string.Equals(s.Server_Name.Trim(), value.Trim(), StringComparison.OrdinalIgnoreCase)
                                && s.Server_Id != Server?.Server_Id
                        )
                        .Any();

                    if (exists)
                        return new ValidationResults(false, "Servers must have a unique name.");

                    // Uniqueness is checked first; only a unique name is passed to the general
                    // name rules.
                    return CommonNameValidator.Server(value);
                }
            };

            var environments = DB.Environments_GetEnvironments();

            // The list holds a blank entry, one entry per environment, and a "..." sentinel that
            // reveals the multi-select below.
            var ddlSingleEnvironment = new Select2()
            {
                Controls =
                {
                    new Option(),
                    environments.Select(e => new Option(e.Environment_Name, e.Environment_Id.ToString())),
                    new Option("(multiple environments)", "...")
                }
            };
            var ddlMultipleEnvironments = new Select2(
                environments.Select(e => new Option(e.Environment_Name, e.Environment_Id.ToString()))
            )
            {
                AllowMultiple = true
            };

            // One environment selects it directly. More than one selects the sentinel and fills
            // the multi-select. A null or empty list leaves the blank entry.
            if (this.ServerEnvironments?.Count == 1)
            {
                ddlSingleEnvironment.SelectedValue = this.ServerEnvironments[0].Environment_Id.ToString();
            }
            else if (this.ServerEnvironments?.Count > 1)
            {
                ddlSingleEnvironment.SelectedValue = "...";
                ddlMultipleEnvironments.SelectedValues = this.ServerEnvironments.Select(e => e.Environment_Id.ToString()).ToArray();
            }

            // Passes the matching agent to the subclass, or null when no configuration can be
            // read.
            var agent = TryGetAgent(this.Server);

            var chkActive = new AhCheckboxInput
            {
                LabelText = "Server is active",
                Checked = this.Server?.Active_Indicator ?? (bool)YNIndicator.Yes
            };

            this.MainContent.Add(
                new SlimFormField(
                    "Server name:",
                    txtServerName
                ),
                new SlimFormField("Environment:",
                    ddlSingleEnvironment,
                    new Hideable(new Div(ddlMultipleEnvironments))
                    {
                        Hideable.ShowIf(ddlSingleEnvironment, "...")
                    }
                )
            );

            // Called here so the agent fields render between the environment field and the Active
            // field.
            this.CreateEditAgentControls(agent, this.Server, out var createAgent);

            this.MainContent.Add(
                new SlimFormField(
                    "Active:",
                    chkActive
                )
                {
                    HelpText = "A server that is marked as inactive will not be initialized during an execution and will not be automatically updated by BuildMaster."
                },
                new ActionButtonContainer(
                    new PostBackButtonLink(
                        "Save",
                        () =>
                        {
                            // environmentIds is a comma-separated id string or null. A blank
                            // single choice gives null. With the sentinel, the multi-select ids
                            // are joined, e.g. 3 and 7 give "3,7", and none selected gives null.
                            var environmentIds = AH.NullIf(ddlSingleEnvironment.SelectedValue, "");
                            if (ddlSingleEnvironment.SelectedValue == "...")
                            {
                                environmentIds = AH.NullIf(string.Join(",", ddlMultipleEnvironments.SelectedValues), "");
                            }

                            // serverId is null when adding, so the same call covers create and
                            // update. The agent is built by the subclass factory at this point.
                            var result = DB.Servers_CreateOrUpdateServer(
                                serverName: this.txtServerName.Value.Trim(),
                                agentConfig: Persistence.SerializeToPersistedObjectXml(createAgent()),
                                activeIndicator: chkActive.Checked,
                                serverRoleName: null,
                                environmentIds: environmentIds,
                                operatingSystem: null,
                                enableTerminalServices: null,
                                serverId: this.ServerId
                            );

                            // When the call returns an id, the modal closes onto that server's
                            // details page; otherwise it just closes.
                            if (result != null)
                                this.CloseModalWindow(ServerDetailsPage.BuildUrl(result.Value));
                            else
                                this.CloseModalWindow();
                        }
                    ),
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Any failure to read the stored XML as TAgent, including a null server when adding, lands
        /// in the catch and yields null. Pages for other agent types therefore start blank instead
        /// of failing.
        /// </summary>
        private static TAgent TryGetAgent(Privobex.BuildMaster.Data.Tables.Servers server)
        {
            try
            {
                return Persistence.DeserializeFromPersistedObjectXml<TAgent>(server.Agent_Configuration, true);
            }
            catch
            {
                return null;
            }
        }
    }
}
