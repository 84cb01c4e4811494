namespace Privobex.BuildMaster.Data
{
    /// <summary>
    /// What a row about a build tells that a link to the build needs.
    /// </summary>
    public interface IBuildData
    {
        int Build_Id { get; }
        int? Application_Id { get; }
        string Application_Name { get; }
    }
}
