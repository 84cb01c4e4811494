/*
 * Stores rafts and their items, keeping each item's history in RaftItemVersions. An item is
 * identified by raft, application (null meaning a global item), type code and case-insensitive
 * name. Its RaftItems row holds the current content, and each write adds a version numbered one
 * above the highest existing one. Reads report the current version as the highest stored number,
 * or 1 when the item has no version rows. Versions link to the item by id, so a rename keeps them,
 * and deleting a version copies the newest remaining version back onto the item.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data
{
    partial class DB
    {
        /// <summary>
        /// Static forms forward to the default context; the item-level methods are reached only
        /// through a context.
        /// </summary>
        public static List<Tables.Rafts> Rafts_GetRafts() => Context.Default.Rafts_GetRafts();
        /// <summary>
        /// Looks up by id when one is given, otherwise by name compared in lower case; the name is
        /// ignored whenever an id is passed.
        /// </summary>
        public static Tables.Rafts Rafts_GetRaft(int? Raft_Id, string Raft_Name) => Context.Default.Rafts_GetRaft(Raft_Id, Raft_Name);
        public static int Rafts_CreateOrUpdateRaft(string Raft_Name, int? Environment_Id, string Raft_Configuration, int? Raft_Id) => Context.Default.Rafts_CreateOrUpdateRaft(Raft_Name, Environment_Id, Raft_Configuration, Raft_Id);
        public static void Rafts_DeleteRaft(int Raft_Id) => Context.Default.Rafts_DeleteRaft(Raft_Id);
        /// <summary>
        /// Example: with versions 1 to 3, deleting 3 copies version 2's bytes, date and user onto
        /// the item. Deleting the only version leaves the subquery empty, so the item keeps its
        /// content and later reads report it as version 1.
        /// </summary>
        public static void Rafts_DeleteRaftItemVersion(int? RaftItem_Id, int RaftItemVersion_Number) => Context.Default.Rafts_DeleteRaftItemVersion(RaftItem_Id, RaftItemVersion_Number);

        partial class Context
        {
            /// <summary>
            /// Every column of every raft, sorted by name.
            /// </summary>
            public List<Tables.Rafts> Rafts_GetRafts() => this.Query<Tables.Rafts>("SELECT * FROM Rafts ORDER BY Raft_Name");

            /// <summary>The raft with this id or, when no id is given, this name (any case).</summary>
            public Tables.Rafts Rafts_GetRaft(int? Raft_Id, string Raft_Name) => this.QueryFirst<Tables.Rafts>(
                "SELECT * FROM Rafts WHERE (@Raft_Id::INT IS NOT NULL AND Raft_Id = @Raft_Id) OR (@Raft_Id::INT IS NULL AND lower(Raft_Name) = lower(@Raft_Name))",
                new { Raft_Id, Raft_Name });

            /// <summary>Updates the raft <paramref name="Raft_Id"/> or, when it is null or 0, creates one; returns its id.</summary>
            public int Rafts_CreateOrUpdateRaft(string Raft_Name, int? Environment_Id, string Raft_Configuration, int? Raft_Id)
            {
                // This is a lifted comparison: null is not greater than 0, so null, 0 and negative
                // ids all fall through to the insert. Example: 7 updates raft 7, and null creates
                // a new raft.
                if (Raft_Id > 0)
                {
                    // Overwrites name, environment and configuration together; passing null for
                    // Environment_Id clears it.
                    this.Execute("UPDATE Rafts SET Raft_Name = @Raft_Name, Environment_Id = @Environment_Id, Raft_Configuration = @Raft_Configuration WHERE Raft_Id = @Raft_Id",
                        new { Raft_Name, Environment_Id, Raft_Configuration, Raft_Id });
                    // The given id is returned whether or not a row with that id existed.
                    return Raft_Id.Value;
                }

                // RETURNING supplies the id the database assigned to the new raft; Environment_Id
                // may be null here too.
                return this.Scalar<int>("INSERT INTO Rafts (Raft_Name, Environment_Id, Raft_Configuration) VALUES (@Raft_Name, @Environment_Id, @Raft_Configuration) RETURNING Raft_Id",
                    new { Raft_Name, Environment_Id, Raft_Configuration });
            }

            /// <summary>
            /// Deletes the raft row by id alone.
            /// </summary>
            public void Rafts_DeleteRaft(int Raft_Id) => this.Execute("DELETE FROM Rafts WHERE Raft_Id = @Raft_Id", new { Raft_Id });

            /// <summary>Removes one version of a database raft item; the item then holds its newest remaining version.</summary>
            public void Rafts_DeleteRaftItemVersion(int? RaftItem_Id, int RaftItemVersion_Number) => this.Execute(
                @"DELETE FROM RaftItemVersions WHERE RaftItem_Id = @RaftItem_Id AND RaftItemVersion_Number = @RaftItemVersion_Number;
UPDATE RaftItems i SET Content_Bytes = v.Content_Bytes, Modified_Date = v.Modified_Date, ModifiedBy_User_Name = v.ModifiedBy_User_Name
  FROM (SELECT * FROM RaftItemVersions WHERE RaftItem_Id = @RaftItem_Id ORDER BY RaftItemVersion_Number DESC LIMIT 1) v
 WHERE i.RaftItem_Id = v.RaftItem_Id",
                new { RaftItem_Id, RaftItemVersion_Number });

            /// <summary>
            /// Identity columns of an item under alias i, shared by every item query so their
            /// results map to RaftItems the same way.
            /// </summary>
            private const string ItemColumns = "i.RaftItem_Id, i.Raft_Id, i.Application_Id, i.RaftItemType_Code, i.RaftItem_Name";
            /// <summary>
            /// Scope filter for one raft and application. IS NOT DISTINCT FROM makes a null
            /// Application_Id match only global items, where = would match nothing; with 5 it
            /// matches only that application's items. The write uses the same identity through its
            /// conflict target, which folds null to 0, so a raft holds one global item per type and
            /// lower-cased name.
            /// </summary>
            private const string ItemScope = "i.Raft_Id = @Raft_Id AND i.Application_Id IS NOT DISTINCT FROM @Application_Id";

            /// <summary>The current version of each item of the raft and application (null: global items), of one type or every type.</summary>
            public Task<List<RaftItems>> Rafts_GetRaftItemsAsync(int Raft_Id, int? Application_Id, int? RaftItemType_Code) => this.QueryAsync<RaftItems>(
                $@"SELECT {ItemColumns}, i.Content_Bytes, i.Modified_Date, i.ModifiedBy_User_Name,
       COALESCE((SELECT MAX(v.RaftItemVersion_Number) FROM RaftItemVersions v WHERE v.RaftItem_Id = i.RaftItem_Id), 1) AS RaftItemVersion_Number
  FROM RaftItems i
 WHERE {ItemScope} AND (@RaftItemType_Code::INT IS NULL OR i.RaftItemType_Code = @RaftItemType_Code)
 ORDER BY i.RaftItemType_Code, lower(i.RaftItem_Name)",
                new { Raft_Id, Application_Id, RaftItemType_Code });

            /// <summary>The item with this type and name (any case) with its current content; null when missing.</summary>
            public Task<RaftItems> Rafts_GetRaftItemAsync(int Raft_Id, int? Application_Id, int RaftItemType_Code, string RaftItem_Name) => this.QueryFirstAsync<RaftItems>(
                $@"SELECT {ItemColumns}, i.Content_Bytes, i.Modified_Date, i.ModifiedBy_User_Name,
       COALESCE((SELECT MAX(v.RaftItemVersion_Number) FROM RaftItemVersions v WHERE v.RaftItem_Id = i.RaftItem_Id), 1) AS RaftItemVersion_Number
  FROM RaftItems i
 WHERE {ItemScope} AND i.RaftItemType_Code = @RaftItemType_Code AND lower(i.RaftItem_Name) = lower(@RaftItem_Name)",
                new { Raft_Id, Application_Id, RaftItemType_Code, RaftItem_Name });

            /// <summary>Every version of the item, newest first (an item written without versions has its content as version 1).</summary>
            public Task<List<RaftItems>> Rafts_GetRaftItemVersionsAsync(int Raft_Id, int? Application_Id, int RaftItemType_Code, string RaftItem_Name) => this.QueryAsync<RaftItems>(
                $@"SELECT {ItemColumns}, COALESCE(v.Content_Bytes, i.Content_Bytes) AS Content_Bytes, COALESCE(v.Modified_Date, i.Modified_Date) AS Modified_Date,
       COALESCE(v.ModifiedBy_User_Name, i.ModifiedBy_User_Name) AS ModifiedBy_User_Name, COALESCE(v.RaftItemVersion_Number, 1) AS RaftItemVersion_Number
  FROM RaftItems i
  LEFT JOIN RaftItemVersions v ON v.RaftItem_Id = i.RaftItem_Id
 WHERE {ItemScope} AND i.RaftItemType_Code = @RaftItemType_Code AND lower(i.RaftItem_Name) = lower(@RaftItem_Name)
 ORDER BY v.RaftItemVersion_Number DESC",
                new { Raft_Id, Application_Id, RaftItemType_Code, RaftItem_Name });

            /// <summary>Writes a new version of the item, creating the item when it is missing.</summary>
            public Task Rafts_WriteRaftItemAsync(int Raft_Id, int? Application_Id, int RaftItemType_Code, string RaftItem_Name, byte[] Content_Bytes, string ModifiedBy_User_Name) => this.ExecuteAsync(
                @"WITH item AS (
    INSERT INTO RaftItems (Raft_Id, Application_Id, RaftItemType_Code, RaftItem_Name, Content_Bytes, Modified_Date, ModifiedBy_User_Name)
    VALUES (@Raft_Id, @Application_Id, @RaftItemType_Code, @RaftItem_Name, @Content_Bytes, now(), @ModifiedBy_User_Name)
    ON CONFLICT (Raft_Id, (COALESCE(Application_Id, 0)), RaftItemType_Code, (lower(RaftItem_Name)))
    DO UPDATE SET Content_Bytes = EXCLUDED.Content_Bytes, Modified_Date = EXCLUDED.Modified_Date, ModifiedBy_User_Name = EXCLUDED.ModifiedBy_User_Name
    RETURNING RaftItem_Id, Content_Bytes, Modified_Date, ModifiedBy_User_Name
)
INSERT INTO RaftItemVersions (RaftItem_Id, RaftItemVersion_Number, Content_Bytes, Modified_Date, ModifiedBy_User_Name)
SELECT item.RaftItem_Id, COALESCE((SELECT MAX(v.RaftItemVersion_Number) FROM RaftItemVersions v WHERE v.RaftItem_Id = item.RaftItem_Id), 0) + 1,
       item.Content_Bytes, item.Modified_Date, item.ModifiedBy_User_Name
  FROM item",
                new { Raft_Id, Application_Id, RaftItemType_Code, RaftItem_Name, Content_Bytes, ModifiedBy_User_Name });

            /// <summary>Removes the item with all its versions.</summary>
            public Task Rafts_DeleteRaftItemAsync(int Raft_Id, int? Application_Id, int RaftItemType_Code, string RaftItem_Name) => this.ExecuteAsync(
                $"DELETE FROM RaftItems i WHERE {ItemScope} AND i.RaftItemType_Code = @RaftItemType_Code AND lower(i.RaftItem_Name) = lower(@RaftItem_Name)",
                new { Raft_Id, Application_Id, RaftItemType_Code, RaftItem_Name });

            /// <summary>Gives the item a new name, keeping its versions.</summary>
            public Task Rafts_RenameRaftItemAsync(int Raft_Id, int? Application_Id, int RaftItemType_Code, string RaftItem_Name, string New_RaftItem_Name) => this.ExecuteAsync(
                $"UPDATE RaftItems i SET RaftItem_Name = @New_RaftItem_Name WHERE {ItemScope} AND i.RaftItemType_Code = @RaftItemType_Code AND lower(i.RaftItem_Name) = lower(@RaftItem_Name)",
                new { Raft_Id, Application_Id, RaftItemType_Code, RaftItem_Name, New_RaftItem_Name });
        }
    }
}
