/*
 * A secured modal hyperlink styled by the SmallEditButton CSS class, which its constructor sets.
 */
using Privobex.BuildMaster.Data;
using Privobex.Security;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Web.Controls
{
    public sealed class SmallEditButton : SecuredModalHyperLink
    {
        public SmallEditButton() : base()
        {
            this.Class = "SmallEditButton";
        }
    }
}
