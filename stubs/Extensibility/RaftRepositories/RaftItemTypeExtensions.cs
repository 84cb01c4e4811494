// Replacement for the outside Privobex.Extensibility library (only the members the project calls).
using System.Collections.Generic;

namespace Privobex.Extensibility.RaftRepositories
{
    public static class RaftItemTypeExtensions
    {
        private static readonly Dictionary<RaftItemType, string> names = new Dictionary<RaftItemType, string>
        {
            [RaftItemType.Module] = "Module",
            [RaftItemType.Script] = "Script",
            [RaftItemType.DeploymentPlan] = "DeploymentPlan",
            [RaftItemType.Pipeline] = "Pipeline",
            [RaftItemType.ReleaseTemplate] = "ReleaseTemplate",
            [RaftItemType.TextTemplate] = "TextTemplate",
            [RaftItemType.SecureResource] = "SecureResource",
            [RaftItemType.ScriptAssets] = "ScriptAssets",
            [RaftItemType.PowerShellPlatform] = "PowerShellPlatform"
        };

        /// <summary>
        /// The type's one name (the enum has several names for some values, and ToString may give any
        /// of them): the folder name of the type in directory rafts and zip files.
        /// </summary>
        public static string GetCanonicalName(this RaftItemType type) => names.TryGetValue(type, out var name) ? name : ((int)type).ToString();
    }
}
