-- Tables read and written by BusinessLogicLayer.EventTransactionBL.

-- One row per SMS gateway. Remark holds the method type: json, thridParty, or anything else for the
-- plain query string. Parameters holds the query string (or, for json, apikey=...&senderid=...).
CREATE TABLE SMS_Gateway_Settings (
    Gateway_Id serial PRIMARY KEY,
    URL varchar(500) NOT NULL,
    User_Name varchar(100),
    Password varchar(100),
    Remark varchar(50),
    Parameters varchar(1000)
);

CREATE TABLE Alert_Tray (
    TrayId serial PRIMARY KEY,
    Status int,
    SMS_Status int,
    Remark text
);

-- One row per SMS. TrayId 0 means no alert tray row. Status stays null while the SMS is pending:
-- 1 sent, 2 failed, -99 too old.
CREATE TABLE Event_Transaction (
    Transaction_Id serial PRIMARY KEY,
    TrayId int NOT NULL DEFAULT 0,
    Gateway_Id int NOT NULL REFERENCES SMS_Gateway_Settings,
    Alert_To varchar(500),
    Message text,
    GUID varchar(100),
    SMSTemplate_Id varchar(100),
    Schedule_Date timestamp,
    Creation_Date timestamp NOT NULL DEFAULT LOCALTIMESTAMP,
    Status int,
    Status_Remark text
);
