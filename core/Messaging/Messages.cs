using System;
using System.IO;
using System.Linq;
using Privobex.Diagnostics;
using Privobex.ServiceMessaging;

namespace Privobex.BuildMaster.Messaging
{
    /// <summary>
    /// Tells the service to drop its cached configuration values.
    /// </summary>
    [Serializable]
    public sealed class ReapplyConfigurationMessage : ServiceMessage
    {
    }

    /// <summary>
    /// Runs the task runner with this display name now.
    /// </summary>
    [Serializable]
    public sealed class RunExecuterMessage : ServiceMessage
    {
        public RunExecuterMessage(string name) => this.Name = name;
        public string Name { get; }
    }

    /// <summary>
    /// Keeps the service forwarding its log messages to the web application for one more minute.
    /// </summary>
    [Serializable]
    public sealed class EnableServiceLoggingMessage : ServiceMessage
    {
    }

    /// <summary>
    /// Asks for the status of a running execution; the response is its ActiveExecutionStatus.
    /// </summary>
    [Serializable]
    public sealed class GetExecutionStatusMessage : ServiceMessage
    {
        public GetExecutionStatusMessage(int executionId) => this.ExecutionId = executionId;
        public int ExecutionId { get; }
    }

    /// <summary>
    /// Asks for the status of every task runner; the response is a TaskRunnerStatus[].
    /// </summary>
    [Serializable]
    public sealed class GetExecuterStatusMessage : ServiceMessage
    {
    }

    /// <summary>
    /// Asks the service to try its database again; it answers with a DatabaseOkMessage when it can.
    /// </summary>
    [Serializable]
    public sealed class RecheckDatabaseConnectionMessage : ServiceMessage
    {
    }

    [Serializable]
    public sealed class RunPromotionRequirementVerifierExecuterMessage : ServiceMessage
    {
        public RunPromotionRequirementVerifierExecuterMessage(int? buildId) => this.BuildId = buildId;
        public int? BuildId { get; }
    }

    /// <summary>
    /// Pulls issues now from one issue source, or from every source of an application or release.
    /// </summary>
    [Serializable]
    public sealed class RunIssueSourceExecutionMessage : ServiceMessage
    {
        public RunIssueSourceExecutionMessage(int? issueSourceId, int? applicationId, int? releaseId)
        {
            this.IssueSourceId = issueSourceId;
            this.ApplicationId = applicationId;
            this.ReleaseId = releaseId;
        }

        public int? IssueSourceId { get; }
        public int? ApplicationId { get; }
        public int? ReleaseId { get; }
    }

    /// <summary>
    /// Checks one repository monitor now (all of them when Id is null).
    /// </summary>
    [Serializable]
    public sealed class RunRepositoryMonitorMessage : ServiceMessage
    {
        public RunRepositoryMonitorMessage(int? id) => this.Id = id;
        public int? Id { get; }
    }

    [Serializable]
    public sealed class RestartServiceMessage : ServiceMessage
    {
    }

    /// <summary>
    /// Answered with an empty response by a running service.
    /// </summary>
    [Serializable]
    public sealed class HeartbeatMessage : ServiceMessage
    {
    }

    /// <summary>
    /// Asks for the drive (root) names of a server; the response is a string[].
    /// </summary>
    [Serializable]
    public sealed class GetServerDriveInfosMessage : ServiceMessage
    {
        public GetServerDriveInfosMessage(int serverId) => this.ServerId = serverId;
        public int ServerId { get; }

        /// <summary>
        /// The roots of this machine's file systems (for example C:\ on Windows, / on Linux).
        /// </summary>
        public static string[] GetDriveNames() => DriveInfo.GetDrives().Select(d => d.Name).ToArray();
    }

    /// <summary>
    /// Asks for the entries of a directory on a server; the response is a SlimFileSystemInfo[].
    /// </summary>
    [Serializable]
    public sealed class GetServerFileSystemInfosMessage : ServiceMessage
    {
        public GetServerFileSystemInfosMessage(int serverId, bool incluseFiles, string path)
        {
            this.ServerId = serverId;
            this.IncluseFiles = incluseFiles;
            this.Path = path;
        }

        public int ServerId { get; }
        public bool IncluseFiles { get; }
        public string Path { get; }
    }

    /// <summary>
    /// Sent by the service when it started without a database connection.
    /// </summary>
    [Serializable]
    public sealed class DatabaseConnectionErrorMessage : ServiceMessage
    {
        public DatabaseConnectionErrorMessage(string errorMessage) => this.ErrorMessage = errorMessage;
        public string ErrorMessage { get; }
    }

    [Serializable]
    public sealed class DatabaseOkMessage : ServiceMessage
    {
    }

    /// <summary>
    /// One line of the service's log, forwarded to the web application.
    /// </summary>
    [Serializable]
    public sealed class ServiceLogMessage : ServiceMessage
    {
        public ServiceLogMessage(MessageLevel level, string message)
        {
            this.Level = level;
            this.Message = message;
        }

        public MessageLevel Level { get; }
        public string Message { get; }
    }
}
