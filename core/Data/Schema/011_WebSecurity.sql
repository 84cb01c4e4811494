-- Web sign-in: the named users a licence with a full-user limit counts (BuildMasterHttpModule, the
-- licensing overview page).
CREATE TABLE NamedUsers (
    User_Name VARCHAR(250) PRIMARY KEY,
    LastAccessed_Date TIMESTAMP NULL
);
CREATE UNIQUE INDEX NamedUsers_Name_Lower ON NamedUsers (LOWER(User_Name));

-- Each user's own settings (Privobex.BuildMaster.Users.UserConfig: dark mode, ...).
CREATE TABLE UserSettings (
    User_Name VARCHAR(250) NOT NULL,
    Setting_Name VARCHAR(100) NOT NULL,
    Value_Text TEXT NULL,
    PRIMARY KEY (User_Name, Setting_Name)
);
