/*
 * Keeps named byte blobs in the TemporaryFiles table and lets callers list them, write one
 * (inserting it or overwriting it by name) or delete one. The static methods forward to
 * Context.Default.
 */
using System.Collections.Generic;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data
{
    partial class DB
    {
        public static List<TemporaryFiles> TemporaryFiles_GetFiles() => Context.Default.TemporaryFiles_GetFiles();
        public static void TemporaryFiles_WriteFile(string File_Name, byte[] Content_Bytes) => Context.Default.TemporaryFiles_WriteFile(File_Name, Content_Bytes);
        public static void TemporaryFiles_DeleteFile(string File_Name) => Context.Default.TemporaryFiles_DeleteFile(File_Name);

        partial class Context
        {
            /// <summary>The files kept in the database by name (the editors' unsaved drafts of pipelines and release templates).</summary>
            public List<TemporaryFiles> TemporaryFiles_GetFiles() => this.Query<TemporaryFiles>("SELECT File_Name, Content_Bytes, Modified_Date FROM TemporaryFiles ORDER BY File_Name");
            /// <summary>
            /// An existing File_Name is overwritten in place through ON CONFLICT, so writing the
            /// same name twice still leaves one row. Modified_Date takes the database's now() on
            /// both insert and overwrite, because EXCLUDED carries the value the insert proposed.
            /// </summary>
            public void TemporaryFiles_WriteFile(string File_Name, byte[] Content_Bytes) => this.Execute(
                "INSERT INTO TemporaryFiles (File_Name, Content_Bytes, Modified_Date) VALUES (@File_Name, @Content_Bytes, now()) ON CONFLICT (File_Name) DO UPDATE SET Content_Bytes = EXCLUDED.Content_Bytes, Modified_Date = EXCLUDED.Modified_Date",
                new { File_Name, Content_Bytes });
            /// <summary>
            /// A name with no row deletes nothing.
            /// </summary>
            public void TemporaryFiles_DeleteFile(string File_Name) => this.Execute("DELETE FROM TemporaryFiles WHERE File_Name = @File_Name", new { File_Name });
        }
    }
}
