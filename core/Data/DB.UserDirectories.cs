/*
 * Stores user directories as an id, a name and configuration text, and lets callers list, write
 * and delete them; the static methods forward to Context.Default. A write is one upsert keyed on
 * UserDirectory_Id. A null id takes nextval from UserDirectories_Id_Seq, while an explicit id with
 * no row is inserted as given without drawing from the sequence, because COALESCE evaluates its
 * second argument only when the first is null. Either way, RETURNING hands back the id that was
 * written.
 */
using System.Collections.Generic;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data
{
    partial class DB
    {
        public static List<UserDirectories> UserDirectories_GetDirectories() => Context.Default.UserDirectories_GetDirectories();
        public static int UserDirectories_CreateOrUpdateDirectory(string UserDirectory_Name, string UserDirectory_Configuration, int? UserDirectory_Id) => Context.Default.UserDirectories_CreateOrUpdateDirectory(UserDirectory_Name, UserDirectory_Configuration, UserDirectory_Id);
        public static void UserDirectories_DeleteDirectory(int UserDirectory_Id) => Context.Default.UserDirectories_DeleteDirectory(UserDirectory_Id);

        partial class Context
        {
            /// <summary>
            /// Sorted by id, so the listing order does not depend on names.
            /// </summary>
            public List<UserDirectories> UserDirectories_GetDirectories() => this.Query<UserDirectories>("SELECT UserDirectory_Id, UserDirectory_Name, UserDirectory_Configuration FROM UserDirectories ORDER BY UserDirectory_Id");

            /// <summary>
            /// Writes the directory with the given id (made when missing), or a new one with the next id
            /// when <paramref name="UserDirectory_Id"/> is null; returns its id.
            /// </summary>
            public int UserDirectories_CreateOrUpdateDirectory(string UserDirectory_Name, string UserDirectory_Configuration, int? UserDirectory_Id) => this.Scalar<int>(
                "INSERT INTO UserDirectories (UserDirectory_Id, UserDirectory_Name, UserDirectory_Configuration) " +
                "VALUES (COALESCE(@UserDirectory_Id, nextval('UserDirectories_Id_Seq')::INT), @UserDirectory_Name, @UserDirectory_Configuration) " +
                "ON CONFLICT (UserDirectory_Id) DO UPDATE SET UserDirectory_Name = EXCLUDED.UserDirectory_Name, UserDirectory_Configuration = EXCLUDED.UserDirectory_Configuration " +
                "RETURNING UserDirectory_Id",
                new { UserDirectory_Name, UserDirectory_Configuration, UserDirectory_Id });

            /// <summary>
            /// An id with no row deletes nothing.
            /// </summary>
            public void UserDirectories_DeleteDirectory(int UserDirectory_Id) => this.Execute("DELETE FROM UserDirectories WHERE UserDirectory_Id = @UserDirectory_Id", new { UserDirectory_Id });
        }
    }
}
