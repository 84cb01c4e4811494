using Privobex.BuildMaster.Data.Tables;
using Privobex.Extensibility.IssueSources;
using Privobex.Serialization;

namespace Privobex.BuildMaster
{
    partial class Factory
    {
        /// <summary>
        /// The issue source stored in the row.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">The row is missing, or its type can't be loaded.</exception>
        public static IssueSource CreateIssueSource(IssueSources_Extended issueSource)
        {
            if (issueSource == null)
                throw new System.InvalidOperationException("The issue source was not found.");

            return Persistence.DeserializeFromPersistedObjectXml<IssueSource>(issueSource.IssueSource_Configuration, true)
                ?? throw new System.InvalidOperationException($"The issue source {issueSource.IssueSource_Name} could not be loaded.");
        }
    }
}
