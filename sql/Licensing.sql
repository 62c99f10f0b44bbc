-- The tables and procedures that DalbeTia.Licensing uses. Batches are split by GO lines.
CREATE TABLE ResourceStrings (ResourceID INT NOT NULL PRIMARY KEY, DefaultValue NVARCHAR(4000), Value NVARCHAR(4000));
CREATE TABLE Servers (Server_Name NVARCHAR(255) NOT NULL, Site_ID INT NOT NULL);
CREATE TABLE Workstations (WorkstationName NVARCHAR(255) NOT NULL, SiteID INT NOT NULL);
CREATE TABLE MiscProperties (Name NVARCHAR(255) NOT NULL PRIMARY KEY, Value NVARCHAR(4000));
CREATE TABLE Licenses (LicenseId INTEGER IDENTITY(1,1) PRIMARY KEY, License NVARCHAR(4000) NOT NULL);
CREATE TABLE Operators (LastExpiryWarning INT);
CREATE TABLE Doors (DoorId INT NOT NULL PRIMARY KEY, Visible INT NOT NULL);
CREATE TABLE DTII_Doors (DoorId INT NOT NULL PRIMARY KEY, ModuleID INT NOT NULL);
CREATE TABLE DTII_Modules (ID INT NOT NULL PRIMARY KEY, Installed INT NOT NULL);
INSERT INTO ResourceStrings (ResourceID, DefaultValue) VALUES (3812, 'This system uses %x doors but the license allows only %y.');
GO
CREATE PROCEDURE sp_InsertLicense @License NVARCHAR(4000), @LicenseId INT = NULL AS
UPDATE Licenses SET License = @License WHERE LicenseId = @LicenseId;
INSERT INTO Licenses (License) SELECT @License WHERE @LicenseId IS NULL;
GO
CREATE PROCEDURE km_InsertMiscProperties @Name NVARCHAR(255), @Value NVARCHAR(4000) AS
DELETE FROM MiscProperties WHERE Name = @Name;
INSERT INTO MiscProperties (Name, Value) VALUES (@Name, @Value);
GO
CREATE PROCEDURE km_GetMiscPropertyValue @Name NVARCHAR(255) AS
SELECT [Value] FROM MiscProperties WHERE Name = @Name;
GO
CREATE PROCEDURE sp_DeleteLicense @LicenseId INT AS
DELETE FROM Licenses WHERE LicenseId = @LicenseId;
GO
