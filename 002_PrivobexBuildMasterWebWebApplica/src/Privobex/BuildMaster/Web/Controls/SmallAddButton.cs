/*
 * A secured modal hyperlink styled by the SmallAddButton CSS class, which the constructor sets.
 */
using Privobex.Security;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Web.Controls
{
    public sealed class SmallAddButton : SecuredModalHyperLink
    {
        public SmallAddButton() : base()
        {
            this.Class = "SmallAddButton";
        }
    }
}
