/*
 * A drop-down of the environments the current user may deploy to. It starts with a "(none)" entry
 * whose value is empty, then walks the environment tree depth-first from its root.
 */
using System.Linq;
using Privobex.BuildMaster.Environments;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    internal sealed class EnvironmentPicker : SelectList
    {
        public EnvironmentPicker()
        {
            var tree = EnvironmentTree.Create();

            this.Items.Add(new SelectListItem("(none)", ""));
            this.AddItemsRecursive(tree.Root);
        }

        /// <summary>
        /// At each level, environments with children come before leaf ones, and ties keep tree
        /// order because OrderBy is stable. Each item gets its parent's name as the fourth
        /// argument, null for top-level ones. A node the user cannot deploy to is skipped with its
        /// whole subtree, even if a descendant is permitted.
        /// </summary>
        private void AddItemsRecursive(EnvironmentTreeNode root, int depth = 0)
        {
            if (!root.Children.Any())
                return;

            foreach (var child in root.Children.OrderBy(c => c.Children.Any() ? 0 : 1))
            {
                if(WebUserContext.CanPerformTask(BuildMasterSecuredTask.UseDeployToEnvironment, child.Environment.Environment_Id, null))
                {
                    this.Items.Add(new SelectListItem(child.Environment.Environment_Name, child.Environment.Environment_Id.ToString(), false, root.Environment?.Environment_Name));
                    this.AddItemsRecursive(child, depth + 1);
                }
            }
        }

        public int? SelectedEnvironmentId
        {
            get => AH.ParseInt(this.SelectedValue);
            // A null value gives an empty string through Nullable.ToString, which matches the
            // "(none)" item's value.
            set => this.SelectedValue = value.ToString();
        }
    }
}
