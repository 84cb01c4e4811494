using System;
using System.Collections.Generic;
using System.Linq;

namespace Privobex.BuildMaster.Pipelines
{
    public static class PipelineStageExtensions
    {
        /// <summary>The stage of that name (any case); null when there is none or the name is empty.</summary>
        public static PipelineStage TryGetStage(this IEnumerable<PipelineStage> stages, string stageName)
        {
            if (stages == null || string.IsNullOrEmpty(stageName))
                return null;
            return stages.FirstOrDefault(s => string.Equals(s.Name, stageName, StringComparison.OrdinalIgnoreCase));
        }
    }
}
