-- Promotions of builds to pipeline stages: the promotion records, the stage a build is in (the
-- latest it was promoted to) and the furthest it reached, the promotion a stage deployment
-- execution carries out, and the variable values given to a deployment.

ALTER TABLE Builds
    ADD COLUMN Latest_PipelineStage_Name VARCHAR(50) NULL,
    ADD COLUMN Furthest_PipelineStage_Name VARCHAR(50) NULL;

-- PromotionStatus_Name: AwaitingExecution, Executing, Completed, Failed.
CREATE TABLE Promotions (
    Promotion_Id SERIAL PRIMARY KEY,
    Build_Id INT NOT NULL REFERENCES Builds (Build_Id) ON DELETE CASCADE,
    PipelineStage_Name VARCHAR(50) NOT NULL,
    Promotion_Date TIMESTAMPTZ NOT NULL DEFAULT now(),
    PromotedBy_User_Name VARCHAR(50) NULL,
    Comments_Text TEXT NULL,
    Forced_Indicator BOOLEAN NOT NULL DEFAULT FALSE,
    PromotionStatus_Name VARCHAR(20) NOT NULL DEFAULT 'AwaitingExecution',
    StatusOverridden_Date TIMESTAMPTZ NULL,
    StatusOverriddenBy_User_Name VARCHAR(50) NULL,
    StatusOverriddenReason_Text TEXT NULL
);
CREATE INDEX IX_Promotions_Build ON Promotions (Build_Id);

ALTER TABLE PipelineStageDeploymentExecutions
    ADD COLUMN Promotion_Id INT NULL REFERENCES Promotions (Promotion_Id) ON DELETE SET NULL;

CREATE TABLE ExecutionVariables (
    Execution_Id INT NOT NULL REFERENCES Executions (Execution_Id) ON DELETE CASCADE,
    Variable_Name VARCHAR(100) NOT NULL,
    Variable_Value TEXT NULL,
    PRIMARY KEY (Execution_Id, Variable_Name)
);
