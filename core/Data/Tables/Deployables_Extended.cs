namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class Deployables_Extended
    {
        public int Deployable_Id { get; set; }
        public string Deployable_Name { get; set; }
        public int Application_Id { get; set; }
        public string Application_Name { get; set; }
        /// <summary>How many deployables this one depends on, and how many depend on it.</summary>
        public int Dependencies_Count { get; set; }
        public int Dependants_Count { get; set; }
    }
}
