-- Container images (from a container source) attached to a build.
CREATE TABLE BuildContainers (
    Container_Id SERIAL PRIMARY KEY,
    Build_Id INT NOT NULL REFERENCES Builds (Build_Id) ON DELETE CASCADE,
    Repository_Name VARCHAR(200) NOT NULL,
    ContainerSource_Name VARCHAR(200) NULL,
    Tag_Name VARCHAR(200) NOT NULL,
    Image_Digest VARCHAR(200) NULL,
    Active_Indicator BOOLEAN NOT NULL DEFAULT TRUE,
    CreatedOn_Date TIMESTAMPTZ NOT NULL DEFAULT now()
);
