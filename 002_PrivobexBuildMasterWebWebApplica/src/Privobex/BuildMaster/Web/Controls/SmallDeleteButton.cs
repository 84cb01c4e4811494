/*
 * A secured modal hyperlink styled as a delete icon, with a modal height of 300.
 */
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Web.Controls
{
    public class SmallDeleteButton : SecuredModalHyperLink
    {
        public SmallDeleteButton() : base()
        {
            this.Class = "icon delete";
            this.ModalHeight = 300;
        }
    }
}
