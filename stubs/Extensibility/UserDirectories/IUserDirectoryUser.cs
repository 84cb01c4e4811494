namespace Privobex.Extensibility.UserDirectories
{
    /// <summary>
    /// A user of a user directory.
    /// </summary>
    public interface IUserDirectoryUser : IUserDirectoryPrincipal
    {
        string EmailAddress { get; }

        /// <summary>Whether the user belongs to the named group (names compared without regard to case).</summary>
        bool IsMemberOfGroup(string groupName);
    }
}
