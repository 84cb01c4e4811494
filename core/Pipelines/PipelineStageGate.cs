using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Privobex.Extensibility.PromotionRequirements;

namespace Privobex.BuildMaster.Pipelines
{
    /// <summary>
    /// What a build must meet to enter a stage: manual approvals by users and groups, automated
    /// checks, custom requirements, and the windows of time deployments may start in.
    /// </summary>
    public sealed class PipelineStageGate
    {
        public List<UserApproval> UserApprovals { get; set; } = new List<UserApproval>();
        public List<GroupApproval> GroupApprovals { get; set; } = new List<GroupApproval>();
        public AutomatedChecks AutomatedChecks { get; set; } = new AutomatedChecks();
        [JsonProperty(ItemTypeNameHandling = TypeNameHandling.Auto)]
        public List<PromotionRequirement> AutomaticApprovals { get; set; } = new List<PromotionRequirement>();
        public List<DeploymentWindow> DeploymentWindows { get; set; } = new List<DeploymentWindow>();

        [JsonIgnore]
        public bool HasManualApprovals => this.UserApprovals.Any() || this.GroupApprovals.Any();
        [JsonIgnore]
        public bool HasApprovals => this.HasManualApprovals || this.AutomaticApprovals.Any() || this.AutomatedChecks.HasChecks;
    }
}
