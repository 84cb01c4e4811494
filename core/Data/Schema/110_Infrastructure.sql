-- Configuration files (files, their instances, versions and deployments), database connections,
-- secure credentials and resources, change scripts, build containers and agent connections.

-- A configuration file of an application; deactivated files (Active_Indicator false) can be restored.
CREATE TABLE ConfigurationFiles (
    ConfigurationFile_Id SERIAL PRIMARY KEY,
    Application_Id INT NOT NULL REFERENCES Applications (Application_Id) ON DELETE CASCADE,
    Deployable_Id INT NULL REFERENCES Deployables (Deployable_Id) ON DELETE SET NULL,
    ConfigurationFile_Name VARCHAR(200) NULL,
    FilePath_Text VARCHAR(500) NOT NULL,
    Description_Text TEXT NULL,
    Active_Indicator BOOLEAN NOT NULL DEFAULT TRUE
);

-- An instance of a file (one a environment, or a template others are built from).
-- TransformType_Code of a template; EditorType_Code: T text, K key/value.
CREATE TABLE ConfigurationFileInstances (
    ConfigurationFile_Id INT NOT NULL REFERENCES ConfigurationFiles (ConfigurationFile_Id) ON DELETE CASCADE,
    Instance_Name VARCHAR(50) NOT NULL,
    Environment_Id INT NULL REFERENCES Environments (Environment_Id) ON DELETE SET NULL,
    Active_Indicator BOOLEAN NOT NULL DEFAULT TRUE,
    Template_Indicator BOOLEAN NOT NULL DEFAULT FALSE,
    Template_Instance_Name VARCHAR(50) NULL,
    TransformType_Code VARCHAR(10) NULL,
    EditorType_Code VARCHAR(10) NULL,
    Display_Sequence INT NULL,
    PRIMARY KEY (ConfigurationFile_Id, Instance_Name)
);

-- The saved texts; one save writes the changed instances under the file's next version number.
CREATE TABLE ConfigurationFileVersions (
    ConfigurationFile_Id INT NOT NULL,
    Instance_Name VARCHAR(50) NOT NULL,
    Version_Number INT NOT NULL,
    File_Bytes BYTEA NULL,
    VersionNotes_Text TEXT NULL,
    CreatedOn_Date TIMESTAMPTZ NOT NULL DEFAULT now(),
    CreatedBy_User_Name VARCHAR(50) NULL,
    PRIMARY KEY (ConfigurationFile_Id, Instance_Name, Version_Number),
    FOREIGN KEY (ConfigurationFile_Id, Instance_Name) REFERENCES ConfigurationFileInstances (ConfigurationFile_Id, Instance_Name) ON DELETE CASCADE
);

CREATE TABLE ConfigurationFileDeployments (
    ConfigurationFileDeployment_Id SERIAL PRIMARY KEY,
    ConfigurationFile_Id INT NOT NULL REFERENCES ConfigurationFiles (ConfigurationFile_Id) ON DELETE CASCADE,
    Instance_Name VARCHAR(50) NOT NULL,
    Version_Number INT NOT NULL,
    Server_Id INT NULL REFERENCES Servers (Server_Id) ON DELETE SET NULL,
    Environment_Id INT NULL REFERENCES Environments (Environment_Id) ON DELETE SET NULL,
    DeployedTo_Path VARCHAR(500) NOT NULL,
    DeployedOn_Date TIMESTAMPTZ NOT NULL DEFAULT now(),
    DeployedBy_User_Name VARCHAR(50) NULL,
    Execution_Id INT NULL REFERENCES Executions (Execution_Id) ON DELETE SET NULL
);

-- A named connection string of a database provider (its persisted object XML).
CREATE TABLE DatabaseConnections (
    DatabaseConnection_Id SERIAL PRIMARY KEY,
    DatabaseConnection_Name VARCHAR(50) NOT NULL,
    DatabaseConnection_Description TEXT NULL,
    DatabaseConnection_Configuration TEXT NOT NULL,
    Application_Id INT NULL REFERENCES Applications (Application_Id) ON DELETE CASCADE,
    Environment_Id INT NULL REFERENCES Environments (Environment_Id) ON DELETE SET NULL,
    ExecuteOn_Server_Id INT NULL REFERENCES Servers (Server_Id) ON DELETE SET NULL,
    RestrictEnvironment_Indicator BOOLEAN NOT NULL DEFAULT FALSE
);

-- Secure credentials and secure resources: persisted object XML, scoped to an application and/or environment.
CREATE TABLE Credentials (
    Credential_Id SERIAL PRIMARY KEY,
    Credential_Name VARCHAR(100) NOT NULL,
    Configuration_Xml TEXT NOT NULL,
    Application_Id INT NULL REFERENCES Applications (Application_Id) ON DELETE CASCADE,
    Environment_Id INT NULL REFERENCES Environments (Environment_Id) ON DELETE SET NULL,
    AllowFunctionAccess_Indicator BOOLEAN NOT NULL DEFAULT FALSE,
    Description_Text TEXT NULL
);
CREATE UNIQUE INDEX UQ_Credentials ON Credentials (COALESCE(Application_Id, 0), lower(Credential_Name));

CREATE TABLE SecureResources (
    SecureResource_Id SERIAL PRIMARY KEY,
    SecureResource_Name VARCHAR(100) NOT NULL,
    SecureResource_Description TEXT NULL,
    Configuration_Xml TEXT NOT NULL,
    Credential_Name VARCHAR(100) NULL,
    Application_Id INT NULL REFERENCES Applications (Application_Id) ON DELETE CASCADE,
    Environment_Id INT NULL REFERENCES Environments (Environment_Id) ON DELETE SET NULL
);
CREATE UNIQUE INDEX UQ_SecureResources ON SecureResources (COALESCE(Application_Id, 0), lower(SecureResource_Name));

-- Database change scripts of an application's release, run against database connections.
CREATE TABLE DatabaseChangeScripts (
    Script_Id SERIAL PRIMARY KEY,
    Script_Guid UUID NOT NULL DEFAULT md5(random()::text || clock_timestamp()::text)::uuid,
    Application_Id INT NOT NULL REFERENCES Applications (Application_Id) ON DELETE CASCADE,
    Release_Id INT NOT NULL REFERENCES Releases (Release_Id) ON DELETE CASCADE,
    Deployable_Id INT NULL REFERENCES Deployables (Deployable_Id) ON DELETE SET NULL,
    Script_Name VARCHAR(200) NOT NULL,
    Script_Text TEXT NOT NULL,
    Active_Indicator BOOLEAN NOT NULL DEFAULT TRUE,
    Group_Name VARCHAR(200) NULL,
    ModifiedOn_Date TIMESTAMPTZ NOT NULL DEFAULT now(),
    ModifiedBy_User_Name VARCHAR(50) NULL
);

-- Connections of pull agents to this server's agent listener. ConnectionStatus_Code: C connected, D disconnected.
CREATE TABLE AgentConnections (
    AgentConnection_Id SERIAL PRIMARY KEY,
    FromAddress_Text VARCHAR(200) NOT NULL,
    ConnectionStatus_Code CHAR(1) NOT NULL DEFAULT 'C',
    Details_Text TEXT NULL,
    Established_Date TIMESTAMPTZ NOT NULL DEFAULT now(),
    Disconnected_Date TIMESTAMPTZ NULL
);
