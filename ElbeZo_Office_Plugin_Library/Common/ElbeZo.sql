-- Schema of the local database (ElbeZo.sdf), run statement by statement by CreateDatabase.
-- Statements end with a semicolon at the end of a line.

-- Jobs: one Valuations row per job; its columns are the job fields. Valuations2..5 extend it.
-- Record tables carry _Record_Action (A add, U update, D delete) for the server.
CREATE TABLE Valuations (
    JobID int NOT NULL PRIMARY KEY,
    ValuerID int,
    JobName nvarchar(255),
    StatusID int,
    DataEntryTemplateID int,
    ReportTemplateID int,
    CardNumberFormatMode nvarchar(20),
    PropertyAddress nvarchar(255),
    ValuationDate datetime,
    EMarketValue float,
    MarketValueInWords ntext,
    FinalValueAdopted float,
    FinalValueAdoptedInWords ntext,
    _Record_Action nvarchar(1)
);
CREATE TABLE Valuations2 (
    JobID int NOT NULL PRIMARY KEY,
    RentalMarketValue float,
    RentalValueInWords ntext,
    _Record_Action nvarchar(1)
);
CREATE TABLE Valuations3 (
    JobID int NOT NULL PRIMARY KEY,
    StrataMarketValue float,
    StratamarketValueInWords ntext,
    _Record_Action nvarchar(1)
);
CREATE TABLE Valuations4 (
    JobID int NOT NULL PRIMARY KEY,
    TBEMarketValue float,
    TBEMarketValueInWords ntext,
    _Record_Action nvarchar(1)
);
CREATE TABLE Valuations5 (
    JobID int NOT NULL PRIMARY KEY,
    Comments ntext,
    _Record_Action nvarchar(1)
);

CREATE TABLE Valuers (
    ValuerID int NOT NULL PRIMARY KEY,
    ValuerName nvarchar(100)
);
CREATE TABLE ReportTemplates (
    ReportTemplateID int NOT NULL PRIMARY KEY,
    TemplateName nvarchar(255),
    FileName nvarchar(255)
);
CREATE TABLE Scenarios (
    ScenarioID int NOT NULL PRIMARY KEY,
    JobID int,
    ScenarioName nvarchar(255),
    DataEntryTemplateID int
);

-- Field dictionary. [Table] is the table the workbook names, TableName the table holding the
-- value, ExtendedTableName an extension table holding it instead (e.g. Valuations2).
CREATE TABLE Fields (
    FieldID int NOT NULL PRIMARY KEY,
    [Table] nvarchar(100),
    TableName nvarchar(100),
    ExtendedTableName nvarchar(100),
    FieldName nvarchar(100),
    FriendlyFieldName nvarchar(255),
    BaseDataType nvarchar(50),
    DataType nvarchar(50),
    DecimalPlaces int,
    AlwaysShowDecimals bit,
    IsExcludeConflict bit,
    AllowWriteBackFromOfficeToolBar bit,
    ReadOnly bit,
    MasterUserOnly bit,
    MasterUserOnlyUpdate bit,
    NoAdminView bit,
    NoAdminUpdate bit
);
CREATE TABLE fieldlabels (
    LabelKey nvarchar(100),
    Language nvarchar(10),
    LabelText ntext
);

-- Data-entry tree: tabs of a data-entry template (SubObjectID set on a sub-object tab) and the
-- fields shown on each tab.
CREATE TABLE Tabs (
    TabID int NOT NULL PRIMARY KEY,
    DataEntryTemplateID int,
    ParentTabID int,
    SubObjectID int,
    DisplayName nvarchar(255),
    DisplayPosition int
);
CREATE TABLE TabFields (
    TabID int,
    FieldID int,
    DisplayPosition int
);

-- Sub-objects: record tables below a job (or below a lease, sale or scenario).
CREATE TABLE SubObjects (
    SubObjectID int NOT NULL PRIMARY KEY,
    ChildTableName nvarchar(100),
    ParentKeyColumnName nvarchar(100),
    TitleFieldName nvarchar(100)
);
CREATE TABLE LeaseCapture (
    LeaseCaptureID int NOT NULL PRIMARY KEY,
    JobID int,
    DataEntryTemplateID int,
    Title nvarchar(255),
    TenantName nvarchar(255),
    AnnualRent float,
    LeaseStartDate datetime,
    _Record_Action nvarchar(1),
    SubObjectGUID nvarchar(36)
);
CREATE TABLE TblSalesCapture (
    SalesCaptureID int NOT NULL PRIMARY KEY,
    JobID int,
    DataEntryTemplateID int,
    Title nvarchar(255),
    SaleAddress nvarchar(255),
    SalePrice float,
    SaleDate datetime,
    _Record_Action nvarchar(1),
    SubObjectGUID nvarchar(36)
);

-- Photos and documents of a job; files lie under the root directory in Photos/<JobID>/ and
-- Documents/<JobID>/.
CREATE TABLE Photos (
    PhotoID int NOT NULL PRIMARY KEY,
    JobID int,
    Caption nvarchar(255),
    FileName nvarchar(255),
    DisplayPosition int
);
CREATE TABLE Documents (
    DocumentID int NOT NULL PRIMARY KEY,
    JobID int,
    Caption nvarchar(255)
);
CREATE TABLE DocumentPages (
    DocumentID int,
    PageNumber int,
    FileName nvarchar(255)
);

-- Local sign-in and the user log sent with record changes.
CREATE TABLE Credentials (
    UserName nvarchar(100),
    UserType nvarchar(50),
    ServerURL nvarchar(255),
    SavedDate datetime
);
CREATE TABLE UserLog (
    UserLogID int NOT NULL PRIMARY KEY,
    UserName nvarchar(100),
    MachineName nvarchar(100),
    AppName nvarchar(255),
    LogDate datetime
);

-- Job statuses offered by the ribbon's status menu. A job moved to a status with CloseWorkbook
-- has its open workbook closed (uploaded first when UploadWorkbook is set).
CREATE TABLE JobStatuses (
    StatusID int NOT NULL PRIMARY KEY,
    StatusName nvarchar(100),
    DisplayPosition int,
    CloseWorkbook bit,
    UploadWorkbook bit
);

-- QA rules of the job fields: a value is required, or a number must lie within MinValue..MaxValue
-- (a NULL bound is no bound). Message replaces the default text of a failed check.
CREATE TABLE QARules (
    QARuleID int NOT NULL PRIMARY KEY,
    FieldID int,
    Required bit,
    MinValue float,
    MaxValue float,
    Message nvarchar(255)
);
