namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A deployable of another application that an application imports.</summary>
    public sealed class ImportedDeployables_Extended
    {
        public int Application_Id { get; set; }
        public int Deployable_Id { get; set; }
        public string Deployable_Name { get; set; }
        public int ImportedFrom_Application_Id { get; set; }
        public string ImportedFrom_Application_Name { get; set; }
    }
}
