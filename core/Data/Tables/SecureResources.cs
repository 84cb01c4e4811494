/*
 * Holds a secure resource with its name, description, credential name and XML configuration. Its
 * application and environment are both optional, each given by id and name.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class SecureResources
    {
        public int SecureResource_Id { get; set; }
        public string SecureResource_Name { get; set; }
        public string SecureResource_Description { get; set; }
        public string Credential_Name { get; set; }
        public string Configuration_Xml { get; set; }
        public int? Application_Id { get; set; }
        public string Application_Name { get; set; }
        public int? Environment_Id { get; set; }
        public string Environment_Name { get; set; }
    }
}
