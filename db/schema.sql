-- The library's database on MariaDB, which stands in for SQL Server: SQL Server's schema pdm is the
-- database pdm, and bare names live in the database encore, the connection's default. Loading this
-- file drops and makes both anew.
DROP DATABASE IF EXISTS pdm;
DROP DATABASE IF EXISTS encore;
CREATE DATABASE encore CHARACTER SET utf8mb4;
CREATE DATABASE pdm CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS 'encore'@'localhost' IDENTIFIED BY 'encore';
GRANT ALL ON encore.* TO 'encore'@'localhost';
GRANT ALL ON pdm.* TO 'encore'@'localhost';

USE encore;

-- Countries by numeric code, with the date format (DateTimeFormat) that their devices show.
CREATE TABLE Country (
    NumericCode SMALLINT PRIMARY KEY,
    Name VARCHAR(100) NOT NULL,
    DateFormatID TINYINT NOT NULL
);
INSERT INTO Country (NumericCode, Name, DateFormatID) VALUES
    (840, 'United States', 0),
    (276, 'Germany', 1),
    (752, 'Sweden', 2);

-- Companies, users and patients are made by other parts of the product.
CREATE TABLE Company (
    CompanyID SMALLINT AUTO_INCREMENT PRIMARY KEY,
    Name VARCHAR(100) NOT NULL,
    NumericCode SMALLINT NOT NULL REFERENCES Country (NumericCode)
);

CREATE TABLE User (
    UserID INT AUTO_INCREMENT PRIMARY KEY,
    OfficeID INT NOT NULL
);

CREATE TABLE Patient (
    PatientID INT AUTO_INCREMENT PRIMARY KEY,
    CompanyID SMALLINT NOT NULL REFERENCES Company (CompanyID)
);

CREATE TABLE Interaction (
    InteractionID INT AUTO_INCREMENT PRIMARY KEY,
    InteractionGUID CHAR(36) NOT NULL,
    InteractionTypeID SMALLINT NOT NULL,
    PatientID INT NOT NULL,
    CreatedBy INT NULL,
    InteractionTime DATETIME NOT NULL,
    LastUpdateTime DATETIME NOT NULL,
    Username VARCHAR(100) NULL
);

CREATE TABLE ModemQueue (
    ModemQueueID INT AUTO_INCREMENT PRIMARY KEY,
    CompanyID SMALLINT NOT NULL,
    DeviceSerialNumber VARCHAR(50) NOT NULL,
    ModemQueueTypeID SMALLINT NOT NULL,
    ReferenceID INT NOT NULL,
    PatientID INT NOT NULL,
    Username VARCHAR(100) NULL,
    QueuedTime DATETIME NOT NULL
);

CREATE TABLE Audit (
    AuditID INT AUTO_INCREMENT PRIMARY KEY,
    UserActionID INT NOT NULL,
    CompanyID INT NOT NULL,
    OfficeID INT NOT NULL,
    ReferenceID INT NOT NULL,
    PatientID INT NOT NULL,
    Details VARCHAR(1000) NOT NULL,
    Username VARCHAR(100) NULL,
    AuditTime DATETIME NOT NULL
);

DELIMITER //

CREATE PROCEDURE InsertInteraction(IN Username VARCHAR(100), IN InteractionTypeID SMALLINT, IN PatientID INT,
    IN CreatedBy INT, IN InteractionGUID CHAR(36), IN InteractionTime DATETIME, IN LastUpdateTime DATETIME,
    OUT InteractionID INT, OUT InteractionGUIDout CHAR(36))
BEGIN
    SET InteractionGUIDout = COALESCE(InteractionGUID, UUID());
    INSERT INTO Interaction (InteractionGUID, InteractionTypeID, PatientID, CreatedBy, InteractionTime, LastUpdateTime, Username)
    VALUES (InteractionGUIDout, InteractionTypeID, PatientID, CreatedBy, COALESCE(InteractionTime, NOW()),
        COALESCE(LastUpdateTime, NOW()), Username);
    SET InteractionID = LAST_INSERT_ID();
END //

