/*
 * Describes a named credential whose settings are stored as XML text, optionally scoped to an
 * application and an environment, with a flag for function access.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class Credentials_Extended
    {
        public int Credential_Id { get; set; }
        public string Credential_Name { get; set; }
        public string Configuration_Xml { get; set; }
        public int? Application_Id { get; set; }
        public string Application_Name { get; set; }
        public int? Environment_Id { get; set; }
        public string Environment_Name { get; set; }
        public bool AllowFunctionAccess_Indicator { get; set; }
        public string Description_Text { get; set; }
    }
}
