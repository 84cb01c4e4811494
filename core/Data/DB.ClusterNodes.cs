/*
 * Keeps one row per machine component, keyed by name plus type, and picks a single primary service
 * node among them. Nodes register or refresh with ClusterNodes_CreateOrUpdate, an upsert that also
 * moves LastUpdated_Date to the database's now(). That timestamp is the heartbeat
 * ClusterNodes_CheckPrimaryAsync compares against its staleness window, so a primary stays fresh
 * only while it keeps calling the upsert. The DB statics forward to Context.Default, and the async
 * forms run the same SQL.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data
{
    partial class DB
    {
        public static List<ClusterNodes> ClusterNodes_GetNodes(string NodeType_Code = null) => Context.Default.ClusterNodes_GetNodes(NodeType_Code);
        public static Task<List<ClusterNodes>> ClusterNodes_GetNodesAsync(string NodeType_Code = null) => Context.Default.ClusterNodes_GetNodesAsync(NodeType_Code);
        public static int ClusterNodes_CreateOrUpdate(string Node_Name, string NodeType_Code, string Node_Configuration) => Context.Default.ClusterNodes_CreateOrUpdate(Node_Name, NodeType_Code, Node_Configuration);
        public static Task<int> ClusterNodes_CreateOrUpdateAsync(string Node_Name, string NodeType_Code, string Node_Configuration) => Context.Default.ClusterNodes_CreateOrUpdateAsync(Node_Name, NodeType_Code, Node_Configuration);
        public static void ClusterNodes_DeleteNode(string Node_Name, string NodeType_Code) => Context.Default.ClusterNodes_DeleteNode(Node_Name, NodeType_Code);
        public static void ClusterNodes_SetMessengerEndpoint(int ClusterNode_Id, string MessengerEndpointAddress_Text) => Context.Default.ClusterNodes_SetMessengerEndpoint(ClusterNode_Id, MessengerEndpointAddress_Text);
        /// <summary>
        /// The UPDATE runs only when no other service node ('S') is marked primary with
        /// LastUpdated_Date inside the last Stale_Minutes. It then sets every service node's flag
        /// to whether it is this node. The second statement reads this node's flag, giving FALSE if
        /// the row is missing. Example, Stale_Minutes 5: another primary last seen 10 minutes ago
        /// is stale, so this node takes over and that node's flag is cleared. If it was seen 2
        /// minutes ago, nothing changes and this node reads its current flag.
        /// </summary>
        public static Task<bool> ClusterNodes_CheckPrimaryAsync(int ClusterNode_Id, int Stale_Minutes) => Context.Default.ClusterNodes_CheckPrimaryAsync(ClusterNode_Id, Stale_Minutes);

        partial class Context
        {
            /// <summary>
            /// A null NodeType_Code returns every node; otherwise only nodes of that type come
            /// back. Rows are ordered by name, then type.
            /// </summary>
            private const string GetNodesSql = "SELECT ClusterNode_Id, Node_Name, NodeType_Code, Node_Configuration, MessengerEndpointAddress_Text, Primary_Indicator, LastUpdated_Date FROM ClusterNodes WHERE @NodeType_Code::text IS NULL OR NodeType_Code = @NodeType_Code ORDER BY Node_Name, NodeType_Code";
            /// <summary>
            /// The ON CONFLICT target is the (Node_Name, NodeType_Code) pair. A second call for the
            /// same pair updates configuration and heartbeat instead of adding a row, and RETURNING
            /// gives the existing id.
            /// </summary>
            private const string CreateOrUpdateSql = "INSERT INTO ClusterNodes (Node_Name, NodeType_Code, Node_Configuration, LastUpdated_Date) VALUES (@Node_Name, @NodeType_Code, @Node_Configuration, now())" +
                " ON CONFLICT (Node_Name, NodeType_Code) DO UPDATE SET Node_Configuration = EXCLUDED.Node_Configuration, LastUpdated_Date = EXCLUDED.LastUpdated_Date RETURNING ClusterNode_Id";

            public List<ClusterNodes> ClusterNodes_GetNodes(string NodeType_Code = null) => this.Query<ClusterNodes>(GetNodesSql, new { NodeType_Code });
            public Task<List<ClusterNodes>> ClusterNodes_GetNodesAsync(string NodeType_Code = null) => this.QueryAsync<ClusterNodes>(GetNodesSql, new { NodeType_Code });

            /// <summary>
            /// Registers the component of the named machine, or refreshes its configuration and
            /// heartbeat (LastUpdated_Date, by the database's clock); returns its id.
            /// </summary>
            public int ClusterNodes_CreateOrUpdate(string Node_Name, string NodeType_Code, string Node_Configuration) => this.Scalar<int>(CreateOrUpdateSql, new { Node_Name, NodeType_Code, Node_Configuration });
            public Task<int> ClusterNodes_CreateOrUpdateAsync(string Node_Name, string NodeType_Code, string Node_Configuration) => this.ScalarAsync<int>(CreateOrUpdateSql, new { Node_Name, NodeType_Code, Node_Configuration });

            /// <summary>
            /// Deletes by the name-and-type pair rather than by id; the upsert's conflict key on
            /// that pair means it matches at most one row.
            /// </summary>
            public void ClusterNodes_DeleteNode(string Node_Name, string NodeType_Code) => this.Execute("DELETE FROM ClusterNodes WHERE Node_Name = @Node_Name AND NodeType_Code = @NodeType_Code", new { Node_Name, NodeType_Code });

            /// <summary>
            /// NULLIF stores an empty string as NULL, so clearing the endpoint with "" or with null
            /// leaves the same value.
            /// </summary>
            public void ClusterNodes_SetMessengerEndpoint(int ClusterNode_Id, string MessengerEndpointAddress_Text) => this.Execute("UPDATE ClusterNodes SET MessengerEndpointAddress_Text = NULLIF(@MessengerEndpointAddress_Text, '') WHERE ClusterNode_Id = @ClusterNode_Id", new { ClusterNode_Id, MessengerEndpointAddress_Text });

            /// <summary>
            /// The failover rule: when no other service node is primary with a heartbeat newer than
            /// <paramref name="Stale_Minutes"/> (by the database's clock), this node becomes the one
            /// primary service node. Returns whether this node is primary afterwards.
            /// </summary>
            public Task<bool> ClusterNodes_CheckPrimaryAsync(int ClusterNode_Id, int Stale_Minutes) => this.ScalarAsync<bool>(
                "UPDATE ClusterNodes SET Primary_Indicator = (ClusterNode_Id = @ClusterNode_Id) WHERE NodeType_Code = 'S'" +
                " AND NOT EXISTS (SELECT 1 FROM ClusterNodes p WHERE p.NodeType_Code = 'S' AND p.Primary_Indicator AND p.ClusterNode_Id <> @ClusterNode_Id AND p.LastUpdated_Date >= now() - make_interval(mins => @Stale_Minutes));" +
                "SELECT COALESCE((SELECT Primary_Indicator FROM ClusterNodes WHERE ClusterNode_Id = @ClusterNode_Id), FALSE)",
                new { ClusterNode_Id, Stale_Minutes });
        }
    }
}
