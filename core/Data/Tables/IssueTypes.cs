namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>
    /// A type that some issue has (Bug, Feature, ...); null for uncategorized issues.
    /// </summary>
    public sealed class IssueTypes
    {
        public string Type_Text { get; set; }
    }
}
