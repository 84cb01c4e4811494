/*
 * Builds a modal form that either creates a new user directory from a Type argument or edits a
 * stored one by id. In both cases it gets an extension editor for the directory type. Two test
 * buttons copy the unsaved editor values into a directory instance and run a principal search or a
 * user lookup against it, showing the outcome in a results dialog. Save writes the editor values
 * into the same instance, stores its serialized XML under the chosen name and closes the modal.
 * The locals declared in CreateChildControls are shared by every postback handler, and the
 * handlers create the instance only when it is still null.
 */
using System;
using System.Reflection;
using System.ComponentModel;
using System.Linq;
using System.Text;
using Privobex.BuildMaster.Data;
using Tables = Privobex.BuildMaster.Data.Tables;
using Privobex.Diagnostics;
using Privobex.Extensibility.UserDirectories;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Editors;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security.UserDirectories
{
    [PageTitle("Configure User Directory")]
    [CanonicalUrl("/administration/security/directories/edit")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageServerLevelSecurity)]
    [ModalPage(MinimumWidth = 700, MinimumHeight = 600)]
    internal sealed class CreateOrEditUserDirectoryPage : BuildMasterSimplePage
    {
        /// <summary>
        /// Edit-mode link: the page reads UserDirectoryId, loads that stored directory and takes
        /// its type from the loaded instance.
        /// </summary>
        public static string BuildUrl(int id)
        {
            return HttpArgumentProvider.BuildUrl<CreateOrEditUserDirectoryPage>(Arg("UserDirectoryId", id));
        }
        /// <summary>
        /// Create-mode link: with no id, the page builds an empty editor for the given type.
        /// </summary>
        public static string BuildUrl(Type type)
        {
            return HttpArgumentProvider.BuildUrl<CreateOrEditUserDirectoryPage>(Arg("Type", type));
        }

        /// <summary>
        /// Supplied by the query string only when creating; in edit mode it is overwritten with the
        /// runtime type of the loaded directory.
        /// </summary>
        [QualifiedTypeQueryStringArgument(IsOptional = true)]
        public Type Type { get; set; }
        /// <summary>
        /// Null means create mode. The value is passed unchanged to the save call and to the
        /// duplicate-name check.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? UserDirectoryId { get; set; }

        protected override void CreateChildControls()
        {
            Tables.UserDirectories dir;
            // Stays null in create mode until a test or save handler creates it from Type. In edit
            // mode it holds the stored directory, so the tests run against that object after the
            // current editor values are written into it.
            UserDirectory instance;
            ExtensionEditor editor;

            if (UserDirectoryId == null)
            {
                // With neither an id nor a type, the page has nothing to edit, so it throws
                // instead of rendering.
                if (this.Type == null)
                    throw new ArgumentNullException(nameof(this.UserDirectoryId));

                dir = null;
                instance = null;
                editor = UserDirectoryEditor.GetEditor(this.Type);
            }
            else
            {
                dir = DB.UserDirectories_GetDirectories().FirstOrDefault(u => u.UserDirectory_Id == this.UserDirectoryId);

                try
                {
                    // If the stored configuration cannot be turned into an instance, only the
                    // error box and a close button are shown. The early return means no editor,
                    // tests or save button are built.
                    instance = Factory.CreateUserDirectory(dir);
                }
                catch (Exception ex)
                {
                    this.MainContent.Add(
                        InfoBox.Error(
                            new P("There was an error deserializing this user directory. This is likely because its containing extension is not loaded, or it is misconfigured. ", "User directories and the default Admin account can be reset by running: bmservice.exe resetadminpassword"),
                            new P("The underlying error was: ", ex.Message)
                        ),
                        new ActionButtonContainer(new CloseModalButtonLink())
                    );
                    return;
                }

                // The editor is chosen from the deserialized object's real type, so it matches the
                // stored configuration whatever Type the URL carried.
                this.Type = instance.GetType();
                editor = UserDirectoryEditor.GetEditor(this.Type);
                // Fills the editor with the stored settings; in create mode the editor starts
                // unbound.
                editor.BindToInstance(instance);
            }

            // If the type has no DisplayName attribute, the null-conditional yields null and the
            // title is just "Edit ".
            this.Title = "Edit " + AhReflection.GetCustomAttribute<DisplayNameAttribute>(this.Type)?.DisplayName;

            // The placeholder is the type's display name, or its class name when it has none. The
            // same text is the fallback name on save and is also shown as the "Type:" field.
            var txtName = new AhTextInput()
            {
                Value = dir?.UserDirectory_Name,
                Placeholder = this.Type.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? this.Type.Name,
                ServerValidateIfNullOrEmpty = true,
                ServerValidate = name =>
                {
                    // A blank entry is replaced by the same fallback the save handler uses, so the
                    // uniqueness check covers the name that will actually be stored.
                    name = AH.CoalesceString(name, this.Type.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? this.Type.Name);
                    // Names are compared trimmed and case-insensitively, so " Main " clashes with
                    // "main". The directory's own row is skipped so an unchanged name still
                    // passes. In create mode the id is null, the inequality holds for every row,
                    // and all names are checked.
                    if (DB.UserDirectories_GetDirectories()
                        .Where(d => d.UserDirectory_Id != this.UserDirectoryId && string.Equals(d.UserDirectory_Name.Trim(), name?.Trim(), StringComparison.OrdinalIgnoreCase))
                        .Any())
                    {
                        return new ValidationResults(false, "Another directory is using that name.");
                    }
                    else
                    {
                        return new ValidationResults(true);
                    }
                }
            };
            // Stays hidden until a test handler fills it. The JQueryInvocation added below then
            // shows it as a modal dialog.
            var divSearchResults = new Div()
            {
                Visible = false,
                ID = "ctlSearchResultsContainer"
            };
            var txtTestSearch = new AhTextInput()
            {
                Style = "width: 80%",
                Placeholder = "A search string such as \"admi\""
            };
            var cmdTestSearch = new PostBackButtonLink("Test", () =>
            {
                var log = new StringBuilder();
                try
                {
                    // The current, unsaved editor values are written in before testing, so the
                    // test reflects what Save would store.
                    instance = instance ?? (UserDirectory)Activator.CreateInstance(this.Type);
                    editor.WriteToInstance(instance);
                    // A new handler is attached on each click. Messages are gathered in the
                    // StringBuilder and shown in a textarea only when at least one was logged.
                    instance.MessageLogged += (s, e) => log.AppendLine($"[{e.Level}] {e.Message}");
                    // ToList runs the search once, so the empty check and the listing use the same
                    // results.
                    var results = instance.FindPrincipals(txtTestSearch.Value).ToList();
                    if (results.Count == 0)
                    {
                        divSearchResults.Controls.Add(
                            InfoBox.Warning(new P("No users or groups found for ", new Element("code", txtTestSearch.Value)))
                        );
                    }
                    else
                    {
                        divSearchResults.Controls.Add(
                            InfoBox.Success(
                                new P("The following principals were found for", new Element("code", txtTestSearch.Value), ":"),
                                new Ul(results.Select(r => new Li((r is IUserDirectoryGroup ? "[G] " : ""), r.Name, " (" + (r.Name ?? r.DisplayName) + ")")))
                            )
                        );
                    }
                }
                catch (Exception ex)
                {
                    // Any failure while writing editor values or searching is shown as an error
                    // box instead of breaking the page. Log lines captured before the failure are
                    // still shown below it.
                    divSearchResults.Controls.Add(
                        InfoBox.Error(new P("Error: " + ex.Message))
                    );
                }

                if (log.Length > 0)
                {
                    divSearchResults.Controls.Add(
                        new Element("textarea", log.ToString())
                        {
                            Style = "width:500px; height:50px;"
                        }
                    );
                }

                divSearchResults.Visible = true;
            });
            var txtTestUser = new AhTextInput()
            {
                Style = "width: 80%",
                Placeholder = "Full user name, such as \"Administrator\""
            };
            var txtTestUserGroup = new AhTextInput()
            {
                Style = "width: 80%",
                Placeholder = "(Optional) Full group name, such as \"Administrators\""
            };
            var cmdTestMethods = new PostBackButtonLink("Test", () =>
            {
                var log = new StringBuilder();
                try
                {
                    instance = instance ?? (UserDirectory)Activator.CreateInstance(this.Type);
                    editor.WriteToInstance(instance);
                    instance.MessageLogged += (s, e) => log.AppendLine($"[{e.Level}] {e.Message}");

                    // TryGetUser returning null is reported as "not found", not as an error.
                    var user = instance.TryGetUser(txtTestUser.Value);
                    if (user == null)
                    {
                        divSearchResults.Controls.Add(
                            InfoBox.Warning(new P("User ", new Element("code", txtTestUser.Value), " not found."))
                        );
                    }
                    else
                    {
                        divSearchResults.Controls.Add(
                            InfoBox.Success(
                                new P("User ", new Element("code", txtTestUser.Value), " found: "),
                                new Ul(
                                    new Li("Name: ", user.Name ?? ""),
                                    new Li("EmailAddress: ", user.EmailAddress ?? ""),
                                    new Li("DisplayName: ", user.DisplayName ?? "")
                                )
                            )
                        );

                        // Membership is checked only when a group name was entered; an empty field
                        // skips the check.
                        if (!string.IsNullOrEmpty(txtTestUserGroup.Value))
                        {
                            if (user.IsMemberOfGroup(txtTestUserGroup.Value))
                            {
                                divSearchResults.Controls.Add(
                                    InfoBox.Success(new P("Member of ", new Element("code", txtTestUserGroup.Value)))
                                );
                            }
                            else
                            {
                                divSearchResults.Controls.Add(
                                    InfoBox.Warning(new P("Is not member of ", new Element("code", txtTestUserGroup.Value)))
                                );
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    divSearchResults.Controls.Add(
                        InfoBox.Error(new P("Error: " + ex.Message))
                    );
                }

                if (log.Length > 0)
                {
                    divSearchResults.Controls.Add(
                        new Element("textarea", log.ToString())
                        {
                            Style = "width:500px; height:50px;"
                        }
                    );
                }

                divSearchResults.Visible = true;
            });
            var cmdSave = new PostBackButtonLink("Save", () =>
            {
                // Creates the instance the same way the test handlers do, so a directory that was
                // never tested can still be saved.
                instance = instance ?? (UserDirectory)Activator.CreateInstance(this.Type);
                editor.WriteToInstance(instance);

                // Whitespace-only input trims to "", NullIf turns that into null, and the
                // placeholder (display name or class name) is stored instead. The id is null for a
                // new directory.
                DB.UserDirectories_CreateOrUpdateDirectory(AH.NullIf(txtName.Value?.Trim(), "") ?? txtName.Placeholder.Trim(), instance.SerializeToPersistedObjectXml(), this.UserDirectoryId);
                this.CloseModalWindow();
            });

            // Both test buttons write into the shared results div, which the dialog invocation
            // opens after either test runs.
            this.MainContent.Add(
                new SlimFormField("Type:", txtName.Placeholder),
                new SlimFormField("Directory name:", txtName),
                editor.EditorControl,
                new SlimFormField("Test searching:", txtTestSearch, new InlineButtonContainer(cmdTestSearch)),
                new SlimFormField("Test get user:", new Div(txtTestUser), new Div(txtTestUserGroup, new InlineButtonContainer(cmdTestMethods))),
                divSearchResults,
                new JQueryInvocation(divSearchResults, "dialog", new { modal = true, width = 600, height = 400, title = "Directory Search Test" }),
                new ActionButtonContainer(cmdSave, new CloseModalButtonLink())
            );
        }
    }
}
