namespace Privobex.BuildMaster.Data
{
    /// <summary>
    /// What every release row (slim or extended) tells about the release it stands for.
    /// </summary>
    public interface IReleaseData
    {
        int Release_Id { get; }
        int Application_Id { get; }
        string Release_Number { get; }
        string Release_Name { get; }
        string Pipeline_Name { get; }
        string ReleaseStatus_Name { get; }
    }
}
