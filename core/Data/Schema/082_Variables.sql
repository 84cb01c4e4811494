-- Configuration variables: scoped ones (by environment, server role, server, application group,
-- application and deployable; none set is a system variable), release and build variables, and
-- the renderers that say how a variable's values are shown. ValueType_Code: S scalar, V vector, M map.

CREATE TABLE Variables (
    Variable_Id SERIAL PRIMARY KEY,
    Variable_Name VARCHAR(100) NOT NULL,
    Variable_Value BYTEA NOT NULL,
    ValueType_Code CHAR(1) NOT NULL DEFAULT 'S',
    Sensitive_Indicator BOOLEAN NOT NULL DEFAULT FALSE,
    EvaluateVariables_Indicator BOOLEAN NOT NULL DEFAULT FALSE,
    Environment_Id INT NULL REFERENCES Environments (Environment_Id) ON DELETE CASCADE,
    ServerRole_Id INT NULL REFERENCES ServerRoles (ServerRole_Id) ON DELETE CASCADE,
    Server_Id INT NULL REFERENCES Servers (Server_Id) ON DELETE CASCADE,
    ApplicationGroup_Id INT NULL REFERENCES ApplicationGroups (ApplicationGroup_Id) ON DELETE CASCADE,
    Application_Id INT NULL REFERENCES Applications (Application_Id) ON DELETE CASCADE,
    Deployable_Id INT NULL REFERENCES Deployables (Deployable_Id) ON DELETE CASCADE
);
CREATE UNIQUE INDEX UX_Variables_Scope ON Variables (lower(Variable_Name), COALESCE(Environment_Id, 0), COALESCE(ServerRole_Id, 0), COALESCE(Server_Id, 0),
    COALESCE(ApplicationGroup_Id, 0), COALESCE(Application_Id, 0), COALESCE(Deployable_Id, 0));

CREATE TABLE ReleaseVariables (
    Release_Id INT NOT NULL REFERENCES Releases (Release_Id) ON DELETE CASCADE,
    Variable_Name VARCHAR(100) NOT NULL,
    Variable_Value BYTEA NOT NULL,
    ValueType_Code CHAR(1) NOT NULL DEFAULT 'S',
    Sensitive_Indicator BOOLEAN NOT NULL DEFAULT FALSE,
    Inherited_Indicator BOOLEAN NOT NULL DEFAULT FALSE
);
CREATE UNIQUE INDEX UX_ReleaseVariables ON ReleaseVariables (Release_Id, lower(Variable_Name));

CREATE TABLE BuildVariables (
    Build_Id INT NOT NULL REFERENCES Builds (Build_Id) ON DELETE CASCADE,
    Variable_Name VARCHAR(100) NOT NULL,
    Variable_Value BYTEA NOT NULL,
    ValueType_Code CHAR(1) NOT NULL DEFAULT 'S',
    Sensitive_Indicator BOOLEAN NOT NULL DEFAULT FALSE,
    Inherited_Indicator BOOLEAN NOT NULL DEFAULT FALSE
);
CREATE UNIQUE INDEX UX_BuildVariables ON BuildVariables (Build_Id, lower(Variable_Name));

CREATE TABLE VariableValueRenderers (
    VariableValueRenderer_Id SERIAL PRIMARY KEY,
    Variable_Name VARCHAR(100) NOT NULL,
    ApplicationGroup_Id INT NULL REFERENCES ApplicationGroups (ApplicationGroup_Id) ON DELETE CASCADE,
    Application_Id INT NULL REFERENCES Applications (Application_Id) ON DELETE CASCADE,
    Render_Text TEXT NULL
);
