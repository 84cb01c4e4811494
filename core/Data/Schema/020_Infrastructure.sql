-- Infrastructure: environments, servers, server roles; the cluster's nodes; the log of messages.
CREATE TABLE Environments (
    Environment_Id SERIAL PRIMARY KEY,
    Environment_Name VARCHAR(50) NOT NULL UNIQUE,
    Parent_Environment_Id INT NULL REFERENCES Environments (Environment_Id),
    Display_Order INT NULL,
    Active_Indicator BOOLEAN NOT NULL DEFAULT TRUE
);

-- ServerStatus_Code: UNKWN (not yet checked), READY, ERROR, ...; set by the server checker.
CREATE TABLE Servers (
    Server_Id SERIAL PRIMARY KEY,
    Server_Name VARCHAR(255) NOT NULL UNIQUE,
    Agent_Configuration TEXT NULL,
    ServerInformation_Configuration TEXT NULL,
    Active_Indicator BOOLEAN NOT NULL DEFAULT TRUE,
    OperatingSystem_Code CHAR(1) NULL,
    EnableTerminalServices_Indicator BOOLEAN NULL,
    ServerStatus_Code VARCHAR(5) NOT NULL DEFAULT 'UNKWN',
    ServerStatus_Detail_Text TEXT NULL,
    LastChecked_Date TIMESTAMPTZ NULL
);

CREATE TABLE ServersEnvironments (
    Server_Id INT NOT NULL REFERENCES Servers (Server_Id) ON DELETE CASCADE,
    Environment_Id INT NOT NULL REFERENCES Environments (Environment_Id) ON DELETE CASCADE,
    PRIMARY KEY (Server_Id, Environment_Id)
);

CREATE TABLE ServerRoles (
    ServerRole_Id SERIAL PRIMARY KEY,
    ServerRole_Name VARCHAR(50) NOT NULL UNIQUE
);

CREATE TABLE ServerRolesServers (
    ServerRole_Id INT NOT NULL REFERENCES ServerRoles (ServerRole_Id) ON DELETE CASCADE,
    Server_Id INT NOT NULL REFERENCES Servers (Server_Id) ON DELETE CASCADE,
    PRIMARY KEY (ServerRole_Id, Server_Id)
);

-- One row a component of a machine: NodeType_Code 'S' service, 'W' web.
CREATE TABLE ClusterNodes (
    ClusterNode_Id SERIAL PRIMARY KEY,
    Node_Name VARCHAR(255) NOT NULL,
    NodeType_Code CHAR(1) NOT NULL,
    Node_Configuration TEXT NULL,
    MessengerEndpointAddress_Text VARCHAR(500) NULL,
    Primary_Indicator BOOLEAN NOT NULL DEFAULT FALSE,
    LastUpdated_Date TIMESTAMPTZ NOT NULL,
    UNIQUE (Node_Name, NodeType_Code)
);

-- The log the Diagnostic Center shows; Message_Level as Privobex.Diagnostics.MessageLevel.
CREATE TABLE LogMessages (
    LogMessage_Id SERIAL PRIMARY KEY,
    Logged_Date TIMESTAMPTZ NOT NULL,
    Message_Level INT NOT NULL,
    Category_Name VARCHAR(255) NULL,
    Message_Text TEXT NOT NULL,
    Details_Bytes BYTEA NULL,
    Server_Id INT NULL REFERENCES Servers (Server_Id) ON DELETE SET NULL
);
CREATE INDEX IX_LogMessages_Logged_Date ON LogMessages (Logged_Date);
