-- Repository monitors (and scheduled jobs), retention policies, scheduled promotions.
-- Application_Id/ApplicationGroup_Id/Build_Id name rows of the executions area's tables.
CREATE TABLE RepositoryMonitors (
    RepositoryMonitor_Id SERIAL PRIMARY KEY,
    RepositoryMonitor_Name VARCHAR(255) NOT NULL,
    RepositoryMonitor_Configuration TEXT NULL,
    Application_Id INT NULL,
    ApplicationGroup_Id INT NULL,
    ExecuteOn_Server_Id INT NULL REFERENCES Servers (Server_Id) ON DELETE SET NULL,
    Plan_Name VARCHAR(255) NULL,
    Active_Indicator BOOLEAN NOT NULL DEFAULT TRUE,
    LastChecked_Date TIMESTAMPTZ NULL,
    LastCheck_Result_Text TEXT NULL
);

CREATE TABLE RepositoryMonitorStates (
    RepositoryMonitor_Id INT NOT NULL REFERENCES RepositoryMonitors (RepositoryMonitor_Id) ON DELETE CASCADE,
    Branch_Name VARCHAR(255) NOT NULL,
    RepositoryState_Configuration TEXT NULL,
    PRIMARY KEY (RepositoryMonitor_Id, Branch_Name)
);

-- PurgeWindow_Start_Minutes count from UTC midnight; no window means any time of day.
CREATE TABLE RetentionPolicies (
    RetentionPolicy_Id SERIAL PRIMARY KEY,
    RetentionPolicy_Name VARCHAR(255) NULL,
    PurgeType_Code CHAR(1) NOT NULL,
    PurgeIn_Application_Id INT NULL,
    PurgeIn_ApplicationGroup_Id INT NULL,
    PurgeIn_OnlyDeployedReleases_Indicator BOOLEAN NOT NULL DEFAULT FALSE,
    PurgeIn_OnlyRejectedBuilds_Indicator BOOLEAN NOT NULL DEFAULT FALSE,
    PurgeOrphanedArtifacts_Indicator BOOLEAN NULL,
    PurgeIn_Pipeline_Name VARCHAR(255) NULL,
    PurgeIn_Environment_Id INT NULL REFERENCES Environments (Environment_Id) ON DELETE SET NULL,
    Retention_Count INT NULL,
    Retention_Size BIGINT NULL,
    Retention_Days_Count INT NULL,
    PurgeWindow_Start_Minutes INT NULL,
    PurgeWindow_Duration_Minutes INT NULL,
    Active_Indicator BOOLEAN NOT NULL DEFAULT TRUE,
    LastRun_Date TIMESTAMPTZ NULL
);

-- A promotion of a build to a pipeline stage, to be made at PromoteOn_Date.
CREATE TABLE ScheduledPromotions (
    Build_Id INT NOT NULL,
    PipelineStage_Name VARCHAR(255) NOT NULL,
    PromoteOn_Date TIMESTAMPTZ NOT NULL,
    Scheduler_User_Name VARCHAR(255) NULL,
    Scheduled_Reason TEXT NULL,
    Variables_Xml TEXT NULL,
    PRIMARY KEY (Build_Id, PipelineStage_Name)
);
