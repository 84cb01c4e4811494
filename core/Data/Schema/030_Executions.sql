-- Executions: applications, releases and builds (only what the execution views need), the executions
-- with their log scopes and entries, each mode's detail record, and event listeners.

CREATE TABLE ApplicationGroups (
    ApplicationGroup_Id SERIAL PRIMARY KEY,
    ApplicationGroup_Name VARCHAR(50) NOT NULL UNIQUE
);

CREATE TABLE Applications (
    Application_Id SERIAL PRIMARY KEY,
    Application_Name VARCHAR(50) NOT NULL UNIQUE,
    ApplicationGroup_Id INT NULL REFERENCES ApplicationGroups (ApplicationGroup_Id) ON DELETE SET NULL,
    Raft_Name VARCHAR(50) NULL,
    Active_Indicator BOOLEAN NOT NULL DEFAULT TRUE
);

CREATE TABLE Releases (
    Release_Id SERIAL PRIMARY KEY,
    Application_Id INT NOT NULL REFERENCES Applications (Application_Id) ON DELETE CASCADE,
    Release_Number VARCHAR(50) NOT NULL,
    Release_Name VARCHAR(50) NULL,
    Pipeline_Name VARCHAR(50) NULL,
    ReleaseStatus_Code CHAR(1) NOT NULL DEFAULT 'A',
    CreatedOn_Date TIMESTAMPTZ NOT NULL DEFAULT now(),
    CreatedBy_User_Name VARCHAR(50) NULL,
    UNIQUE (Application_Id, Release_Number)
);

CREATE TABLE Builds (
    Build_Id SERIAL PRIMARY KEY,
    Release_Id INT NOT NULL REFERENCES Releases (Release_Id) ON DELETE CASCADE,
    Build_Number VARCHAR(50) NOT NULL,
    Pipeline_Name VARCHAR(50) NULL,
    BuildStatus_Code CHAR(1) NOT NULL DEFAULT 'A',
    CreatedOn_Date TIMESTAMPTZ NOT NULL DEFAULT now(),
    CreatedBy_User_Name VARCHAR(50) NULL,
    UNIQUE (Release_Id, Build_Number)
);

-- ExecutionMode_Code: B deployment (pipeline stage target), D database change script, M manual,
-- T build trigger, E event listener, R retention policy, S pipeline stage.
-- ExecutionRunState_Code: P pending, X executing, C completed. ExecutionStatus_Code: S normal,
-- W warning, E error (null until completed).
CREATE TABLE Executions (
    Execution_Id SERIAL PRIMARY KEY,
    ExecutionMode_Code CHAR(1) NOT NULL,
    ExecutionRunState_Code CHAR(1) NOT NULL DEFAULT 'P',
    ExecutionStatus_Code CHAR(1) NULL,
    Start_Date TIMESTAMPTZ NOT NULL DEFAULT now(),
    End_Date TIMESTAMPTZ NULL,
    CanceledOn_Date TIMESTAMPTZ NULL,
    CanceledBy_User_Name VARCHAR(50) NULL,
    Application_Id INT NULL REFERENCES Applications (Application_Id) ON DELETE CASCADE,
    Release_Id INT NULL REFERENCES Releases (Release_Id) ON DELETE CASCADE,
    Build_Id INT NULL REFERENCES Builds (Build_Id) ON DELETE CASCADE,
    Environment_Id INT NULL REFERENCES Environments (Environment_Id) ON DELETE SET NULL,
    CreatedBy_User_Name VARCHAR(50) NULL
);
CREATE INDEX IX_Executions_RunState ON Executions (ExecutionRunState_Code, Start_Date);

