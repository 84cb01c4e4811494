-- Releases and builds as the release and build pages use them: release order, template, target
-- dates, notes, deployables, configuration file versions and cancellation; builds with their own
-- application (a build may have no release), order, rejection; manual approvals of promotions;
-- the test results, outputs, artifacts and packages that executions record for a build.

-- ReleaseStatus_Code: A Active, C Cancelled, D Deployed.
ALTER TABLE Releases
    ADD COLUMN IF NOT EXISTS Release_Sequence INT NULL,
    ADD COLUMN IF NOT EXISTS ReleaseTemplate_Name VARCHAR(200) NULL,
    ADD COLUMN IF NOT EXISTS Target_Date TIMESTAMPTZ NULL,
    ADD COLUMN IF NOT EXISTS CancelledOn_Date TIMESTAMPTZ NULL,
    ADD COLUMN IF NOT EXISTS CancelledBy_User_Name VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS CancelledReason_Text VARCHAR(500) NULL;
UPDATE Releases SET Release_Sequence = Release_Id WHERE Release_Sequence IS NULL;

CREATE TABLE IF NOT EXISTS Deployables (
    Deployable_Id SERIAL PRIMARY KEY,
    Application_Id INT NOT NULL REFERENCES Applications (Application_Id) ON DELETE CASCADE,
    Deployable_Name VARCHAR(50) NOT NULL
);

CREATE TABLE ReleaseTargetDates (
    ReleaseTargetDate_Id SERIAL PRIMARY KEY,
    Release_Id INT NOT NULL REFERENCES Releases (Release_Id) ON DELETE CASCADE,
    Target_Name VARCHAR(50) NOT NULL,
    Start_Date TIMESTAMPTZ NOT NULL,
    End_Date TIMESTAMPTZ NOT NULL
);

CREATE TABLE ReleaseNotes (
    Release_Id INT NOT NULL REFERENCES Releases (Release_Id) ON DELETE CASCADE,
    ReleaseNote_Sequence INT NOT NULL,
    Build_Id INT NULL,
    Notes_Text TEXT NOT NULL,
    CreatedOn_Date TIMESTAMPTZ NOT NULL DEFAULT now(),
    CreatedBy_User_Name VARCHAR(50) NULL,
    ModifiedOn_Date TIMESTAMPTZ NULL,
    ModifiedBy_User_Name VARCHAR(50) NULL,
    PRIMARY KEY (Release_Id, ReleaseNote_Sequence)
);

-- A release includes deployables of its application (InclusionType_Code I) or references those
-- of another application's release (R).
CREATE TABLE ReleaseDeployables (
    Release_Id INT NOT NULL REFERENCES Releases (Release_Id) ON DELETE CASCADE,
    Deployable_Id INT NOT NULL REFERENCES Deployables (Deployable_Id) ON DELETE CASCADE,
    InclusionType_Code CHAR(1) NOT NULL DEFAULT 'I',
    Referenced_Release_Number VARCHAR(50) NULL,
    PRIMARY KEY (Release_Id, Deployable_Id)
);

-- The version of a configuration file that a release deploys (none: the latest).
CREATE TABLE ReleaseConfigurationFiles (
    Release_Id INT NOT NULL REFERENCES Releases (Release_Id) ON DELETE CASCADE,
    ConfigurationFile_Id INT NOT NULL,
    Version_Number INT NOT NULL,
    PRIMARY KEY (Release_Id, ConfigurationFile_Id)
);

-- BuildStatus_Code: A Active, R Rejected, D Deployed.
ALTER TABLE Builds
    ADD COLUMN IF NOT EXISTS Application_Id INT NULL REFERENCES Applications (Application_Id) ON DELETE CASCADE,
    ADD COLUMN IF NOT EXISTS Build_Sequence INT NULL,
    ADD COLUMN IF NOT EXISTS Rejected_Date TIMESTAMPTZ NULL,
    ADD COLUMN IF NOT EXISTS RejectedBy_User_Name VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS Rejection_Notes TEXT NULL,
    ADD COLUMN IF NOT EXISTS Deployed_Date TIMESTAMPTZ NULL;
