using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.Extensibility.UserDirectories;
using Privobex.Serialization;

namespace Privobex.BuildMaster
{
    /// <summary>
    /// Makes the objects that the database stores as persisted object XML.
    /// </summary>
    public static partial class Factory
    {
        /// <summary>
        /// The user directory stored under <paramref name="userDirectoryId"/> (the built-in directory, id 1,
        /// when none is given).
        /// </summary>
        /// <exception cref="UserDirectoryLoadException">The directory is missing or can't be loaded.</exception>
        public static UserDirectory CreateUserDirectory(int? userDirectoryId)
        {
            int id = userDirectoryId ?? 1;
            var row = DB.UserDirectories_GetDirectories().FirstOrDefault(d => d.UserDirectory_Id == id);
            if (row == null)
                throw new UserDirectoryLoadException(id, null);

            return CreateUserDirectory(row);
        }

        /// <summary>The user directory of a stored row; a hybrid directory gets the directories it names.</summary>
        /// <exception cref="UserDirectoryLoadException">The directory can't be loaded.</exception>
        public static UserDirectory CreateUserDirectory(Data.Tables.UserDirectories row)
        {
            if (!Persistence.TryDeserializeFromPersistedObjectXml<UserDirectory>(row.UserDirectory_Configuration, out var directory, true))
                throw new UserDirectoryLoadException(row.UserDirectory_Id, row.UserDirectory_Name);

            if (directory is Privobex.Extensions.UserDirectories.HybridUserDirectory hybrid)
                hybrid.SetDirectories((hybrid.DirectoryIDs ?? new int[0]).Where(i => i != row.UserDirectory_Id).Select(i => CreateUserDirectory(i)));

            return directory;
        }
    }
}
