-- Rafts: the named stores of raft items. A raft with no configuration is a database raft (its items
-- in RaftItems); others hold the persisted XML of their repository. "Default" (id 1) always exists.
CREATE TABLE Rafts (
    Raft_Id SERIAL PRIMARY KEY,
    Raft_Name VARCHAR(50) NOT NULL,
    Raft_Configuration TEXT NULL,
    Environment_Id INT NULL REFERENCES Environments (Environment_Id) ON DELETE SET NULL
);
CREATE UNIQUE INDEX UQ_Rafts ON Rafts (lower(Raft_Name));

INSERT INTO Rafts (Raft_Id, Raft_Name) VALUES (1, 'Default');
SELECT setval(pg_get_serial_sequence('Rafts', 'raft_id'), 1);

-- Items of a database raft belong to it; an item's name is unique in its raft, application and type.
ALTER TABLE RaftItems ADD COLUMN IF NOT EXISTS Raft_Id INT NOT NULL DEFAULT 1 REFERENCES Rafts (Raft_Id) ON DELETE CASCADE;
DROP INDEX IF EXISTS UQ_RaftItems;
CREATE UNIQUE INDEX UQ_RaftItems ON RaftItems (Raft_Id, COALESCE(Application_Id, 0), RaftItemType_Code, lower(RaftItem_Name));

-- Every version written of a database raft item, numbered from 1; the item row holds the newest.
CREATE TABLE RaftItemVersions (
    RaftItem_Id INT NOT NULL REFERENCES RaftItems (RaftItem_Id) ON DELETE CASCADE,
    RaftItemVersion_Number INT NOT NULL,
    Content_Bytes BYTEA NOT NULL,
    Modified_Date TIMESTAMPTZ NOT NULL DEFAULT now(),
    ModifiedBy_User_Name VARCHAR(50) NULL,
    PRIMARY KEY (RaftItem_Id, RaftItemVersion_Number)
);
INSERT INTO RaftItemVersions (RaftItem_Id, RaftItemVersion_Number, Content_Bytes, Modified_Date, ModifiedBy_User_Name)
    SELECT RaftItem_Id, 1, Content_Bytes, Modified_Date, ModifiedBy_User_Name FROM RaftItems;
