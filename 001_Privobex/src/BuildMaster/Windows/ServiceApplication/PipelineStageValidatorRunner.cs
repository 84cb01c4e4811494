using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    /// <summary>
    /// Checks again the promotion requirements of builds waiting for a scheduled promotion, so a
    /// promotion goes ahead as soon as its requirements are met. Run with a build id (a change to
    /// that build's approvals or checks), only that build is checked.
    /// </summary>
    [DisplayName("Pipeline Stage Validator")]
    [Description("Verifies pipeline stage requirements of builds with pending promotions and promotes those that are met.")]
    internal sealed class PipelineStageValidatorRunner : Privobex.TaskRunnerWithLoupe
    {
        public override TimeSpan? TimedInterval => TimeSpan.FromMinutes(5);

        public override TimeSpan StartupDelay => TimeSpan.FromMinutes(1);

        protected override Task RunAsync(System.Threading.CancellationToken cancellationToken, object arguments)
        {
            var buildId = arguments is int id ? id : (int?)null;
            return ScheduledPromotionRunner.PromoteDueAsync(this, buildId);
        }
    }
}
