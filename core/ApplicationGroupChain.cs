using System.Collections.Generic;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster
{
    /// <summary>
    /// The application groups by id, walked up through their parents. A group whose parent chain
    /// comes back to itself stops where it repeats.
    /// </summary>
    public sealed class ApplicationGroupChain
    {
        private readonly IDictionary<int, ApplicationGroups> groups;

        public ApplicationGroupChain(IDictionary<int, ApplicationGroups> groups)
        {
            this.groups = groups;
        }

        /// <summary>The group itself, then its parent, its parent's parent... up to a top-level group.</summary>
        public IEnumerable<ApplicationGroups> GetAncestors(int applicationGroupId)
        {
            var seen = new HashSet<int>();
            int? id = applicationGroupId;
            while (id != null && seen.Add(id.Value) && this.groups.TryGetValue(id.Value, out var group))
            {
                yield return group;
                id = group.Parent_ApplicationGroup_Id;
            }
        }

        /// <summary>Whether the group is <paramref name="ancestorGroupId"/> or lies below it.</summary>
        public bool IsDescendantOfGroup(int ancestorGroupId, int applicationGroupId)
        {
            foreach (var group in this.GetAncestors(applicationGroupId))
            {
                if (group.ApplicationGroup_Id == ancestorGroupId)
                    return true;
            }
            return false;
        }
    }
}
