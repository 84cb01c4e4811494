-- When an execution was made (Start_Date is set again when it begins).
ALTER TABLE Executions ADD COLUMN IF NOT EXISTS CreatedOn_Date TIMESTAMPTZ NOT NULL DEFAULT now();

-- Manual actions: tasks an execution waits on until the user or group they are assigned to
-- completes them (numbered per execution from 1).
CREATE TABLE ManualActions (
    Execution_Id INT NOT NULL REFERENCES Executions (Execution_Id) ON DELETE CASCADE,
    ManualAction_Sequence INT NOT NULL,
    Task_Name VARCHAR(200) NOT NULL,
    Task_Description TEXT NULL,
    AssignedTo_Principal_Name VARCHAR(100) NULL,
    ActionStarted_Date TIMESTAMPTZ NOT NULL DEFAULT now(),
    ActionComplete_Indicator BOOLEAN NOT NULL DEFAULT FALSE,
    Complete_User_Name VARCHAR(50) NULL,
    ActionCompleted_Date TIMESTAMPTZ NULL,
    Comment_Text TEXT NULL,
    ExternalLink_Text VARCHAR(200) NULL,
    ExternalLink_Url VARCHAR(500) NULL,
    PRIMARY KEY (Execution_Id, ManualAction_Sequence)
);

-- A retention policy run started as a simulation (from the run-now page).
ALTER TABLE RetentionPolicyExecutions ADD COLUMN IF NOT EXISTS Simulation_Indicator BOOLEAN NOT NULL DEFAULT FALSE;

-- Event listener filters: application groups and pipeline stages (none: all).
CREATE TABLE EventListenerApplicationGroups (
    EventListener_Id INT NOT NULL REFERENCES EventListeners (EventListener_Id) ON DELETE CASCADE,
    ApplicationGroup_Id INT NOT NULL REFERENCES ApplicationGroups (ApplicationGroup_Id) ON DELETE CASCADE,
    PRIMARY KEY (EventListener_Id, ApplicationGroup_Id)
);

CREATE TABLE EventListenerStages (
    EventListener_Id INT NOT NULL REFERENCES EventListeners (EventListener_Id) ON DELETE CASCADE,
    PipelineStage_Name VARCHAR(50) NOT NULL,
    PRIMARY KEY (EventListener_Id, PipelineStage_Name)
);
