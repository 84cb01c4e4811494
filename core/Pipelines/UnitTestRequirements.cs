namespace Privobex.BuildMaster.Pipelines
{
    public enum UnitTestRequirements
    {
        None,
        /// <summary>Every unit test passed.</summary>
        Strict,
        AllPass = Strict,
        /// <summary>No unit test failed (inconclusive ones allowed).</summary>
        NonFailing,
        NoneFail = NonFailing
    }
}
