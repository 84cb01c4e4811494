-- Users, groups and privileges (resetadminpassword, the built-in user directory, the security pages).

-- User directories: the persisted object XML of a UserDirectory (Privobex.Serialization.Persistence).
CREATE TABLE UserDirectories (
    UserDirectory_Id INT PRIMARY KEY,
    UserDirectory_Name VARCHAR(100) NOT NULL,
    UserDirectory_Configuration TEXT NOT NULL
);
CREATE SEQUENCE UserDirectories_Id_Seq START WITH 5;

-- The built-in directory's users; Password_Bytes is PBKDF2 (10000 iterations, 20 bytes) of the
-- password with Salt_Bytes.
CREATE TABLE Users (
    User_Name VARCHAR(250) PRIMARY KEY,
    Display_Name VARCHAR(250) NULL,
    Email_Address VARCHAR(250) NULL,
    Password_Bytes BYTEA NULL,
    Salt_Bytes BYTEA NULL,
    Password_Change_Required BOOLEAN NOT NULL DEFAULT FALSE
);
CREATE UNIQUE INDEX Users_Name_Lower ON Users (LOWER(User_Name));

CREATE TABLE Groups (
    Group_Name VARCHAR(250) PRIMARY KEY
);
CREATE UNIQUE INDEX Groups_Name_Lower ON Groups (LOWER(Group_Name));

CREATE TABLE UserGroups (
    User_Name VARCHAR(250) NOT NULL REFERENCES Users (User_Name) ON DELETE CASCADE ON UPDATE CASCADE,
    Group_Name VARCHAR(250) NOT NULL REFERENCES Groups (Group_Name) ON DELETE CASCADE ON UPDATE CASCADE,
    PRIMARY KEY (User_Name, Group_Name)
);

-- Secured tasks: one row a value of Privobex.Security.BuildMasterSecuredTask (Task_Id = the value once 012_TaskBits.sql
-- renumbers the rows below, Task_Name = the name of the form Area_Action that the security pages split into heading and task).
CREATE TABLE Tasks (
    Task_Id INT PRIMARY KEY,
    Task_Name VARCHAR(100) NOT NULL UNIQUE,
    Application_Scopeable_Indicator BOOLEAN NOT NULL DEFAULT TRUE,
    Environment_Scopeable_Indicator BOOLEAN NOT NULL DEFAULT TRUE
);

-- Roles (shown as "tasks" in the pages): sets of secured tasks. A role without a name is an
-- anonymous role: the set of single tasks that one privilege grants.
CREATE TABLE Roles (
    Role_Id SERIAL PRIMARY KEY,
    Role_Name VARCHAR(50) NULL,
    Role_Description TEXT NULL
);
CREATE UNIQUE INDEX Roles_Name_Lower ON Roles (LOWER(Role_Name));

CREATE TABLE RoleTasks (
    Role_Id INT NOT NULL REFERENCES Roles (Role_Id) ON DELETE CASCADE,
    Task_Id INT NOT NULL REFERENCES Tasks (Task_Id) ON DELETE CASCADE,
    PRIMARY KEY (Role_Id, Task_Id)
);

-- A role granted ("G") or denied ("D") to a user ("U") or group ("G") of a directory, optionally
-- scoped to an application group, application or environment.
CREATE TABLE Privileges (
    Privilege_Id SERIAL PRIMARY KEY,
    UserDirectory_Id INT NOT NULL,
    Principal_Name VARCHAR(250) NOT NULL,
    PrincipalType_Code CHAR(1) NOT NULL CHECK (PrincipalType_Code IN ('U', 'G')),
    Role_Id INT NOT NULL REFERENCES Roles (Role_Id) ON DELETE CASCADE,
    ApplicationGroup_Id INT NULL,
    Application_Id INT NULL,
    Environment_Id INT NULL,
    PrivilegeType_Code CHAR(1) NOT NULL CHECK (PrivilegeType_Code IN ('G', 'D'))
);
CREATE UNIQUE INDEX Privileges_Unique ON Privileges (UserDirectory_Id, LOWER(Principal_Name), PrincipalType_Code, Role_Id, ApplicationGroup_Id, Application_Id, Environment_Id, PrivilegeType_Code) NULLS NOT DISTINCT;

INSERT INTO Tasks (Task_Id, Task_Name) VALUES
    (6, 'Admin_ConfigureBuildMaster'),
    (25, 'Applications_Manage'),
    (27, 'Applications_View'),
    (40, 'Builds_Deploy'),
    (42, 'Builds_Manage'),
    (46, 'Calendars_Manage'),
    (47, 'ChangeScripts_Manage'),
    (50, 'ConfigurationFile_Update'),
    (93, 'Infrastructure_ManageServers'),
    (96, 'Issues_AddAndEditIssueSources'),
    (177, 'Pipeline_Write'),
    (187, 'ReleaseTemplates_Manage'),
    (198, 'Releases_Manage'),
    (204, 'Scripts_Edit'),
    (210, 'Variables_ManageApplication'),
    (211, 'Variables_ManageInfrastructure'),
    (212, 'Variables_ManageSystem'),
    (249, 'Admin_ManageSecurity'),
    (250, 'Builds_DeployOverrideLock'),
    (251, 'Credentials_Manage'),
    (252, 'Infrastructure_View');

-- The built-in user directory, which the configuration's Web.UserDirectoryId points at.
INSERT INTO UserDirectories (UserDirectory_Id, UserDirectory_Name, UserDirectory_Configuration) VALUES
    (1, 'Built-in', '<Privobex.BuildMaster.Extensibility.UserDirectories.BuiltInDirectory Assembly="Privobex.BuildMaster.Core"><Properties /></Privobex.BuildMaster.Extensibility.UserDirectories.BuiltInDirectory>');
