namespace Privobex.Extensibility.UserDirectories
{
    /// <summary>
    /// A user or a group of a user directory.
    /// </summary>
    public interface IUserDirectoryPrincipal
    {
        string Name { get; }
        string DisplayName { get; }
    }
}
