using Privobex.BuildMaster.Rafts;
using Privobex.Extensibility.VariableFunctions;

namespace Privobex.BuildMaster
{
    /// <summary>The BuildMaster scope of a lookup: application group, application, deployable, release, build, promotion, pipeline and stage, besides the function context's ids.</summary>
    public interface IBuildMasterContext : IVariableFunctionContext
    {
        int? ApplicationGroupId { get; }
        int? ApplicationId { get; }
        int? DeployableId { get; }
        int? PromotionId { get; }
        int? ReleaseId { get; }
        int? BuildId { get; }
        RaftItemId PipelineId { get; }
        string PipelineStageName { get; }
    }
}
