-- Webhooks (URLs that outside systems call to start builds) and the setup templates that
-- applications pick their quick settings from.
CREATE TABLE Webhooks (
    Webhook_Id SERIAL PRIMARY KEY,
    Webhook_Name VARCHAR(50) NOT NULL,
    Application_Id INT NULL REFERENCES Applications (Application_Id) ON DELETE CASCADE,
    Webhook_Configuration TEXT NULL
);
CREATE UNIQUE INDEX UQ_Webhooks ON Webhooks (lower(Webhook_Name));

CREATE TABLE SetupTemplates (
    SetupTemplate_Name VARCHAR(50) PRIMARY KEY,
    SetupTemplate_Configuration TEXT NULL,
    Active_Indicator BOOLEAN NOT NULL DEFAULT TRUE
);

-- Files kept by name: the pipeline and release template editors' unsaved drafts.
CREATE TABLE TemporaryFiles (
    File_Name VARCHAR(400) PRIMARY KEY,
    Content_Bytes BYTEA NOT NULL,
    Modified_Date TIMESTAMPTZ NOT NULL DEFAULT now()
);
