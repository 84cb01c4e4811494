-- Calendars (P personal: Principal_Name a user; T team: a group; G global) and their views, each
-- a persisted object XML of Privobex.BuildMaster.Calendars.View.

CREATE TABLE Calendars (
    Calendar_Id SERIAL PRIMARY KEY,
    Calendar_Name VARCHAR(100) NOT NULL,
    CalendarType_Code CHAR(1) NOT NULL DEFAULT 'P',
    Principal_Name VARCHAR(100) NULL,
    ModifiedBy_User_Name VARCHAR(50) NULL,
    ModifiedOn_Date TIMESTAMPTZ NOT NULL DEFAULT now()
);

CREATE TABLE CalendarViews (
    CalendarView_Id SERIAL PRIMARY KEY,
    Calendar_Id INT NOT NULL REFERENCES Calendars (Calendar_Id) ON DELETE CASCADE,
    CalendarView_Configuration TEXT NOT NULL
);
