-- Sample PSQL data for the PSQL stand-in (Pervasive.Data.SqlClient in stubs/), one SQLite file a
-- database: run `sqlite3 < sample.sql` in the run folder. VELSYS.db is the system database; ACME.db,
-- PEOCO.db (category 3, with clients) and DEMO.db are companies. Dates lie in the previous month
-- (days 2 to 5), the previous Sunday-to-Saturday week (FreqType 2) and the previous year.
ATTACH 'VELSYS.db' AS sys;
ATTACH 'ACME.db' AS acme;
ATTACH 'PEOCO.db' AS peo;
ATTACH 'DEMO.db' AS demo;
CREATE TEMP TABLE d AS SELECT date('now', 'localtime', 'start of month', '-1 month') AS m,
    date('now', 'localtime', '+1 day', 'weekday 0', '-14 days') AS w,
    strftime('%Y', 'now', 'localtime') - 1 AS y;

CREATE TABLE sys.Sm_Cmpy6 (CompanyRecord INT, CompanyID VARCHAR(10), SqlDbName VARCHAR(20), CompanyName VARCHAR(40), Category INT);
INSERT INTO sys.Sm_Cmpy6 VALUES (1, 'ACME', 'ACME', 'Acme Tools', 0), (2, 'Demo', 'DEMO', 'Demo Company', 0),
    (3, 'PEOCO', 'PEOCO', 'Peo Staffing', 3);
CREATE TABLE sys.Sm_InFD2 (ModuleCd CHAR(2), SerialNo CHAR(20));
INSERT INTO sys.Sm_InFD2 VALUES ('PR', 'SMPR-0001-0002-3     '), ('SY', 'SMSY-0001-0002-3     '), ('SM', 'SMSM-0001-0002-3     ');
CREATE TABLE sys.Np_InFD2 (ModuleCd CHAR(2), SerialNo CHAR(20));
INSERT INTO sys.Np_InFD2 VALUES ('PR', 'NPPR-0001-0002-3     '), ('SY', 'NPSY-0001-0002-3     '), ('NP', 'NPNP-0001-0002-3     ');

CREATE TABLE acme.Pr_Ck3 (ChkRcdId INT, EmpId INT, PostPRDate DATE, FreqType INT, ChkType CHAR(3), Voided INT, PostPR INT);
CREATE TABLE acme.Pr_Em3 (EmployeeId INT, ClientCode VARCHAR(10));
CREATE TABLE acme.Pr_Clnt3 (TypeCode VARCHAR(10), Active INT);
CREATE TABLE acme.Pr_W2Bal3 (EmployeeId INT, Year INT, bSupplemental INT, ReportingClass INT);
CREATE TABLE acme.Pr_TaxRespA (DateCreated DATE);
CREATE TABLE acme.Ap_Ck (CheckNo INT, CreateDate DATE);
CREATE TABLE peo.Pr_Ck3 AS SELECT * FROM acme.Pr_Ck3;
CREATE TABLE peo.Pr_Em3 AS SELECT * FROM acme.Pr_Em3;
CREATE TABLE peo.Pr_Clnt3 AS SELECT * FROM acme.Pr_Clnt3;
CREATE TABLE peo.Pr_W2Bal3 AS SELECT * FROM acme.Pr_W2Bal3;
CREATE TABLE peo.Pr_TaxRespA AS SELECT * FROM acme.Pr_TaxRespA;
CREATE TABLE peo.Ap_Ck AS SELECT * FROM acme.Ap_Ck;

