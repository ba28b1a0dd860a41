-- The example's job: its sub-object table so_Rent, valuer, job 42 with its report template,
-- fields, tree, records, statuses and QA rules, put into a new local database by ExcelHost --demo.
CREATE TABLE so_Rent (
    RentID int NOT NULL PRIMARY KEY,
    JobID int,
    LeaseID int,
    Title nvarchar(255),
    RentAmount float,
    RentReviewDate datetime,
    _Record_Action nvarchar(1),
    SubObjectGUID nvarchar(36)
);
INSERT INTO Valuers (ValuerID, ValuerName) VALUES (1, 'Ann Valuer'), (2, 'Bob Valuer');
INSERT INTO Valuations (JobID, ValuerID, JobName, StatusID, DataEntryTemplateID, ReportTemplateID, PropertyAddress, ValuationDate, EMarketValue, MarketValueInWords)
    VALUES (42, 1, '1 Main St', 1, 3, 7, '1 Main St', '2026-11-30', 1250000, 'one million two hundred and fifty thousand'),
           (43, 1, '5 High St', 1, 3, 7, '5 High St', NULL, NULL, NULL);
INSERT INTO Valuations2 (JobID, RentalMarketValue) VALUES (42, 52000);
INSERT INTO ReportTemplates (ReportTemplateID, TemplateName, FileName) VALUES (7, 'Residential', 'Residential.xlsx');
INSERT INTO Scenarios (ScenarioID, JobID, ScenarioName, DataEntryTemplateID) VALUES (1, 42, 'As is', 3), (2, 42, 'As if complete', 3);
INSERT INTO JobStatuses (StatusID, StatusName, DisplayPosition, CloseWorkbook, UploadWorkbook)
    VALUES (1, 'In progress', 1, 0, 0), (2, 'In review', 2, 0, 0), (3, 'Completed', 3, 1, 1);
INSERT INTO Fields (FieldID, [Table], TableName, ExtendedTableName, FieldName, FriendlyFieldName, BaseDataType, DataType, DecimalPlaces, AllowWriteBackFromOfficeToolBar)
    VALUES (101, 'Valuations', 'Valuations', NULL, 'PropertyAddress', 'Address', 'Text', 'Text', 0, 1),
           (103, 'Valuations', 'Valuations', NULL, 'EMarketValue', 'Market value', 'Number', 'Currency', 0, 1),
           (104, 'Valuations', 'Valuations', NULL, 'MarketValueInWords', 'Market value in words', 'Text', 'Text', 0, 1),
           (105, 'Valuations', 'Valuations', NULL, 'ValuationDate', 'Valuation date', 'Date', 'Date', 0, 1),
           (106, 'Valuations', 'Valuations', NULL, 'FinalValueAdopted', 'Final value', 'Number', 'Currency', 0, 1),
           (108, 'Valuations', 'Valuations', 'Valuations2', 'RentalMarketValue', 'Rental value', 'Number', 'Currency', 0, 1),
           (110, 'so_Rent', 'so_Rent', NULL, 'Title', 'Rent', 'Text', 'Text', 0, 1),
           (111, 'so_Rent', 'so_Rent', NULL, 'RentAmount', 'Amount', 'Number', 'Currency', 0, 1);
INSERT INTO SubObjects (SubObjectID, ChildTableName, ParentKeyColumnName, TitleFieldName) VALUES (1, 'so_Rent', 'JobID', 'Title');
INSERT INTO Tabs (TabID, DataEntryTemplateID, ParentTabID, SubObjectID, DisplayName, DisplayPosition)
    VALUES (1, 3, NULL, NULL, 'Property', 1), (2, 3, NULL, 1, 'Rents', 2);
INSERT INTO TabFields (TabID, FieldID, DisplayPosition)
    VALUES (1, 101, 1), (1, 103, 2), (1, 104, 3), (1, 105, 4), (1, 106, 5), (1, 108, 6), (2, 110, 1), (2, 111, 2);
INSERT INTO so_Rent (RentID, JobID, LeaseID, Title, RentAmount) VALUES (5, 42, NULL, 'Base rent', 48000), (6, 42, NULL, 'Parking', 4000);
INSERT INTO QARules (QARuleID, FieldID, Required, MinValue, MaxValue, Message) VALUES (1, 103, 0, 0, 1000000, NULL), (2, 101, 1, NULL, NULL, NULL);