CREATE PROCEDURE InsertModemQueueEvent(IN Username VARCHAR(100), IN ReferenceID INT, IN PatientID INT,
    IN ModemQueueTypeID SMALLINT, IN DeviceSerialNumber VARCHAR(50))
BEGIN
    INSERT INTO ModemQueue (CompanyID, DeviceSerialNumber, ModemQueueTypeID, ReferenceID, PatientID, Username, QueuedTime)
    SELECT p.CompanyID, DeviceSerialNumber, ModemQueueTypeID, ReferenceID, PatientID, Username, NOW()
    FROM Patient p WHERE p.PatientID = PatientID;
END //

CREATE PROCEDURE GetModemQueue(IN CompanyID SMALLINT, IN DeviceSerialNumber VARCHAR(50))
BEGIN
    SELECT m.ModemQueueTypeID, m.ReferenceID FROM ModemQueue m
    WHERE m.CompanyID = CompanyID AND m.DeviceSerialNumber = DeviceSerialNumber ORDER BY m.ModemQueueID;
END //

CREATE PROCEDURE DeleteModemQueueByTypeID(IN CompanyID SMALLINT, IN DeviceSerialNumber VARCHAR(50), IN ModemQueueTypeID SMALLINT)
BEGIN
    DELETE m FROM ModemQueue m WHERE m.CompanyID = CompanyID AND m.DeviceSerialNumber = DeviceSerialNumber
        AND m.ModemQueueTypeID = ModemQueueTypeID;
END //

CREATE PROCEDURE GetPatient(IN PatientID INT, OUT CompanyID INT)
BEGIN
    SELECT p.CompanyID INTO CompanyID FROM Patient p WHERE p.PatientID = PatientID;
END //

CREATE PROCEDURE GetUser(IN UserID INT, OUT OfficeID INT)
BEGIN
    SELECT u.OfficeID INTO OfficeID FROM User u WHERE u.UserID = UserID;
END //

CREATE PROCEDURE GetCountryDateFormatByCompany(IN CompanyID INT, OUT DateFormatID INT)
BEGIN
    SELECT c.DateFormatID INTO DateFormatID FROM Company co JOIN Country c ON c.NumericCode = co.NumericCode
    WHERE co.CompanyID = CompanyID;
END //

CREATE PROCEDURE InsertAudit(IN UserActionID INT, IN CompanyID INT, IN OfficeID INT, IN ReferenceID INT,
    IN PatientID INT, IN Details VARCHAR(1000), IN Username VARCHAR(100))
BEGIN
    INSERT INTO Audit (UserActionID, CompanyID, OfficeID, ReferenceID, PatientID, Details, Username, AuditTime)
    VALUES (UserActionID, CompanyID, OfficeID, ReferenceID, PatientID, Details, Username, NOW());
END //

DELIMITER ;

USE pdm;

-- Canned message templates, with their text in each country.
CREATE TABLE MessageTemplate (
    MessageTemplateID INT PRIMARY KEY,
    PreemptiveMessage BOOLEAN NOT NULL
);
INSERT INTO MessageTemplate (MessageTemplateID, PreemptiveMessage) VALUES (1, 0), (2, 1), (3, 0);

CREATE TABLE MessageTemplateText (
    MessageTemplateID INT NOT NULL REFERENCES MessageTemplate (MessageTemplateID),
    NumericCode SMALLINT NOT NULL,
    MessageText VARCHAR(200) NOT NULL,
    PRIMARY KEY (MessageTemplateID, NumericCode)
);
INSERT INTO MessageTemplateText (MessageTemplateID, NumericCode, MessageText) VALUES
    (1, 840, 'Please clean your mask.'),
    (1, 276, 'Bitte reinigen Sie Ihre Maske.'),
    (1, 752, 'Rengör din mask.'),
    (2, 840, 'Please call your care provider.'),
    (2, 276, 'Bitte rufen Sie Ihren Betreuer an.'),
    (2, 752, 'Ring din vårdgivare.'),
    (3, 840, 'Time to replace your filter.'),
    (3, 276, 'Zeit, Ihren Filter zu wechseln.'),
    (3, 752, 'Dags att byta filter.');

