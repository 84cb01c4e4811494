-- Applications: the application columns the pages and the API read and edit, application groups
-- in a tree, and deployables (an application's own, the ones it imports, and their dependencies).

ALTER TABLE ApplicationGroups ADD COLUMN IF NOT EXISTS ApplicationGroup_Description VARCHAR(1000) NULL;
ALTER TABLE ApplicationGroups ADD COLUMN IF NOT EXISTS Parent_ApplicationGroup_Id INT NULL REFERENCES ApplicationGroups (ApplicationGroup_Id) ON DELETE SET NULL;

ALTER TABLE Applications ADD COLUMN IF NOT EXISTS Application_Description TEXT NULL;
ALTER TABLE Applications ADD COLUMN IF NOT EXISTS BuildNumber_Scheme_Name VARCHAR(50) NULL;
ALTER TABLE Applications ADD COLUMN IF NOT EXISTS ReleaseNumber_Scheme_Name VARCHAR(50) NULL;
ALTER TABLE Applications ADD COLUMN IF NOT EXISTS ArtifactStorage_AssetDirectory_Name VARCHAR(100) NULL;
ALTER TABLE Applications ADD COLUMN IF NOT EXISTS ApplicationConfiguration_Xml TEXT NULL;
ALTER TABLE Applications ADD COLUMN IF NOT EXISTS CreatedBy_User_Name VARCHAR(50) NULL;
ALTER TABLE Applications ADD COLUMN IF NOT EXISTS CreatedOn_Date TIMESTAMPTZ NOT NULL DEFAULT now();
ALTER TABLE Applications ADD COLUMN IF NOT EXISTS ModifiedBy_User_Name VARCHAR(50) NULL;
ALTER TABLE Applications ADD COLUMN IF NOT EXISTS ModifiedOn_Date TIMESTAMPTZ NOT NULL DEFAULT now();

CREATE TABLE IF NOT EXISTS Deployables (
    Deployable_Id SERIAL PRIMARY KEY,
    Application_Id INT NOT NULL REFERENCES Applications (Application_Id) ON DELETE CASCADE,
    Deployable_Name VARCHAR(50) NOT NULL,
    UNIQUE (Application_Id, Deployable_Name)
);

CREATE TABLE IF NOT EXISTS ImportedDeployables (
    Application_Id INT NOT NULL REFERENCES Applications (Application_Id) ON DELETE CASCADE,
    Deployable_Id INT NOT NULL REFERENCES Deployables (Deployable_Id) ON DELETE CASCADE,
    PRIMARY KEY (Application_Id, Deployable_Id)
);

CREATE TABLE IF NOT EXISTS DeployableDependencies (
    Deployable_Id INT NOT NULL REFERENCES Deployables (Deployable_Id) ON DELETE CASCADE,
    DependsOn_Deployable_Id INT NOT NULL REFERENCES Deployables (Deployable_Id) ON DELETE CASCADE,
    PRIMARY KEY (Deployable_Id, DependsOn_Deployable_Id)
);
