// Replacement for the outside Privobex.Web library: a check run on the server when the page is
// posted back, beside the inputs it is about; a failed check stops the button's action and its
// message is written where the validator stands.
using System;
using System.Collections.Specialized;

namespace Privobex.Web.Controls
{
    public class SimpleServerValidator : Element, IPostBackDataHandler
    {
        private readonly Func<ValidationResults> validate;
        private string message;

        public SimpleServerValidator(Func<ValidationResults> validate) : base("span")
        {
            this.validate = validate ?? throw new ArgumentNullException(nameof(validate));
            this.Classes.Add("validation-error");
        }

        void IPostBackDataHandler.LoadPostData(NameValueCollection form)
        {
        }

        ValidationResults IPostBackDataHandler.Validate()
        {
            var result = this.validate() ?? new ValidationResults(true);
            this.message = result.IsValid ? null : (result.Message ?? "The value is not valid.");
            return result;
        }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            if (!this.Visible || this.message == null)
                return;
            this.InnerText = this.message;
            base.WriteHtml(writer);
        }
    }
}
