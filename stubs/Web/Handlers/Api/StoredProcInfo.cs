// Replacement for the outside Privobex.Web library: a stored procedure offered through the API, as
// the database lists it.
namespace Privobex.Web.Handlers.Api
{
    public sealed class StoredProcInfo
    {
        public string StoredProc_Name { get; set; }
        public string ReturnType_Name { get; set; }
        public string DataTableNames_Csv { get; set; }
        public string OutputPropertyNames_Csv { get; set; }
        public string Description_Text { get; set; }
        public string Remarks_Text { get; set; }
        public bool Internal_Indicator { get; set; }
    }
}