CREATE TABLE CustomMessage (
    CustomMessageID INT AUTO_INCREMENT PRIMARY KEY,
    PatientID INT NOT NULL,
    CustomMessageText VARCHAR(200) NOT NULL,
    Username VARCHAR(100) NULL,
    CreatedTime DATETIME NOT NULL
);

-- A patient's message sets: one row an interaction, with its delivery state.
CREATE TABLE PatientMessageInteraction (
    PatientMessageInteractionID INT AUTO_INCREMENT PRIMARY KEY,
    PatientID INT NOT NULL,
    CompanyID SMALLINT NOT NULL,
    InteractionID INT NOT NULL,
    SerialNumber VARCHAR(50) NULL,
    ClearFactoryMessages BOOLEAN NOT NULL,
    DeliveryStateID TINYINT UNSIGNED NOT NULL,
    DeliveryStateTime DATETIME NOT NULL,
    Username VARCHAR(100) NULL
);

CREATE TABLE PatientMessageInteractionHistory (
    PatientMessageInteractionHistoryID INT AUTO_INCREMENT PRIMARY KEY,
    PatientMessageInteractionID INT NOT NULL,
    DeliveryStateID TINYINT UNSIGNED NOT NULL,
    DeliveryStateTime DATETIME NOT NULL,
    Username VARCHAR(100) NULL
);

-- The messages of a set: MessageID is the template's ID (MessageTypeID 1) or the custom message's (2).
CREATE TABLE PatientMessage (
    PatientMessageID INT AUTO_INCREMENT PRIMARY KEY,
    PatientMessageInteractionID INT NOT NULL,
    MessageTypeID SMALLINT NOT NULL,
    MessageID INT NOT NULL,
    Active BOOLEAN NOT NULL,
    EffectiveDate DATETIME NULL,
    RecurrenceInterval INT NOT NULL,
    RecurrenceCount INT NOT NULL,
    Username VARCHAR(100) NULL
);

DELIMITER //

-- A message's text in the country given: the template's for a canned message, its own for a custom one.
CREATE FUNCTION MessageText(TypeID SMALLINT, ID INT, Code SMALLINT) RETURNS VARCHAR(200) READS SQL DATA
    RETURN IF(TypeID = 2, (SELECT c.CustomMessageText FROM CustomMessage c WHERE c.CustomMessageID = ID),
        (SELECT t.MessageText FROM MessageTemplateText t WHERE t.MessageTemplateID = ID AND t.NumericCode = Code)) //

CREATE PROCEDURE InsertPatientMessageInteraction(IN PatientID INT, IN CompanyID SMALLINT, IN InteractionID INT,
    IN SerialNumber VARCHAR(50), IN ClearFactoryMessages BOOLEAN, IN DeliveryStateID TINYINT UNSIGNED,
    IN UserName VARCHAR(100), OUT PatientMessageInteractionID INT)
BEGIN
    INSERT INTO PatientMessageInteraction (PatientID, CompanyID, InteractionID, SerialNumber, ClearFactoryMessages,
        DeliveryStateID, DeliveryStateTime, Username)
    VALUES (PatientID, CompanyID, InteractionID, SerialNumber, ClearFactoryMessages, DeliveryStateID,
        COALESCE((SELECT i.InteractionTime FROM encore.Interaction i WHERE i.InteractionID = InteractionID), NOW()), UserName);
    SET PatientMessageInteractionID = LAST_INSERT_ID();
END //

CREATE PROCEDURE InsertPatientMessageMapping(IN PatientMessage LONGTEXT, IN UserName VARCHAR(100))
BEGIN
    INSERT INTO PatientMessage (PatientMessageInteractionID, MessageTypeID, MessageID, Active, EffectiveDate,
        RecurrenceInterval, RecurrenceCount, Username)
    SELECT j.PatientMessageInteractionID, j.MessageTypeID, j.MessageID, j.Active, j.EffectiveDate,
        j.RecurrenceInterval, j.RecurrenceCount, UserName
    FROM JSON_TABLE(PatientMessage, '$[*]' COLUMNS (
        PatientMessageInteractionID INT PATH '$.PatientMessageInteractionID',
        MessageTypeID SMALLINT PATH '$.MessageTypeID',
        MessageID INT PATH '$.MessageID',
        Active BOOLEAN PATH '$.Active',
        EffectiveDate DATETIME PATH '$.EffectiveDate',
        RecurrenceInterval INT PATH '$.RecurrenceInterval',
        RecurrenceCount INT PATH '$.RecurrenceCount')) j;
