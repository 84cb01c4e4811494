/*
 * Holds three code domains of the Executions table: mode, run state and status. Each is a set of
 * one-letter constants with display names. Every class keeps its pairs in a private array and
 * hands them to DomainBase.GetName, so lookups behave the same across all three: ordinal,
 * case-sensitive, linear, and falling back to the code itself.
 */
using System.Collections.Generic;
using System.Linq;

namespace Privobex.BuildMaster.Data.Domains
{
    /// <summary>
    /// The codes of a domain column and their display names.
    /// </summary>
    public abstract class DomainBase
    {
        /// <summary>
        /// FirstOrDefault on KeyValuePair structs yields a pair with a null Value when nothing
        /// matches, and ?? then returns the code. So GetName(values, "Z") gives "Z", and a null
        /// code gives null since no key is null. The private protected modifier limits callers to
        /// subclasses in this assembly.
        /// </summary>
        private protected static string GetName(IReadOnlyList<KeyValuePair<string, string>> values, string code) =>
            values.FirstOrDefault(v => v.Key == code).Value ?? code;
    }

    /// <summary>Executions.ExecutionMode_Code.</summary>
    public sealed class ExecutionMode : DomainBase
    {
        /// <summary>
        /// ExecutionModel's titles switch on the literals "S", "B" and "M", which must stay equal
        /// to PipelineStage, Deployment and Manual.
        /// </summary>
        public const string Deployment = "B";
        public const string DatabaseChangeScript = "D";
        public const string Manual = "M";
        public const string BuildTrigger = "T";
        public const string EventListener = "E";
        public const string RetentionPolicy = "R";
        public const string PipelineStage = "S";

        private static readonly KeyValuePair<string, string>[] values =
        {
            new KeyValuePair<string, string>(Deployment, "Deployment"),
            new KeyValuePair<string, string>(DatabaseChangeScript, "Database Change Script"),
            new KeyValuePair<string, string>(Manual, "Manual"),
            new KeyValuePair<string, string>(BuildTrigger, "Build Trigger"),
            new KeyValuePair<string, string>(EventListener, "Event Listener"),
            new KeyValuePair<string, string>(RetentionPolicy, "Retention Policy"),
            new KeyValuePair<string, string>(PipelineStage, "Pipeline Stage")
        };

        public static IEnumerable<string> GetValues() => values.Select(v => v.Key);
        public static string GetName(string code) => GetName(values, code);
    }

    /// <summary>Executions.ExecutionRunState_Code.</summary>
    public sealed class ExecutionRunState : DomainBase
    {
        public const string Pending = "P";
        public const string Executing = "X";
        /// <summary>
        /// ExecutionModel tests the run state against the literal "C" rather than this constant, so
        /// changing these letters means changing those checks too.
        /// </summary>
        public const string Completed = "C";

        private static readonly KeyValuePair<string, string>[] values =
        {
            new KeyValuePair<string, string>(Pending, "Pending"),
            new KeyValuePair<string, string>(Executing, "Executing"),
            new KeyValuePair<string, string>(Completed, "Completed")
        };

        public static IEnumerable<string> GetValues() => values.Select(v => v.Key);
        public static string GetName(string code) => GetName(values, code);
    }

    /// <summary>Executions.ExecutionStatus_Code.</summary>
    public sealed class ExecutionStatus : DomainBase
    {
        public const string Normal = "S";
        public const string Warning = "W";
        public const string Error = "E";

        private static readonly KeyValuePair<string, string>[] values =
        {
            new KeyValuePair<string, string>(Normal, "Normal"),
            new KeyValuePair<string, string>(Warning, "Warning"),
            new KeyValuePair<string, string>(Error, "Error")
        };

        public static IEnumerable<string> GetValues() => values.Select(v => v.Key);
        public static string GetName(string code) => GetName(values, code);
    }
}
