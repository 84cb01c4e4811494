namespace Privobex.Extensibility.RepositoryMonitors
{
    /// <summary>
    /// The latest commit a repository monitor recorded for a branch, stored as persisted object
    /// XML. A source control extension's commit type derives from it and describes itself.
    /// </summary>
    public class RepositoryCommit
    {
        /// <summary>A short text for the commit shown in branch lists.</summary>
        public virtual string GetFriendlyDescription() => this.ToString();
    }
}
