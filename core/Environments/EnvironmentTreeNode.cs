using System.Collections.Generic;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Environments
{
    /// <summary>An environment in the <see cref="EnvironmentTree"/> (none for the root), with its depth (root 0).</summary>
    public sealed class EnvironmentTreeNode
    {
        internal EnvironmentTreeNode(Environments_Extended environment, int depth)
        {
            this.Environment = environment;
            this.Depth = depth;
        }

        public Environments_Extended Environment { get; }
        public int Depth { get; }
        public IReadOnlyList<EnvironmentTreeNode> Children => this.ChildList;

        internal List<EnvironmentTreeNode> ChildList { get; } = new List<EnvironmentTreeNode>();
    }
}
