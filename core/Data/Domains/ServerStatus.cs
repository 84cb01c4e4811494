/*
 * Maps the five-letter codes of a server's status to display names. In each name only the first
 * word is capitalized, as in "Forced update".
 */
using System.Collections.Generic;
using System.Linq;

namespace Privobex.BuildMaster.Data.Domains
{
    /// <summary>Servers.ServerStatus_Code: the state of a server's agent, set by the server checker.</summary>
    public sealed class ServerStatus : DomainBase
    {
        /// <summary>
        /// Each code is five upper-case letters. A stored code of another case or length matches
        /// none of these constants, and GetName returns it as given.
        /// </summary>
        public const string CheckingStatus = "CHKST";
        public const string Error = "ERROR";
        public const string Executing = "EXECU";
        public const string ForcedUpdate = "FORCE";
        public const string Locked = "LOCKD";
        public const string Outdated = "OUTDT";
        public const string Ready = "READY";
        /// <summary>
        /// Unknown is an ordinary code with the name "Unknown". It is not what GetName returns for
        /// an unrecognized code; that result is the code itself.
        /// </summary>
        public const string Unknown = "UNKWN";
        public const string Updating = "UPDAT";

        private static readonly KeyValuePair<string, string>[] values =
        {
            new KeyValuePair<string, string>(CheckingStatus, "Checking status"),
            new KeyValuePair<string, string>(Error, "Error"),
            new KeyValuePair<string, string>(Executing, "Executing"),
            new KeyValuePair<string, string>(ForcedUpdate, "Forced update"),
            new KeyValuePair<string, string>(Locked, "Locked"),
            new KeyValuePair<string, string>(Outdated, "Outdated"),
            new KeyValuePair<string, string>(Ready, "Ready"),
            new KeyValuePair<string, string>(Unknown, "Unknown"),
            new KeyValuePair<string, string>(Updating, "Updating")
        };

        public static IEnumerable<string> GetValues() => values.Select(v => v.Key);
        public static string GetName(string code) => GetName(values, code);
    }
}
