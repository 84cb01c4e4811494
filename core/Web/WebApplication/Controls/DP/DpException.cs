using System;

namespace Privobex.BuildMaster.Web.WebApplication.Controls.DP
{
    /// <summary>An error of a data page's endpoint; the HTTP module writes its message as plain text.</summary>
    public class DpException : Exception
    {
        public DpException(string message)
            : base(message)
        {
        }
    }
}
