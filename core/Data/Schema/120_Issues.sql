-- Issues of an application's releases, written in BuildMaster or pulled from an external issue
-- tracker by an issue source (BuildMasterIssue_Indicator false, IssueTracker_* columns set).

CREATE TABLE IssueSources (
    IssueSource_Id SERIAL PRIMARY KEY,
    IssueSource_Name VARCHAR(100) NOT NULL,
    Application_Id INT NULL REFERENCES Applications (Application_Id) ON DELETE CASCADE,
    ApplicationGroup_Id INT NULL REFERENCES ApplicationGroups (ApplicationGroup_Id) ON DELETE CASCADE,
    IssueSource_Configuration TEXT NOT NULL,
    Last_Pull_Date TIMESTAMPTZ NULL,
    Last_Error_Text TEXT NULL
);

CREATE TABLE Issues (
    Issue_Id SERIAL PRIMARY KEY,
    Application_Id INT NOT NULL REFERENCES Applications (Application_Id) ON DELETE CASCADE,
    Release_Id INT NULL REFERENCES Releases (Release_Id) ON DELETE SET NULL,
    IssueSource_Id INT NULL REFERENCES IssueSources (IssueSource_Id) ON DELETE CASCADE,
    Type_Text VARCHAR(50) NULL,
    Title_Text VARCHAR(200) NOT NULL,
    Description_Text TEXT NULL,
    Closed_Indicator BOOLEAN NOT NULL DEFAULT FALSE,
    ClosedOn_Date TIMESTAMPTZ NULL,
    CreatedOn_Date TIMESTAMPTZ NOT NULL DEFAULT now(),
    CreatedBy_User_Name VARCHAR(50) NULL,
    IssueTracker_IssueId_Text VARCHAR(100) NULL,
    IssueTracker_IssueStatus_Text VARCHAR(100) NULL,
    IssueTracker_IssueUrl_Text VARCHAR(500) NULL
);
CREATE INDEX IX_Issues_Application ON Issues (Application_Id, Release_Id);

CREATE VIEW Issues_Extended AS
SELECT i.Issue_Id, i.Application_Id, a.Application_Name, i.Release_Id, r.Release_Number, COALESCE(r.Release_Name, r.Release_Number) AS Release_Name,
       i.IssueSource_Id, i.Type_Text, i.Title_Text, i.Description_Text, i.Closed_Indicator, i.ClosedOn_Date,
       i.CreatedOn_Date, i.CreatedBy_User_Name, i.IssueTracker_IssueId_Text, i.IssueTracker_IssueStatus_Text,
       i.IssueTracker_IssueUrl_Text, (i.IssueSource_Id IS NULL) AS BuildMasterIssue_Indicator
  FROM Issues i
  JOIN Applications a ON a.Application_Id = i.Application_Id
  LEFT JOIN Releases r ON r.Release_Id = i.Release_Id;

CREATE VIEW IssueSources_Extended AS
SELECT s.IssueSource_Id, s.IssueSource_Name, s.Application_Id, a.Application_Name,
       COALESCE(s.ApplicationGroup_Id, a.ApplicationGroup_Id) AS ApplicationGroup_Id, g.ApplicationGroup_Name,
       s.IssueSource_Configuration, s.Last_Pull_Date, s.Last_Error_Text
  FROM IssueSources s
  LEFT JOIN Applications a ON a.Application_Id = s.Application_Id
  LEFT JOIN ApplicationGroups g ON g.ApplicationGroup_Id = COALESCE(s.ApplicationGroup_Id, a.ApplicationGroup_Id);
