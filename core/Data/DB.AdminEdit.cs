/*
 * Administrators' corrections to the status of builds, releases and executions: each static method
 * forwards to the default Context, which runs a single UPDATE.
 */
namespace Privobex.BuildMaster.Data
{
    partial class DB
    {
        /// <summary>
        /// The SQL maps a status name to its one-letter code; a name other than Active, Rejected or
        /// Deployed fails the IN test, so no row is changed rather than the code being set to null.
        /// </summary>
        public static void AdminEdit_UpdateBuildStatus(int buildId, string buildStatusName) => Context.Default.AdminEdit_UpdateBuildStatus(buildId, buildStatusName);
        /// <summary>
        /// A release is found by application and number, with Active, Cancelled and Deployed as the
        /// accepted names; a null application id matches no row, as SQL's = with NULL is never
        /// true.
        /// </summary>
        public static void AdminEdit_UpdateReleaseStatus(int? applicationId, string releaseNumber, string releaseStatusName) => Context.Default.AdminEdit_UpdateReleaseStatus(applicationId, releaseNumber, releaseStatusName);
        /// <summary>
        /// The execution's status code is stored as given, with no name-to-code mapping.
        /// </summary>
        public static void AdminEdit_UpdateExecutionStatus(int executionId, string executionStatusCode) => Context.Default.AdminEdit_UpdateExecutionStatus(executionId, executionStatusCode);

        partial class Context
        {
            /// <summary>Sets the build's status (Active, Rejected, Deployed) as an administrator's correction.</summary>
            public void AdminEdit_UpdateBuildStatus(int buildId, string buildStatusName) => this.Execute(
                "UPDATE Builds SET BuildStatus_Code = CASE @buildStatusName WHEN 'Active' THEN 'A' WHEN 'Rejected' THEN 'R' WHEN 'Deployed' THEN 'D' END WHERE Build_Id = @buildId"
                + " AND @buildStatusName IN ('Active', 'Rejected', 'Deployed')",
                new { buildId, buildStatusName });

            /// <summary>Sets the execution's status (an ExecutionStatus code) as an administrator's correction.</summary>
            public void AdminEdit_UpdateExecutionStatus(int executionId, string executionStatusCode) => this.Execute(
                "UPDATE Executions SET ExecutionStatus_Code = @executionStatusCode WHERE Execution_Id = @executionId", new { executionId, executionStatusCode });

            /// <summary>Sets the release's status (Active, Cancelled, Deployed) as an administrator's correction.</summary>
            public void AdminEdit_UpdateReleaseStatus(int? applicationId, string releaseNumber, string releaseStatusName) => this.Execute(
                "UPDATE Releases SET ReleaseStatus_Code = CASE @releaseStatusName WHEN 'Active' THEN 'A' WHEN 'Cancelled' THEN 'C' WHEN 'Deployed' THEN 'D' END"
                + " WHERE Application_Id = @applicationId AND Release_Number = @releaseNumber AND @releaseStatusName IN ('Active', 'Cancelled', 'Deployed')",
                new { applicationId, releaseNumber, releaseStatusName });
        }
    }
}