-- ACME: last month FreqType 0 has 3 checks for 2 employees, FreqType 1 2 checks for 2 employees
-- beside an adjustment, a voided and an unposted check; FreqType 3 only such checks. Last week
-- FreqType 2 has 3 checks for 2 employees; check 15 is older.
INSERT INTO acme.Pr_Ck3
    SELECT 1, 1, date(m, '+1 day'), 0, 'Reg', 0, 1 FROM d UNION ALL
    SELECT 2, 1, date(m, '+2 days'), 0, 'Reg', 0, 1 FROM d UNION ALL
    SELECT 3, 2, date(m, '+2 days'), 0, 'Reg', 0, 1 FROM d UNION ALL
    SELECT 4, 3, date(m, '+3 days'), 1, 'Reg', 0, 1 FROM d UNION ALL
    SELECT 5, 4, date(m, '+3 days'), 1, 'Reg', 0, 1 FROM d UNION ALL
    SELECT 6, 5, date(m, '+3 days'), 1, 'Adj', 0, 1 FROM d UNION ALL
    SELECT 7, 6, date(m, '+3 days'), 1, 'Reg', 1, 1 FROM d UNION ALL
    SELECT 8, 7, date(m, '+3 days'), 1, 'Reg', 0, 0 FROM d UNION ALL
    SELECT 9, 1, date(m, '+4 days'), 3, 'Adj', 0, 1 FROM d UNION ALL
    SELECT 10, 1, date(m, '+4 days'), 3, 'Reg', 1, 1 FROM d UNION ALL
    SELECT 11, 1, date(m, '+4 days'), 3, 'Reg', 0, 0 FROM d UNION ALL
    SELECT 12, 1, date(w, '+2 days'), 2, 'Reg', 0, 1 FROM d UNION ALL
    SELECT 13, 2, date(w, '+3 days'), 2, 'Reg', 0, 1 FROM d UNION ALL
    SELECT 14, 2, date(w, '+3 days'), 2, 'Reg', 0, 1 FROM d UNION ALL
    SELECT 15, 1, date(m, '-400 days'), 2, 'Reg', 0, 1 FROM d;
-- Last year: 3 W-2s, 2 1099s, a supplemental W-2; one W-2 of the year before.
INSERT INTO acme.Pr_W2Bal3
    SELECT 1, y, 0, 0 FROM d UNION ALL SELECT 2, y, 0, 0 FROM d UNION ALL SELECT 3, y, 0, 0 FROM d UNION ALL
    SELECT 4, y, 0, 1 FROM d UNION ALL SELECT 5, y, 0, 1 FROM d UNION ALL
    SELECT 1, y, 1, 0 FROM d UNION ALL SELECT 1, y - 1, 0, 0 FROM d;
INSERT INTO acme.Ap_Ck
    SELECT 501, date(m, '+1 day') FROM d UNION ALL SELECT 502, date(m, '+2 days') FROM d UNION ALL
    SELECT 503, date(m, '+4 days') FROM d UNION ALL SELECT 504, date(w, '+1 day') FROM d UNION ALL
    SELECT 505, date(m, '-40 days') FROM d;
INSERT INTO acme.Pr_TaxRespA
    SELECT date(m, '+1 day') FROM d UNION ALL SELECT date(m, '+3 days') FROM d UNION ALL
    SELECT date(w, '+2 days') FROM d UNION ALL SELECT date(m, '-40 days') FROM d;

-- PEOCO: clients C1 and C2 have checks last month, C4 none, C3 is inactive; check 105 is voided.
INSERT INTO peo.Pr_Clnt3 VALUES ('C1', 1), ('C2', 1), ('C3', 0), ('C4', 1);
INSERT INTO peo.Pr_Em3 VALUES (1, 'C1'), (2, 'C1'), (3, 'C2'), (4, 'C3');
INSERT INTO peo.Pr_Ck3
    SELECT 101, 1, date(m, '+1 day'), 0, 'Reg', 0, 1 FROM d UNION ALL
    SELECT 102, 2, date(m, '+1 day'), 0, 'Reg', 0, 1 FROM d UNION ALL
    SELECT 103, 3, date(m, '+1 day'), 0, 'Reg', 0, 1 FROM d UNION ALL
    SELECT 104, 4, date(m, '+1 day'), 0, 'Reg', 0, 1 FROM d UNION ALL
    SELECT 105, 1, date(m, '+1 day'), 0, 'Reg', 1, 1 FROM d;

-- DEMO is never reported.
CREATE TABLE demo.Pr_Ck3 AS SELECT * FROM acme.Pr_Ck3;
CREATE TABLE demo.Pr_Em3 AS SELECT * FROM acme.Pr_Em3;
CREATE TABLE demo.Pr_Clnt3 AS SELECT * FROM acme.Pr_Clnt3;
CREATE TABLE demo.Pr_W2Bal3 AS SELECT * FROM acme.Pr_W2Bal3;
CREATE TABLE demo.Pr_TaxRespA AS SELECT * FROM acme.Pr_TaxRespA;
CREATE TABLE demo.Ap_Ck AS SELECT * FROM acme.Ap_Ck;