END //

CREATE PROCEDURE InsertCustomMessage(IN PatientID INT, IN CustomMessageText VARCHAR(200), IN UserName VARCHAR(100),
    OUT CustomMessageID INT)
BEGIN
    INSERT INTO CustomMessage (PatientID, CustomMessageText, Username, CreatedTime)
    VALUES (PatientID, CustomMessageText, UserName, NOW());
    SET CustomMessageID = LAST_INSERT_ID();
END //

-- Sets the delivery state of one interaction, or of all of a patient's, keeping a history row for each.
CREATE PROCEDURE SetDeliveryState(IN UserName VARCHAR(100), IN InteractionID INT, IN PatientID INT, IN DeliveryStateID TINYINT UNSIGNED)
BEGIN
    UPDATE PatientMessageInteraction pmi SET pmi.DeliveryStateID = DeliveryStateID, pmi.DeliveryStateTime = NOW(),
        pmi.Username = UserName WHERE pmi.InteractionID = InteractionID OR pmi.PatientID = PatientID;
    INSERT INTO PatientMessageInteractionHistory (PatientMessageInteractionID, DeliveryStateID, DeliveryStateTime, Username)
    SELECT pmi.PatientMessageInteractionID, DeliveryStateID, NOW(), UserName FROM PatientMessageInteraction pmi
    WHERE pmi.InteractionID = InteractionID OR pmi.PatientID = PatientID;
END //

CREATE PROCEDURE UpdatePatientMessageDeliveryState(IN UserName VARCHAR(100), IN InteractionID INT, IN DeliveryStateID TINYINT UNSIGNED)
    CALL SetDeliveryState(UserName, InteractionID, NULL, DeliveryStateID) //

CREATE PROCEDURE UpdatePatientMessageDeliveryStateByPatient(IN UserName VARCHAR(100), IN PatientID INT, IN DeliveryStateID TINYINT UNSIGNED)
    CALL SetDeliveryState(UserName, NULL, PatientID, DeliveryStateID) //

CREATE PROCEDURE DeletePatientMessagesByPatient(IN UserName VARCHAR(100), IN PatientID INT)
BEGIN
    DELETE pm FROM PatientMessage pm
    JOIN PatientMessageInteraction pmi ON pmi.PatientMessageInteractionID = pm.PatientMessageInteractionID
    WHERE pmi.PatientID = PatientID;
END //

CREATE PROCEDURE GetPatientMessagesByInteraction(IN UserName VARCHAR(100), IN NumericCode SMALLINT, IN InteractionID INT)
BEGIN
    SELECT pm.MessageTypeID, pm.MessageID, MessageText(pm.MessageTypeID, pm.MessageID, NumericCode) AS MessageText,
        pm.Active, pm.EffectiveDate, pm.RecurrenceInterval, pm.RecurrenceCount,
        COALESCE(mt.PreemptiveMessage, 0) AS PreemptiveMessage
    FROM PatientMessageInteraction pmi
    JOIN PatientMessage pm ON pm.PatientMessageInteractionID = pmi.PatientMessageInteractionID
    LEFT JOIN MessageTemplate mt ON pm.MessageTypeID = 1 AND mt.MessageTemplateID = pm.MessageID
    WHERE pmi.InteractionID = InteractionID ORDER BY pm.PatientMessageID;
END //

-- The messages of the patient's latest message interaction.
CREATE PROCEDURE GetPatientMessagesByPatient(IN UserName VARCHAR(100), IN NumericCode SMALLINT, IN PatientID INT)
BEGIN
    CALL GetPatientMessagesByInteraction(UserName, NumericCode, (SELECT pmi.InteractionID FROM PatientMessageInteraction pmi
        WHERE pmi.PatientID = PatientID ORDER BY pmi.PatientMessageInteractionID DESC LIMIT 1));