-- Scope_Sequence numbers the scopes of one execution from 1; Scope_Name and LogEntry_Text are UTF-8.
CREATE TABLE ExecutionLogScopes (
    Execution_Id INT NOT NULL REFERENCES Executions (Execution_Id) ON DELETE CASCADE,
    Scope_Sequence INT NOT NULL,
    Parent_Scope_Sequence INT NULL,
    Scope_Name BYTEA NOT NULL,
    Start_Date TIMESTAMPTZ NOT NULL,
    End_Date TIMESTAMPTZ NULL,
    PRIMARY KEY (Execution_Id, Scope_Sequence)
);

-- LogEntry_Level as Privobex.Diagnostics.MessageLevel.
CREATE TABLE ExecutionLogEntries (
    Execution_Id INT NOT NULL,
    Scope_Sequence INT NOT NULL,
    LogEntry_Sequence INT NOT NULL,
    LogEntry_Level INT NOT NULL,
    LogEntry_Text BYTEA NOT NULL,
    LogEntry_Date TIMESTAMPTZ NOT NULL,
    PRIMARY KEY (Execution_Id, LogEntry_Sequence),
    FOREIGN KEY (Execution_Id, Scope_Sequence) REFERENCES ExecutionLogScopes (Execution_Id, Scope_Sequence) ON DELETE CASCADE
);

CREATE TABLE PipelineStageDeploymentExecutions (
    Execution_Id INT PRIMARY KEY REFERENCES Executions (Execution_Id) ON DELETE CASCADE,
    PipelineStage_Name VARCHAR(50) NOT NULL
);

CREATE TABLE PipelineStageTargetExecutions (
    Execution_Id INT PRIMARY KEY REFERENCES Executions (Execution_Id) ON DELETE CASCADE,
    PipelineStageDeploymentExecution_Id INT NULL REFERENCES PipelineStageDeploymentExecutions (Execution_Id) ON DELETE CASCADE,
    PipelineStage_Name VARCHAR(50) NOT NULL,
    Plan_Name VARCHAR(255) NULL,
    PipelineStageTarget_Index INT NULL
);

CREATE TABLE ManualExecutions (
    Execution_Id INT PRIMARY KEY REFERENCES Executions (Execution_Id) ON DELETE CASCADE,
    ExecutionType_Name VARCHAR(100) NOT NULL,
    ManualExecution_Configuration TEXT NULL
);

CREATE TABLE BuildTriggerExecutions (
    Execution_Id INT PRIMARY KEY REFERENCES Executions (Execution_Id) ON DELETE CASCADE,
    Plan_Name VARCHAR(255) NULL,
    RepositoryMonitor_Id INT NULL,
    RepositoryMonitor_Name VARCHAR(255) NULL,
    Webhook_Name VARCHAR(50) NULL,
    ReleaseNumberFilter_Text VARCHAR(50) NULL
);

CREATE TABLE RetentionPolicyExecutions (
    Execution_Id INT PRIMARY KEY REFERENCES Executions (Execution_Id) ON DELETE CASCADE,
    RetentionPolicy_Id INT NULL
);

CREATE TABLE DatabaseChangeScriptExecutions (
    Execution_Id INT PRIMARY KEY REFERENCES Executions (Execution_Id) ON DELETE CASCADE,
    Database_Name VARCHAR(50) NULL,
    Script_Name VARCHAR(200) NULL,
    Script_Text TEXT NULL
);

-- Events and their occurrences; the event listener runner makes executions for the occurrences
-- that active listeners with a plan wait for, then marks them processed.
CREATE TABLE Events (
    Event_Code CHAR(6) PRIMARY KEY,
    Event_Description VARCHAR(100) NOT NULL
);

CREATE TABLE EventOccurences (
    EventOccurence_Id SERIAL PRIMARY KEY,
    Event_Code CHAR(6) NOT NULL REFERENCES Events (Event_Code),
    Occurence_Date TIMESTAMPTZ NOT NULL DEFAULT now(),
    User_Name VARCHAR(50) NULL,
    Application_Id INT NULL REFERENCES Applications (Application_Id) ON DELETE SET NULL,
    Processed_Indicator BOOLEAN NOT NULL DEFAULT FALSE
);

