namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A pipeline that an application's releases use.</summary>
    public sealed class ApplicationPipelines
    {
        public int Application_Id { get; set; }
        public string Pipeline_Name { get; set; }
    }
}
