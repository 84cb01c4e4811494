-- The stored procedures offered through the API, as the API reference page and the API method
-- table (ApiMethodInfo) list them: __BuildMaster_GetStoredProcInfo() returns their rows.
-- Internal_Indicator Y hides a procedure from the API.
CREATE TABLE ApiProcedures (
    StoredProc_Name VARCHAR(100) PRIMARY KEY,
    ReturnType_Name VARCHAR(20) NOT NULL,
    DataTableNames_Csv VARCHAR(500) NULL,
    OutputPropertyNames_Csv VARCHAR(500) NULL,
    Description_Text TEXT NULL,
    Remarks_Text TEXT NULL,
    Internal_Indicator CHAR(1) NOT NULL DEFAULT 'N'
);

CREATE FUNCTION __BuildMaster_GetStoredProcInfo()
RETURNS TABLE (StoredProc_Name VARCHAR, ReturnType_Name VARCHAR, DataTableNames_Csv VARCHAR, OutputPropertyNames_Csv VARCHAR,
               Description_Text TEXT, Remarks_Text TEXT, Internal_Indicator CHAR(1))
LANGUAGE SQL STABLE AS $$
    SELECT p.StoredProc_Name, p.ReturnType_Name, p.DataTableNames_Csv, p.OutputPropertyNames_Csv, p.Description_Text, p.Remarks_Text, p.Internal_Indicator
      FROM ApiProcedures p ORDER BY p.StoredProc_Name
$$;

INSERT INTO ApiProcedures (StoredProc_Name, ReturnType_Name, DataTableNames_Csv, Description_Text) VALUES
 ('ApplicationGroups_GetApplicationGroups', 'Table', 'ApplicationGroups', 'Gets the application groups.'),
 ('Applications_GetApplication', 'Set', 'Applications_Extended', 'Gets an application.'),
 ('Applications_GetApplications', 'Table', 'Applications_Extended', 'Gets the applications.'),
 ('Builds_GetBuilds', 'Table', 'Builds_Extended', 'Gets the builds of a release.'),
 ('Environments_GetEnvironments', 'Table', 'Environments_Extended', 'Gets the environments.'),
 ('Executions_GetExecution', 'Row', 'Executions_Extended', 'Gets an execution.'),
 ('Executions_GetExecutions', 'Table', 'Executions_Extended', 'Gets the newest executions, filtered by run state and status.'),
 ('Executions_GetLogEntries', 'Table', 'ScopedExecutionLogEntries', 'Gets the log entries of an execution.'),
 ('Issues_GetIssues', 'Table', 'Issues_Extended', 'Gets the issues of an application (of one release when a number is given).'),
 ('Releases_GetRelease', 'Set', 'Releases_Extended', 'Gets a release.'),
 ('Releases_GetReleases', 'Table', 'Releases_Extended', 'Gets the releases.'),
 ('Servers_GetServers', 'Table', 'Servers', 'Gets the servers.'),
 ('Variables_GetVariables', 'Table', 'Variables', 'Gets variables.');
