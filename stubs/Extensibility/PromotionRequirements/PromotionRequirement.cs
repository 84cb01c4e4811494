// Replacement for the outside Privobex.Extensibility library (only the members the project calls).
using Privobex.Documentation;

namespace Privobex.Extensibility.PromotionRequirements
{
    /// <summary>
    /// A custom requirement a build must meet to enter a pipeline stage; extensions derive from it.
    /// </summary>
    public abstract class PromotionRequirement
    {
        public abstract RichDescription GetDescription();
    }
}