END //

CREATE PROCEDURE GetPatientMessageInteractionByPatient(IN PatientID INT, OUT InteractionID INT, OUT ClearFactoryMessages INT,
    OUT DeliveryStateID INT, OUT PatientMessageInteractionID INT, OUT DeliveryStateTime DATETIME)
BEGIN
    SELECT pmi.InteractionID, pmi.ClearFactoryMessages, pmi.DeliveryStateID, pmi.PatientMessageInteractionID, pmi.DeliveryStateTime
    INTO InteractionID, ClearFactoryMessages, DeliveryStateID, PatientMessageInteractionID, DeliveryStateTime
    FROM PatientMessageInteraction pmi WHERE pmi.PatientID = PatientID ORDER BY pmi.PatientMessageInteractionID DESC LIMIT 1;
END //

CREATE PROCEDURE GetPatientMessageInteraction(IN InteractionID INT, OUT ClearFactoryMessages INT, OUT DeliveryStateID INT,
    OUT PatientMessageInteractionHistoryID INT, OUT DeliveryStateTime DATETIME, OUT PatientID INT,
    OUT InteractionTime DATETIME, OUT CreatedBy INT)
BEGIN
    SELECT pmi.ClearFactoryMessages, pmi.DeliveryStateID, pmi.DeliveryStateTime, pmi.PatientID, i.InteractionTime, i.CreatedBy,
        (SELECT MAX(h.PatientMessageInteractionHistoryID) FROM PatientMessageInteractionHistory h
         WHERE h.PatientMessageInteractionID = pmi.PatientMessageInteractionID)
    INTO ClearFactoryMessages, DeliveryStateID, DeliveryStateTime, PatientID, InteractionTime, CreatedBy,
        PatientMessageInteractionHistoryID
    FROM PatientMessageInteraction pmi JOIN encore.Interaction i ON i.InteractionID = pmi.InteractionID
    WHERE pmi.InteractionID = InteractionID;
END //

-- The active messages of the patient's latest set, with their text in the country of the set's company.
CREATE PROCEDURE GetActiveDeviceMessagesByPatient(IN PatientID INT, OUT ClearFactoryMessages BOOLEAN, OUT CompanyID INT,
    OUT InteractionID INT)
BEGIN
    DECLARE LatestID INT;
    SELECT pmi.PatientMessageInteractionID, pmi.ClearFactoryMessages, pmi.CompanyID, pmi.InteractionID
    INTO LatestID, ClearFactoryMessages, CompanyID, InteractionID
    FROM PatientMessageInteraction pmi WHERE pmi.PatientID = PatientID ORDER BY pmi.PatientMessageInteractionID DESC LIMIT 1;
    SELECT pm.MessageID AS DeviceIdentifierID, pm.EffectiveDate, pm.RecurrenceInterval, pm.RecurrenceCount,
        COALESCE(mt.PreemptiveMessage, 0) AS PreemptiveMessage, pm.Active,
        MessageText(pm.MessageTypeID, pm.MessageID, (SELECT co.NumericCode FROM encore.Company co WHERE co.CompanyID = CompanyID)) AS MessageText,
        pm.MessageTypeID
    FROM PatientMessage pm
    LEFT JOIN MessageTemplate mt ON pm.MessageTypeID = 1 AND mt.MessageTemplateID = pm.MessageID
    WHERE pm.PatientMessageInteractionID = LatestID AND pm.Active = 1 ORDER BY pm.PatientMessageID;
END //

-- The current delivery state of each interaction in the JSON array given.
CREATE PROCEDURE GetDeliveryStateHistoryByInteraction(IN udtInteractions LONGTEXT)
BEGIN
    SELECT pmi.InteractionID, pmi.DeliveryStateID
    FROM JSON_TABLE(udtInteractions, '$[*]' COLUMNS (InteractionID INT PATH '$.InteractionID')) j
    JOIN PatientMessageInteraction pmi ON pmi.InteractionID = j.InteractionID;
END //

DELIMITER ;
