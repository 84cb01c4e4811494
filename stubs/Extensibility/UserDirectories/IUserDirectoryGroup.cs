namespace Privobex.Extensibility.UserDirectories
{
    /// <summary>
    /// A group of a user directory.
    /// </summary>
    public interface IUserDirectoryGroup : IUserDirectoryPrincipal
    {
        /// <summary>Whether this group is, or belongs to, the named group.</summary>
        bool IsMemberOfGroup(string groupName);
    }
}
