-- CRIMS server database (MariaDB/MySQL): load as root with  mysql < src/schema.sql
CREATE DATABASE IF NOT EXISTS crims;
-- The user and password of appsettings.json (DbUser, DbPassword), which Program.Main fills into Connection
CREATE USER IF NOT EXISTS '<db-user>'@'localhost' IDENTIFIED BY '<db-password>';
GRANT ALL PRIVILEGES ON crims.* TO '<db-user>'@'localhost';
USE crims;

CREATE TABLE IF NOT EXISTS Plaza (
    PlazaId INT PRIMARY KEY,
    ProjectId INT NOT NULL,
    UpdateDowntimeEvery INT NOT NULL DEFAULT 5 -- minutes
);

CREATE TABLE IF NOT EXISTS TollLane (
    TollLaneID INT PRIMARY KEY
);

CREATE TABLE IF NOT EXISTS SLAHardware (
    SLAHardwareID INT PRIMARY KEY,
    Description VARCHAR(50) NOT NULL,
    IsCritical BOOLEAN NOT NULL,
    HType CHAR(1) NOT NULL, -- I input, O output, C communication
    DefaultState BOOLEAN NOT NULL
);

CREATE TABLE IF NOT EXISTS SLAHardwareDowntime (
    SLAHardwareDowntimeID INT AUTO_INCREMENT PRIMARY KEY,
    ProjectId INT NOT NULL,
    PlazaId INT NOT NULL,
    TollLaneID INT NOT NULL,
    SLAHardwareID INT NOT NULL,
    DownTime DATETIME NOT NULL,
    UpTime DATETIME NULL
);

INSERT IGNORE INTO SLAHardware VALUES
    (1, 'TCL', 1, 'C', 0), (2, 'RFID', 1, 'O', 0), (3, 'AVC', 1, 'O', 0), (4, 'Barrier', 1, 'O', 0),
    (5, 'Keyboard', 0, 'C', 0), (6, 'Printer', 0, 'O', 0), (7, 'LPR', 0, 'C', 0), (8, 'ICC', 0, 'C', 0),
    (9, 'OHLS', 0, 'C', 0), (10, 'Entry Loop', 0, 'I', 0), (11, 'IR', 0, 'I', 0), (12, 'H1', 0, 'I', 0),
    (13, 'H2', 0, 'I', 0), (14, 'H3', 0, 'I', 0), (15, 'H4', 0, 'I', 0), (16, 'Ax1', 0, 'I', 0),
    (17, 'Ax2', 0, 'I', 0), (18, 'Dw1', 0, 'I', 0), (19, 'Dw2', 0, 'I', 0), (20, 'Traffic', 0, 'C', 0),
    (21, 'UFD', 0, 'C', 0), (22, 'SCR', 0, 'I', 0), (23, 'BCR', 0, 'C', 0), (24, 'Alarm', 0, 'C', 0),
    (25, 'WIM', 0, 'I', 0);

DELIMITER //

-- Lanes, hardware and plaza, as HardwareDowntime.GetHardware reads them
CREATE OR REPLACE PROCEDURE usp_SLAHardwareDetails_Get()
BEGIN
    SELECT TollLaneID FROM TollLane ORDER BY TollLaneID;
    SELECT SLAHardwareID, Description, IsCritical, HType, DefaultState FROM SLAHardware ORDER BY SLAHardwareID;
    SELECT PlazaId, ProjectId, UpdateDowntimeEvery FROM Plaza ORDER BY PlazaId LIMIT 1;
END //

-- Down opens a downtime record; up closes the lane's open record for that hardware
CREATE OR REPLACE PROCEDURE usp_SLAHardwareDowntime_Save(pProjectId INT, pPlazaId INT, pLaneId INT, pHardwareId INT, pIsDown BOOLEAN)
BEGIN
    IF pIsDown THEN
        INSERT INTO SLAHardwareDowntime (ProjectId, PlazaId, TollLaneID, SLAHardwareID, DownTime)
        VALUES (pProjectId, pPlazaId, pLaneId, pHardwareId, NOW());
    ELSE
        UPDATE SLAHardwareDowntime SET UpTime = NOW()
        WHERE TollLaneID = pLaneId AND SLAHardwareID = pHardwareId AND UpTime IS NULL;
    END IF;
END //

DELIMITER ;
