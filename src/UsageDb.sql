-- The SQL Server usage database that reporter_tool writes through the SQLDb connection string.
CREATE TABLE CheckCnt (
    ID INT IDENTITY(1,1) PRIMARY KEY,
    CompanyId VARCHAR(20) NOT NULL,
    FreqType INT NULL,
    PrCheckCnt INT NULL,
    PrEmpCnt INT NULL,
    ChkRcdId_HW INT NULL,
    PrdStartDate DATETIME NULL,
    PrdEndDate DATETIME NULL,
    LastAttemptDate DATETIME NULL,
    DateReceived DATETIME NULL,
    SerialNo VARCHAR(20) NULL,
    SystemSerialNo VARCHAR(20) NULL,
    VersionNo VARCHAR(20) NULL
);

CREATE TABLE ClntChkCnt (
    ChkCnt_ID INT NOT NULL,
    ClntPRChkCnt INT NULL,
    ClientCode VARCHAR(20) NULL
);

CREATE TABLE W21099Cnt (
    CompanyId VARCHAR(20) NOT NULL,
    CntW2 INT NULL,
    Cnt1099 INT NULL,
    Year INT NOT NULL,
    DateReceived DATETIME NULL,
    DateUpdated DATETIME NULL,
    SerialNo VARCHAR(20) NULL
);

CREATE TABLE ApCheckCnt (
    CompanyId VARCHAR(20) NOT NULL,
    SerialNo VARCHAR(20) NULL,
    ApCheckCnt INT NULL,
    PrdStartDate DATETIME NULL,
    PrdEndDate DATETIME NULL,
    LastAttemptDate DATETIME NULL,
    DateReceived DATETIME NULL,
    UpdatedDate DATETIME NULL,
    SystemSerialNo VARCHAR(20) NULL,
    VersionNo VARCHAR(20) NULL
);

CREATE TABLE SymCnt (
    CompanyId VARCHAR(20) NOT NULL,
    SerialNo VARCHAR(20) NULL,
    Count INT NULL,
    CreatedDate DATETIME NULL,
    UpdatedDate DATETIME NULL
);
