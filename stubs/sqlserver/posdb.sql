-- Schema and seed of the POS database in the SQL Server stand-in (SQLite).
-- CposApi and Store_Code are set from the stand-in's settings when it creates the database.
CREATE TABLE ConfigurationMaster (
    CposApi TEXT,
    CposApiKey TEXT,
    Store_Code TEXT,
    CurrentVersion TEXT,
    CurrentExeId INTEGER,
    CurrentDbId INTEGER,
    AU_FirstPopupHours INTEGER,      -- first period of the update popup
    AU_SecondPopupHours INTEGER,     -- second period (SecondPopup.obe); NULL: none
    AU_PopupInterval INTEGER,        -- minutes between popups
    AU_LastRemainderBefore INTEGER,  -- minutes before the end of a period for the last popup
    IsPOSStopped INTEGER
);
INSERT INTO ConfigurationMaster VALUES ('', '', '', '1.0.0.1', 1, 1, 4, 2, 30, 10, 0);

CREATE TABLE AutoUpdatePopup (
    Version TEXT PRIMARY KEY,
    FirstPopupStart DATETIME,
    SecondPopupStart DATETIME,
    NextPopupTime DATETIME
);
