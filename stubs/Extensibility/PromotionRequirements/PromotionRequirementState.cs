namespace Privobex.Extensibility.PromotionRequirements
{
    /// <summary>Whether a build meets a promotion requirement.</summary>
    public enum PromotionRequirementState
    {
        Unknown,
        Passed,
        Failed
    }
}
