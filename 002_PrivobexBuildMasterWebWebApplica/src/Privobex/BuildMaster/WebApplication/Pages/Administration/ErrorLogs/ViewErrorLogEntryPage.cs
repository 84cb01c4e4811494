/*
 * Shows one logged error message in a modal: when it was logged, its level, category, text and
 * details, plus a close button. The message ID comes from the query string, and BuildUrl produces
 * a link that carries it. CreateChildControls loads the entry and lays out the fields, and
 * GetInfoBlock turns the numeric level into a styled block. The page requires the ManageInstance
 * task.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages;
using Privobex.Diagnostics;
using Privobex.Licensing;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.ClientResources;
using System;
using System.Linq;
using Privobex.Web.PageFree;
using Privobex.Web.HttpArgs;

namespace Privobex.BuildMaster.WebApplication.Pages.Administration.ErrorLogs
{
    [CanonicalUrl("/administration/error-log/entry")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageInstance)]
    [PageTitle("View Error Message")]
    [ModalPage(Width = 775, MinimumHeight = 400)]
    [LicenseNotRequired]
    internal sealed class ViewErrorLogEntryPage : BuildMasterSimplePage
    {
        [QueryStringArgument]
        public int MessageId { get; set; }

        /// <summary>
        /// Produces the page's canonical URL with MessageId added as a query-string argument, which
        /// fills the MessageId property when the page is requested.
        /// </summary>
        public static string BuildUrl(int messageId) => HttpArgumentProvider.BuildUrl<ViewErrorLogEntryPage>(Arg(nameof(MessageId), messageId));

        protected override void CreateChildControls()
        {
            // MessageId is the only key used to load the entry, and the loaded fields fill every
            // row below.
            var messages = DB.LogMessages_GetMessage(this.MessageId);

            ISimpleControl details;
            if (messages.Details_Bytes != null)
            {
                // Details are stored as bytes and decoded as UTF-8 before display.
                string detailString = PrivobexLib.UTF8Encoding.GetString(messages.Details_Bytes);
                // Splitting on both "\n" and "\r\n" gives the same lines for either line ending.
                // Each line is then encoded and joined with <br/>, so "a<b\r\nc" is shown as
                // "a&lt;b<br/>c" and markup in the text appears literally.
                string[] detailsnewlineSplit = System.Text.RegularExpressions.Regex.Split(detailString, @"\r?\n");
                //Encode each line.
                details = new LiteralHtml(String.Join("<br/>", detailsnewlineSplit.Select(s => System.Web.HttpUtility.HtmlEncode(s))), false);
            }
            else
            {
                // When there are no detail bytes, the field shows the word "none" instead of an
                // empty row.
                details = new I("none");
            }

            // Category falls back to "N/A" when null. The stored integer level is cast to
            // MessageLevel before GetInfoBlock styles it.
            this.MainContent.Add(
                new SlimFormField("Logged:", WUtil.FormatUtcDateTime(messages.Logged_Date)),
                new SlimFormField("Level:", GetInfoBlock((MessageLevel)messages.Message_Level)),
                new SlimFormField("Category:", messages.Category_Name ?? "N/A"),
                new SlimFormField("Message:", messages.Message_Text),
                new SlimFormField("Details:", details), 
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );

            
        }

        /// <summary>
        /// Maps each known level to a labelled, non-solid block in a matching style: Debug to
        /// Information, Information to Success, and Warning and Error to their own styles. Any
        /// other value, including an integer with no matching enum member, gives an "Unknown" block
        /// in the Processing style.
        /// </summary>
        private static InfoBlock GetInfoBlock(MessageLevel level)
        {
            switch (level)
            {
                case MessageLevel.Debug:
                    return new InfoBlock("Debug")
                    {
                        BlockType = InfoBlockType.Information,
                        Solid = false
                    };
                case MessageLevel.Information:
                    return new InfoBlock("Information")
                    {
                        BlockType = InfoBlockType.Success,
                        Solid = false
                    };
                case MessageLevel.Warning:
                    return new InfoBlock("Warning")
                    {
                        BlockType = InfoBlockType.Warning,
                        Solid = false
                    };
                case MessageLevel.Error:
                    return new InfoBlock("Error")
                    {
                        BlockType = InfoBlockType.Error,
                        Solid = false
                    };
                default:
                    return new InfoBlock("Unknown")
                    {
                        BlockType = InfoBlockType.Processing,
                        Solid = false
                    };
            }
        }
    }
}