CREATE TABLE EventOccurenceDetails (
    EventOccurence_Id INT NOT NULL REFERENCES EventOccurences (EventOccurence_Id) ON DELETE CASCADE,
    Detail_Name VARCHAR(50) NOT NULL,
    Detail_Value TEXT NULL,
    PRIMARY KEY (EventOccurence_Id, Detail_Name)
);

CREATE TABLE EventListeners (
    EventListener_Id SERIAL PRIMARY KEY,
    EventListener_Description VARCHAR(200) NULL,
    EventListener_Configuration TEXT NULL,
    Owner_User_Name VARCHAR(50) NULL,
    Active_Indicator BOOLEAN NOT NULL DEFAULT TRUE,
    Plan_Text TEXT NULL
);

CREATE TABLE EventListenerEvents (
    EventListener_Id INT NOT NULL REFERENCES EventListeners (EventListener_Id) ON DELETE CASCADE,
    Event_Code CHAR(6) NOT NULL,
    PRIMARY KEY (EventListener_Id, Event_Code)
);

CREATE TABLE EventListenerApplications (
    EventListener_Id INT NOT NULL REFERENCES EventListeners (EventListener_Id) ON DELETE CASCADE,
    Application_Id INT NOT NULL REFERENCES Applications (Application_Id) ON DELETE CASCADE,
    PRIMARY KEY (EventListener_Id, Application_Id)
);

CREATE TABLE EventListenerExecutions (
    Execution_Id INT PRIMARY KEY REFERENCES Executions (Execution_Id) ON DELETE CASCADE,
    EventListener_Id INT NULL REFERENCES EventListeners (EventListener_Id) ON DELETE SET NULL,
    EventOccurence_Id INT NULL REFERENCES EventOccurences (EventOccurence_Id) ON DELETE SET NULL,
    PlanText_Bytes BYTEA NULL
);

CREATE VIEW Executions_Extended AS
SELECT e.Execution_Id, e.ExecutionMode_Code, e.ExecutionRunState_Code, e.ExecutionStatus_Code,
       e.Start_Date, e.End_Date, e.Start_Date AS ExecutionStart_Date, e.End_Date AS ExecutionEnded_Date,
       e.CanceledOn_Date, e.CanceledBy_User_Name, e.CreatedBy_User_Name,
       e.Application_Id, a.Application_Name, a.ApplicationGroup_Id,
       e.Release_Id, r.Release_Number, COALESCE(r.Release_Name, r.Release_Number) AS Release_Name,
       e.Build_Id, b.Build_Number,
       e.Environment_Id, env.Environment_Name
  FROM Executions e
  LEFT JOIN Applications a ON a.Application_Id = e.Application_Id
  LEFT JOIN Releases r ON r.Release_Id = e.Release_Id
  LEFT JOIN Builds b ON b.Build_Id = e.Build_Id
  LEFT JOIN Environments env ON env.Environment_Id = e.Environment_Id;

-- The database raft: the items (pipelines as JSON, OtterScript scripts, ...) of an application,
-- or global when Application_Id is null. RaftItemType_Code as Privobex.BuildMaster.Rafts.RaftItemType.
CREATE TABLE RaftItems (
    RaftItem_Id SERIAL PRIMARY KEY,
    Application_Id INT NULL REFERENCES Applications (Application_Id) ON DELETE CASCADE,
    RaftItemType_Code INT NOT NULL,
    RaftItem_Name VARCHAR(200) NOT NULL,
    Content_Bytes BYTEA NOT NULL,
    Modified_Date TIMESTAMPTZ NOT NULL DEFAULT now(),
    ModifiedBy_User_Name VARCHAR(50) NULL
);
CREATE UNIQUE INDEX UQ_RaftItems ON RaftItems (COALESCE(Application_Id, 0), RaftItemType_Code, lower(RaftItem_Name));
