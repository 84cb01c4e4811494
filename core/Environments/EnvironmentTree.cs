using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Environments
{
    /// <summary>
    /// The environments as a tree by their parent environment: the root has no environment, its children
    /// are the environments with no parent; siblings in display order.
    /// </summary>
    public sealed class EnvironmentTree
    {
        private readonly Dictionary<int, EnvironmentTreeNode> nodes;

        private EnvironmentTree(IEnumerable<Environments_Extended> environments)
        {
            var list = environments.ToList();
            this.Root = new EnvironmentTreeNode(null, 0);
            this.nodes = new Dictionary<int, EnvironmentTreeNode>();
            this.AddChildren(this.Root, list, null);
        }

        public EnvironmentTreeNode Root { get; }

        /// <summary>The tree of the environments in the database.</summary>
        public static EnvironmentTree Create() => new EnvironmentTree(DB.Environments_GetEnvironments());

        /// <summary>The environment's node, or null when it is null or not in the tree.</summary>
        public EnvironmentTreeNode TryGetNode(Environments_Extended environment)
        {
            if (environment == null)
                return null;
            this.nodes.TryGetValue(environment.Environment_Id, out var node);
            return node;
        }

        private void AddChildren(EnvironmentTreeNode parent, List<Environments_Extended> all, int? parentId)
        {
            // An environment whose parent is missing (or that is its own ancestor) is placed under the root.
            var children = all.Where(e => !this.nodes.ContainsKey(e.Environment_Id) && (e.Parent_Environment_Id == parentId
                    || parentId == null && e.Parent_Environment_Id != null && !all.Any(p => p.Environment_Id == e.Parent_Environment_Id)))
                .OrderBy(e => e.Display_Order ?? int.MaxValue)
                .ThenBy(e => e.Environment_Name)
                .ToList();
            foreach (var env in children)
            {
                var node = new EnvironmentTreeNode(env, parent.Depth + 1);
                this.nodes[env.Environment_Id] = node;
                parent.ChildList.Add(node);
            }
            foreach (var node in parent.ChildList)
                this.AddChildren(node, all, node.Environment.Environment_Id);
        }
    }
}
