namespace Privobex.BuildMaster.Pipelines
{
    /// <summary>OtterScript run after a stage's targets are deployed; with <see cref="RunOnFail"/>, only when the deployment failed.</summary>
    public sealed class PipelinePostDeploymentStep
    {
        public PipelinePostDeploymentStep()
        {
        }
        public PipelinePostDeploymentStep(string script, bool runOnFail)
        {
            this.Script = script;
            this.RunOnFail = runOnFail;
        }

        public string Script { get; set; }
        public bool RunOnFail { get; set; }
    }
}
