/*
 * Defines two exceptions for sign-in failures: the configured user directory could not be loaded,
 * or the signed-in user is not in it. Each builds its message from its arguments and keeps those
 * arguments as read-only properties for handlers.
 */
using System;

namespace Privobex.BuildMaster.Web.Security
{
    /// <summary>The configured user directory could not be loaded.</summary>
    public sealed class UserDirectoryLoadException : Exception
    {
        /// <summary>
        /// A null name shows as "(unknown)" in the message, but the Name property keeps the null.
        /// </summary>
        public UserDirectoryLoadException(int id, string name)
            : base($"User directory {name ?? "(unknown)"} (ID={id}) could not be loaded.")
        {
            this.Id = id;
            this.Name = name;
        }

        public int Id { get; }
        public string Name { get; }
    }

    /// <summary>The signed-in user is not in the user directory.</summary>
    public sealed class UserNotFoundException : Exception
    {
        public UserNotFoundException(string userName, string directoryName)
            : base($"User {userName} was not found in the user directory {directoryName}.")
        {
            this.UserName = userName;
            this.DirectoryName = directoryName;
        }

        public string UserName { get; }
        public string DirectoryName { get; }
    }
}
