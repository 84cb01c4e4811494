/*
 * Mutable holder for one parsed argument; a null EnableDisable means no flag state was given.
 */
namespace Privobex.Consolation
{
    internal sealed class ProcessedArgument
    {
        public string Name { get; set; }
        public bool IsOption { get; set; }
        public string OptionValue { get; set; }
        public bool? EnableDisable { get; set; }
        public string RawValue { get; set; }
    }
}