ALTER TABLE Builds ALTER COLUMN Release_Id DROP NOT NULL;
UPDATE Builds b SET Application_Id = r.Application_Id FROM Releases r WHERE r.Release_Id = b.Release_Id AND b.Application_Id IS NULL;
UPDATE Builds SET Build_Sequence = Build_Id WHERE Build_Sequence IS NULL;

-- Approvals received for a build's promotion to a stage (ApprovalType_Code MW: manual, web).
CREATE TABLE PromotionApprovals (
    Approval_Id SERIAL PRIMARY KEY,
    Build_Id INT NOT NULL REFERENCES Builds (Build_Id) ON DELETE CASCADE,
    PipelineStage_Name VARCHAR(50) NOT NULL,
    Requirement_Index INT NOT NULL,
    ApprovalType_Code CHAR(2) NOT NULL,
    User_Name VARCHAR(50) NOT NULL,
    Requirement_Description TEXT NULL,
    Comments_Text TEXT NULL,
    Received_Date TIMESTAMPTZ NOT NULL DEFAULT now()
);

-- Unit test results an execution recorded. TestStatus_Code: P passed, F failed, I inconclusive.
CREATE TABLE BuildTestResults (
    Execution_Id INT NOT NULL REFERENCES Executions (Execution_Id) ON DELETE CASCADE,
    Group_Name VARCHAR(200) NOT NULL,
    Test_Sequence INT NOT NULL,
    Test_Name VARCHAR(500) NOT NULL,
    TestStatus_Code CHAR(1) NOT NULL,
    TestResult_Text TEXT NULL,
    TestStarted_Date TIMESTAMPTZ NOT NULL DEFAULT now(),
    TestEnded_Date TIMESTAMPTZ NOT NULL DEFAULT now(),
    PRIMARY KEY (Execution_Id, Group_Name, Test_Sequence)
);

-- Reports and other outputs an execution captured (OutputType_Code as the build report handler reads it; Z a zipped report).
CREATE TABLE BuildOutputs (
    Execution_Id INT NOT NULL REFERENCES Executions (Execution_Id) ON DELETE CASCADE,
    Output_Sequence INT NOT NULL,
    Output_Name VARCHAR(200) NOT NULL,
    OutputType_Code CHAR(1) NOT NULL,
    Output_Bytes BYTEA NULL,
    CreatedOn_Date TIMESTAMPTZ NOT NULL DEFAULT now(),
    PRIMARY KEY (Execution_Id, Output_Sequence)
);

CREATE TABLE BuildArtifacts (
    Artifact_Id SERIAL PRIMARY KEY,
    Build_Id INT NOT NULL REFERENCES Builds (Build_Id) ON DELETE CASCADE,
    Artifact_Name VARCHAR(200) NOT NULL,
    Deployable_Id INT NULL REFERENCES Deployables (Deployable_Id) ON DELETE SET NULL,
    Execution_Id INT NULL REFERENCES Executions (Execution_Id) ON DELETE SET NULL,
    Artifact_Bytes BYTEA NULL,
    Purged_Indicator BOOLEAN NOT NULL DEFAULT FALSE,
    CreatedOn_Date TIMESTAMPTZ NOT NULL DEFAULT now(),
    UNIQUE (Build_Id, Artifact_Name)
);

-- Packages (from a package source) attached to a build.
CREATE TABLE BuildPackages (
    Package_Id SERIAL PRIMARY KEY,
    Build_Id INT NOT NULL REFERENCES Builds (Build_Id) ON DELETE CASCADE,
    Package_Name VARCHAR(200) NOT NULL,
    PackageSource_Name VARCHAR(200) NULL,
    Version_Text VARCHAR(50) NOT NULL,
    Package_Hash BYTEA NULL,
    PackageType_Code CHAR(1) NULL,
    Active_Indicator BOOLEAN NOT NULL DEFAULT TRUE,
    CreatedOn_Date TIMESTAMPTZ NOT NULL DEFAULT now()
);
