// Replacement for the outside Privobex.Web library: a file input. The page's form is switched to
// multipart so the browser sends the file; on the postback the posted file under the input's id
// is read from the request.
using System.IO;
using System.Web;

namespace Privobex.Web.Controls
{
    public class AhFileUpload : AhInputBase
    {
        public AhFileUpload() : base("input")
        {
            this.IsIdRequired = true;
        }

        /// <summary>The posted file's name (without its client path); null when none was posted.</summary>
        public string FileName { get; private set; }
        /// <summary>The posted file's contents; null when none was posted.</summary>
        public Stream UploadedFile { get; private set; }

        protected override string PostedValue => this.FileName;

        protected override void LoadValue(string value)
        {
            var file = HttpContext.Current?.Request.Files[this.ID];
            if (file != null && !string.IsNullOrEmpty(file.FileName))
            {
                this.FileName = Path.GetFileName(file.FileName);
                this.UploadedFile = file.InputStream;
            }
        }

        protected override void WriteAttributes(SlimHtmlTextWriter writer)
        {
            writer.WriteAttribute("type", "file");
            base.WriteAttributes(writer);
        }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            base.WriteHtml(writer);
            if (this.Visible)
                writer.Write("<script>(function(){var f=document.getElementById('__pageForm');if(f)f.enctype='multipart/form-data';})();</script>");
        }
    }
}
