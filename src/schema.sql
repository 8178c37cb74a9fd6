-- BASE_RFID_TMS database: the tables and the document-number functions that Models/Process uses.

CREATE TABLE TIRE_TRACKING (
    tire_id varchar(50),
    epc_rfid varchar(50),
    process_id varchar(50),
    smo_id varchar(50),
    smr_id varchar(50),
    location_id varchar(50),
    is_delete numeric(18, 0),
    date_created datetime,
    date_modified datetime,
    userid varchar(50)
)
GO

CREATE TABLE TIRE_MILEAGE_HISTORY (
    date_created datetime,
    tire_id varchar(50),
    location_id varchar(50),
    km numeric(18, 2),
    is_delete numeric(18, 0),
    userid varchar(50)
)
GO

CREATE TABLE VEHICLE (
    vehicle_id varchar(50),
    vehicle_rfid varchar(50),
    date_modified datetime,
    userid varchar(50)
)
GO

CREATE TABLE SL_WORKSHOP (
    slw_no varchar(50),
    date_created datetime,
    location_id varchar(50),
    is_delete numeric(18, 0),
    userid varchar(50)
)
GO

CREATE TABLE SL_WORKSHOP_DETAIL (
    slw_no varchar(50),
    date_created datetime,
    tire_id varchar(50),
    description varchar(max),
    is_delete numeric(18, 0),
    userid varchar(50)
)
GO

CREATE TABLE TIRE (
    tire_id varchar(50),
    location_id varchar(50),
    status_id varchar(50),
    date_modified datetime,
    userid varchar(50)
)
GO

CREATE TABLE TEMP_TAG_DATA (
    tag_id varchar(50)
)
GO

CREATE TABLE FLEET (
    fleet_id varchar(50),
    location_type_id varchar(50)
)
GO

CREATE TABLE FLEET_VEHICLE (
    fleet_id varchar(50),
    vehicle_id varchar(50)
)
GO

CREATE TABLE AXIS (
    axis_id varchar(50),
    axis_type varchar(50)
)
GO

CREATE TABLE EPC_TIRE (
    tire_id varchar(50),
    epc_rfid varchar(50),
    date_created datetime
)
GO

CREATE TABLE INSPECT_ACTION_TYPE (
    inspect_setup_id varchar(50),
    service_action_id varchar(50)
)
GO

CREATE TABLE SERVICE_ACTION (
    service_action_id varchar(50),
    service_action_type varchar(50)
)
GO

CREATE TABLE LETTER_FOUND (
    letter_found_no varchar(50),
    letter_found_date datetime,
    location_id varchar(50),
    finder varchar(50),
    shift_group_mech varchar(50),
    qty_found numeric(18, 0),
    description varchar(max),
    photo varchar(max),
    date_created datetime,
    is_delete numeric(18, 0),
    userid varchar(50)
)
GO

CREATE TABLE LETTER_FOUND_DETAIL (
    letter_found_no varchar(50),
    letter_found_date datetime,
    tire_id varchar(50),
    date_created datetime,
    is_delete numeric(18, 0),
    userid varchar(50)
)
GO

CREATE TABLE TIRE_STOCK_IN (
    stock_in_id varchar(50),
    date_created datetime,
    location_id varchar(50),
    tire_id varchar(50),
    is_delete numeric(18, 0),
    date_modified datetime,
    userid varchar(50)
)
GO

CREATE TABLE INBOUND (
    inbound_id varchar(50)
)
GO

CREATE TABLE OUTBOUND (
    outbound_id varchar(50)
)
GO

CREATE TABLE SMR (
    smr_id varchar(50)
)
GO

CREATE TABLE SMO (
    smo_id varchar(50)
)
GO

CREATE TABLE SCHEDULE_MAINT (
    schedule_maint_id varchar(50)
)
GO

-- Next number of a month: prefix, yyyyMM, then a 4-digit sequence one above the month's highest (first: 0001).
CREATE FUNCTION [dbo].[NextSendToWorkshopBeforeScrapNo] (@yearmonth varchar(6))
RETURNS varchar(20)
AS
BEGIN
    RETURN (SELECT CONCAT('SLW', @yearmonth, RIGHT(CONCAT('000', CAST(COALESCE(MAX(CAST(RIGHT(slw_no, 4) AS int)), 0) + 1 AS varchar(4))), 4))
            FROM SL_WORKSHOP WHERE slw_no LIKE CONCAT('SLW', @yearmonth, '%'))
END
GO

CREATE FUNCTION [dbo].[NextStockInId] (@yearmonth varchar(6))
RETURNS varchar(20)
AS
BEGIN
    RETURN (SELECT CONCAT('STI', @yearmonth, RIGHT(CONCAT('000', CAST(COALESCE(MAX(CAST(RIGHT(stock_in_id, 4) AS int)), 0) + 1 AS varchar(4))), 4))
            FROM TIRE_STOCK_IN WHERE stock_in_id LIKE CONCAT('STI', @yearmonth, '%'))
END
GO

CREATE FUNCTION [dbo].[NextInbound] (@yearmonth varchar(6))
RETURNS varchar(20)
AS
BEGIN
    RETURN (SELECT CONCAT('INB', @yearmonth, RIGHT(CONCAT('000', CAST(COALESCE(MAX(CAST(RIGHT(inbound_id, 4) AS int)), 0) + 1 AS varchar(4))), 4))
            FROM INBOUND WHERE inbound_id LIKE CONCAT('INB', @yearmonth, '%'))
END
GO

CREATE FUNCTION [dbo].[NextOutbound] (@yearmonth varchar(6))
RETURNS varchar(20)
AS
BEGIN
    RETURN (SELECT CONCAT('OUT', @yearmonth, RIGHT(CONCAT('000', CAST(COALESCE(MAX(CAST(RIGHT(outbound_id, 4) AS int)), 0) + 1 AS varchar(4))), 4))
            FROM OUTBOUND WHERE outbound_id LIKE CONCAT('OUT', @yearmonth, '%'))
END
GO

CREATE FUNCTION [dbo].[NextSMRId] (@yearmonth varchar(6))
RETURNS varchar(20)
AS
BEGIN
    RETURN (SELECT CONCAT('SMR', @yearmonth, RIGHT(CONCAT('000', CAST(COALESCE(MAX(CAST(RIGHT(smr_id, 4) AS int)), 0) + 1 AS varchar(4))), 4))
            FROM SMR WHERE smr_id LIKE CONCAT('SMR', @yearmonth, '%'))
END
GO

CREATE FUNCTION [dbo].[NextSMOId] (@yearmonth varchar(6))
RETURNS varchar(20)
AS
BEGIN
    RETURN (SELECT CONCAT('SMO', @yearmonth, RIGHT(CONCAT('000', CAST(COALESCE(MAX(CAST(RIGHT(smo_id, 4) AS int)), 0) + 1 AS varchar(4))), 4))
            FROM SMO WHERE smo_id LIKE CONCAT('SMO', @yearmonth, '%'))
END
GO

CREATE FUNCTION [dbo].[getnextschedulemaintid] (@yearmonth varchar(6))
RETURNS varchar(20)
AS
BEGIN
    RETURN (SELECT CONCAT('SCH', @yearmonth, RIGHT(CONCAT('000', CAST(COALESCE(MAX(CAST(RIGHT(schedule_maint_id, 4) AS int)), 0) + 1 AS varchar(4))), 4))
            FROM SCHEDULE_MAINT WHERE schedule_maint_id LIKE CONCAT('SCH', @yearmonth, '%'))
END
GO
