/*
 * Collects weekly or monthly usage counts for each company listed in Sm_Cmpy6 and writes them to
 * SQL Server tables. Main takes the reporting period from the first argument. For each company it
 * then reads payroll checks per frequency type, AP checks, tax-response rows and last year's W2
 * and 1099 balances from that company's Pervasive database, and inserts or updates the matching
 * CheckCnt, ClntChkCnt, ApCheckCnt, SymCnt and W21099Cnt rows. Most Pervasive helpers assign the
 * company DSN to Globals.VELVATRADataConnString before building a command, so this shared setting
 * carries state between calls. The version and serial numbers are read once and reused for every
 * company, and each section logs its own exceptions so one failure does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Pervasive.Data.SqlClient;
namespace BrineZa
{
    class Program
    {
        /// <summary>
        /// Returns 1 when no argument is given or the entry assembly has no location. Otherwise it
        /// returns 0 once the company loop ends, because failures inside the loop are only logged.
        /// Exceptions from opening the company reader or reading the version are not caught here.
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length == 0)
                return 1;
            string exePath = Assembly.GetEntryAssembly()?.Location;
            if (exePath == null) return 1;
            // Removing the executable's file name leaves its folder with the trailing separator
            // still on it, and GetVersionNumber and the serial lookups append bare file names to
            // that folder.
            exePath = exePath.Replace("reporter_tool.exe","");
            // The company reader is opened before the argument is examined; the RcdId case below
            // consumes its first row.
            PsqlDataReader rdr = GetCompanies();
            // A parameterless DateTime equals DateTime.MinValue, which the check after the switch
            // reads as "no period chosen".
            DateTime startDate = new DateTime();
            DateTime endDate = new DateTime();

            switch (args[0])
            {
                case "w":
                case "W":
                    CalcWeekDates(out startDate, out endDate);
                    break;
                case "m":
                case "M":
                    CalcMonthDates(out startDate, out endDate);
                    break;
                // RcdId reads only the first company, computes its highest check record ID and
                // discards the result. The dates stay at MinValue, so no reporting follows. Any
                // argument not listed here also leaves the dates unset, and Main returns 0 without
                // writing anything.
                case "RcdId":
                    if (rdr.Read())
                        GetChkRcdIdHW(rdr.GetString(2));
                    break;
            }
            if (startDate != DateTime.MinValue && endDate != DateTime.MinValue)
            {
                // All three start null, so each lookup runs only for the first company that is not
                // skipped. After that, the value found, or "Not Found" if the lookup threw or
                // returned nothing, is reused for every later company.
                string serialNo = null;
                string symSerialNo = null;
                string systemSerialNo = null;
                string versionNo = GetVersionNumber(exePath);
                while (rdr.Read())
                {
                    string companyId = rdr.GetString(1);
                    string companyDb = rdr.GetString(2);
                    int category = rdr.GetInt32(4);
                    // DEMO and JOBIN are skipped whatever their letter case.
                    if (companyId.ToUpper().CompareTo("DEMO") == 0 || companyId.ToUpper().CompareTo("JOBIN") == 0) continue;
                    if (serialNo == null)
                    {
                        try
                        {
                            serialNo = GetPrSerialNumber(exePath, companyDb);
                            if (string.IsNullOrEmpty(serialNo))
                                serialNo = "Not Found";
                        }
                        catch (Exception ex)
                        {
                            serialNo = "Not Found";
                            // A failed lookup is logged, and this company is still reported.
                            ex.Data.Add("Add2Message", "CompanyID: " + companyId + " Database: " + companyDb);
                            // A message containing "Error 12" is logged as a warning, and any
                            // other failure as information.
                            Helpers.LogError(ex, ex.Message.Contains("Error 12") ? System.Diagnostics.EventLogEntryType.Warning : System.Diagnostics.EventLogEntryType.Information);
                        }

                        if (serialNo != "Not Found")
                        {
                            // At most the first 16 characters are kept; a shorter serial is kept
                            // whole.
                            serialNo = serialNo.Substring(0, Math.Min(16, serialNo.Length)).Trim();
                        }
                    }

                    if (systemSerialNo == null)
                    {
                        try
                        {
                            systemSerialNo = GetSystemSerialNumber(exePath, companyDb);
                            if (string.IsNullOrEmpty(systemSerialNo))
                                systemSerialNo = "Not Found";
                        }
                        catch (Exception ex)
                        {
                            systemSerialNo = "Not Found";
                            ex.Data.Add("Add2Message", "CompanyID: " + companyId + " Database: " + companyDb);
                            Helpers.LogError(ex, ex.Message.Contains("Error 12") ? System.Diagnostics.EventLogEntryType.Warning : System.Diagnostics.EventLogEntryType.Information);
                        }

                        if (systemSerialNo != "Not Found")
                        {
                            systemSerialNo = systemSerialNo.Substring(0, Math.Min(16, systemSerialNo.Length)).Trim();
                        }
                    }
                    if (symSerialNo == null)
                    {
                        try
                        {
                            symSerialNo = GetSymSerialNumber(exePath, companyDb);
                            if (string.IsNullOrEmpty(symSerialNo))
                                symSerialNo = "Not Found";
                        }
                        catch (Exception ex)
                        {
                            symSerialNo = "Not Found";
                            ex.Data.Add("Add2Message", "CompanyID: " + companyId + " Database: " + companyDb);
                            Helpers.LogError(ex, ex.Message.Contains("Error 12") ? System.Diagnostics.EventLogEntryType.Warning : System.Diagnostics.EventLogEntryType.Information);
                        }

                        if (symSerialNo != "Not Found")
                        {
                            symSerialNo = symSerialNo.Substring(0, Math.Min(16, symSerialNo.Length)).Trim();
                        }
                    }
                    // Once one frequency type throws, every remaining iteration hits the continue,
                    // so a company's CheckCnt rows stop at the first failure.
                    bool errorFlag = false;
                    // Frequency types 0 through 7 are queried one by one. A type gets a CheckCnt
                    // row only when the period has at least one qualifying check and one employee
                    // for it.
                    for (int i = 0; i < 8; i++)
                    {
                        try
                        {
                            if (errorFlag)
                            {
                                continue;
                            }
                            var cntRow = GetCheckAndEmpCnt(companyDb, startDate, endDate, i);

                            // GetCheckAndEmpCnt returns null when no qualifying check of this type
                            // exists, so the null test comes before the casts.
                            if (cntRow != null && ((int)cntRow["CheckCnt"] > 0) && ((int)cntRow["EmpCnt"] > 0))
                            {
                                // This is the highest check record ID across all checks in the
                                // company, not limited to this type or period.
                                int chkRecId_HW = GetChkRcdIdHW(companyDb);
                                // The returned value is the ID of the new CheckCnt row, and it
                                // becomes ChkCnt_ID on each per-client row. UpdateCheckDatabase
                                // throws when this company and serial already have a row with a
                                // null PrCheckCnt; that lands in the catch below and sets
                                // errorFlag.
                                int result = UpdateCheckDatabase(new UpdateFields()
                                {
                                    CompanyId = companyId,
                                    CompanyDb = companyDb,
                                    SerialNo = serialNo,
                                    SystemSerialNo = systemSerialNo,
                                    VersionNo = versionNo,
                                    CheckCnt = (int)cntRow["CheckCnt"],
                                    EmployeeCnt = (int)cntRow["EmpCnt"],
                                    ChkRcdId_HW = chkRecId_HW,
                                    StartDate = startDate,
                                    EndDate = endDate,
                                    FreqType = i
                                });
                                // Only professional employer organizations and fiscal agents get
                                // per-client check counts.
                                if (category == Constants.CompanyCategory.ProfessionalEmpOrganization || category == Constants.CompanyCategory.FiscalAgent)
                                {
                                    GetClientCheckCnt(companyDb, result, startDate, endDate);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            ex.Data.Add("Add2Message", "CompanyID: " + companyId + " Database: " + companyDb);
                            // The plain exception thrown by UpdateCheckDatabase carries the
                            // default message, which has no "Error 12", so it is logged as
                            // information.
                            Helpers.LogError(ex, ex.Message.Contains("Error 12") ? System.Diagnostics.EventLogEntryType.Warning : System.Diagnostics.EventLogEntryType.Information);
                            errorFlag = true;
                        }
                    }


              

                    // W21099Cnt
                    try
                    {
                        // Both counts cover the previous calendar year. The isNew flag from the
                        // first call decides insert versus update. The second call checks the same
                        // W21099Cnt row, so its flag is discarded.
                        int w2Cnt = GetW21099Cnt(companyId, serialNo, true, out bool isNew);
                        int cnt1099 = GetW21099Cnt(companyId, serialNo, false, out _);

                        UpdateW21099Cnt(new UpdateW21099Fields
                        {
                            CompanyId = companyId,
                            CountW2 = w2Cnt,
                            Count1099 = cnt1099,
                            Year = DateTime.Now.Year - 1,
                            SerialNo = serialNo
                        }, isNew);

                    }
                    catch (Exception ex)
                    {
                        ex.Data.Add("Add2Message", "CompanyID: " + companyId + " Database: " + companyDb);
                        // In this block and the two after it, "Error 12" is logged as an error
                        // rather than the warning used above.
                        Helpers.LogError(ex, ex.Message.Contains("Error 12") ? System.Diagnostics.EventLogEntryType.Error : System.Diagnostics.EventLogEntryType.Information);
                    }

                    try
                    {
                        // AP and Sym rows are keyed by the SY serial, symSerialNo, not by the PR
                        // serial used for CheckCnt and W21099Cnt.
                        int checkCount = GetApCheckCnt(companyDb, startDate, endDate);
                        Console.Write("AP Check Cnt = " + checkCount.ToString());
                        // SystemSerialNo is left unset here, so SqlEscape returns null and the
                        // INSERT writes an empty string for that column.
                        UpdateApCheckTable(new UpdateFields
                        {
                            SerialNo = symSerialNo,
                            CompanyId = companyId,
                            VersionNo = versionNo,
                            CheckCnt = checkCount,
                            StartDate = startDate,
                            EndDate = endDate
                        });
                    }
                    catch (Exception ex)
                    {
                        ex.Data.Add("Add2Message", "CompanyID: " + companyId + " Database: " + companyDb);
                        Helpers.LogError(ex, ex.Message.Contains("Error 12") ? System.Diagnostics.EventLogEntryType.Error : System.Diagnostics.EventLogEntryType.Information);
                    }

                    try
                    {
                        // The count query runs inside the initializer, so if it fails
                        // UpdateSymTable is never called. The row's CreatedDate is the period
                        // start, including any time of day it carries.
                        UpdateSymTable(new UpdateSysFields
                        {
                            SerialNo = symSerialNo,
                            CompanyId = companyId,
                            Count = GetSymHitCnt(companyDb, startDate, endDate),
                            CreatedDate = startDate
                        });
                    }
                    catch (Exception ex)
                    {
                        ex.Data.Add("Add2Message", "CompanyID: " + companyId + " Database: " + companyDb);
                        Helpers.LogError(ex, ex.Message.Contains("Error 12") ? System.Diagnostics.EventLogEntryType.Error : System.Diagnostics.EventLogEntryType.Information);
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Doubles each single quote so a value can sit inside a quoted SQL literal; for example
        /// a'b becomes a''b. Null stays null, and concatenating null adds no text, so a null value
        /// ends up as the empty literal ''.
        /// </summary>
        private static string SqlEscape(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Looks for an ApCheckCnt row with the same company, serial and period start, then inserts
        /// one if none is found or updates otherwise. In the invariant culture, DateTime.ToString
        /// gives MM/dd/yyyy HH:mm:ss text, which SQL Server compares or casts back to DATETIME.
        /// </summary>
        private static void UpdateApCheckTable(UpdateFields fields)
        {
            StringBuilder sbQuery = new StringBuilder("SELECT COUNT(*) FROM ");
            sbQuery.Append("ApCheckCnt");
            sbQuery.Append(" WHERE CompanyId = '");
            sbQuery.Append(SqlEscape(fields.CompanyId));
            sbQuery.Append("' AND SerialNo = '");
            sbQuery.Append(SqlEscape(fields.SerialNo));
            sbQuery.Append("' AND PrdStartDate = '");
            // The period start is matched by its DateTime.ToString text in the invariant culture.
            // The text includes the time of day taken from DateTime.Now.
            sbQuery.Append(fields.StartDate.ToString(CultureInfo.InvariantCulture) + "'");

            // This overload takes SQL text and a connection string and returns the count as an
            // int.
            int recCount = DataAccess.ExecuteScalar(sbQuery.ToString(), VelvatraDbConfig.DbSqlConnectionString);
            if (recCount == 0)
            {
                //Build the sql text string
                sbQuery = new StringBuilder();

                sbQuery.Append("INSERT INTO ");
                sbQuery.Append("ApCheckCnt");
                sbQuery.Append(" (CompanyId, SerialNo, ApCheckCnt, ");
                sbQuery.Append("PrdStartDate, PrdEndDate, LastAttemptDate, ");
                sbQuery.Append("DateReceived, SystemSerialNo, versionNo) ");
                sbQuery.Append("VALUES(");
                sbQuery.Append("'" + SqlEscape(fields.CompanyId) + "', ");
                sbQuery.Append("'" + SqlEscape(fields.SerialNo) + "', ");
                sbQuery.Append(fields.CheckCnt.ToString() + ", ");
                sbQuery.Append("CAST('" + fields.StartDate.ToString(CultureInfo.InvariantCulture) + "' AS DATETIME), ");
                sbQuery.Append("CAST('" + fields.EndDate.ToString(CultureInfo.InvariantCulture) + "' AS DATETIME), ");
                // getdate() stamps both LastAttemptDate and DateReceived with the SQL Server's
                // clock, not this machine's.
                sbQuery.Append("getdate(), getdate(), ");
                sbQuery.Append("'" + SqlEscape(fields.SystemSerialNo) + "',");
                sbQuery.Append("'" + SqlEscape(fields.VersionNo) + "')");
            }
            else
            {
                // The update matches on company and serial alone, so every ApCheckCnt row for that
                // pair receives the new count and UpdatedDate, whatever its period.
                sbQuery = new StringBuilder();
                sbQuery.Append("UPDATE ");
                sbQuery.Append("ApCheckCnt");
                sbQuery.Append(" SET  ApCheckCnt = ");
                sbQuery.Append(fields.CheckCnt.ToString() + ",");
                sbQuery.Append("UpdatedDate = getdate() ");
                sbQuery.Append("WHERE CompanyId = '");
                sbQuery.Append(SqlEscape(fields.CompanyId));
                sbQuery.Append("' AND SerialNo = '");
                sbQuery.Append(SqlEscape(fields.SerialNo) + "'");
            }
            DataAccess.ExecuteNonQuery(sbQuery.ToString(), VelvatraDbConfig.DbSqlConnectionString);
        }

        /// <summary>
        /// Follows the same find-then-insert-or-update pattern on SymCnt, keyed by company, serial
        /// and CreatedDate. As with ApCheckCnt, the update matches on company and serial only.
        /// </summary>
        private static void UpdateSymTable(UpdateSysFields fields)
        {
            StringBuilder sbQuery = new StringBuilder("SELECT COUNT(*) FROM ");
            sbQuery.Append("SymCnt");
            sbQuery.Append(" WHERE CompanyId = '");
            sbQuery.Append(SqlEscape(fields.CompanyId));
            sbQuery.Append("' AND SerialNo = '");
            sbQuery.Append(SqlEscape(fields.SerialNo));
            sbQuery.Append("' AND CreatedDate = '");
            sbQuery.Append(fields.CreatedDate.ToString(CultureInfo.InvariantCulture) + "'");

            int recCount = DataAccess.ExecuteScalar(sbQuery.ToString(), VelvatraDbConfig.DbSqlConnectionString);
            if (recCount == 0)
            {
                //Build the sql text string
                sbQuery = new StringBuilder();

                sbQuery.Append("INSERT INTO ");
                sbQuery.Append("SymCnt");
                sbQuery.Append(" (CompanyId, SerialNo, Count, CreatedDate) ");
                sbQuery.Append("VALUES(");
                sbQuery.Append("'" + SqlEscape(fields.CompanyId) + "',");
                sbQuery.Append("'" + SqlEscape(fields.SerialNo) + "', ");
                sbQuery.Append(fields.Count.ToString() + ", ");
                sbQuery.Append("CAST('" + fields.CreatedDate.ToString(CultureInfo.InvariantCulture) + "' AS DATETIME)) ");
            }
            else
            {
                sbQuery = new StringBuilder();
                sbQuery.Append("UPDATE ");
                sbQuery.Append("SymCnt");
                sbQuery.Append(" SET  Count = ");
                sbQuery.Append(fields.Count.ToString() + ",");
                sbQuery.Append("UpdatedDate = getdate() ");
                sbQuery.Append("WHERE CompanyId = '");
                sbQuery.Append(SqlEscape(fields.CompanyId));
                sbQuery.Append("' AND SerialNo = '");
                sbQuery.Append(SqlEscape(fields.SerialNo) + "'");
            }
            DataAccess.ExecuteNonQuery(sbQuery.ToString(), VelvatraDbConfig.DbSqlConnectionString);
        }

        /// <summary>
        /// Counts Pr_TaxRespA rows whose DateCreated lies in the period, with both ends included by
        /// BETWEEN. The "d" format in the invariant culture gives MM/dd/yyyy, so the time of day is
        /// dropped before Helpers.FormatDateForPervasive rewrites the text for the ODBC {d '...'}
        /// date literal.
        /// </summary>
        private static int GetSymHitCnt(string cmpnyDb, DateTime stDate, DateTime endDate)
        {

            Globals.VELVATRADataConnString = "ServerDSN = " + cmpnyDb + ";HOST = LocalHost";
            PsqlCommand cmd = DataAccess.CreatePsqlCommand();
            StringBuilder sbQuery = new StringBuilder("");
            sbQuery.Append("SELECT COUNT(*) FROM ");
            sbQuery.Append("Pr_TaxRespA tx ");
            sbQuery.Append("WHERE ");
            sbQuery.Append("tx.DateCreated BETWEEN ");
            sbQuery.Append("{d '" + Helpers.FormatDateForPervasive(stDate.ToString("d", CultureInfo.InvariantCulture)) + "'} ");
            sbQuery.Append("AND ");
            sbQuery.Append("{d '" + Helpers.FormatDateForPervasive(endDate.ToString("d", CultureInfo.InvariantCulture)) + "'} ");

            cmd.Parameters.Clear();
            cmd.CommandText = sbQuery.ToString();

            // This overload returns the scalar as text, converted to the named type, and
            // Int32.Parse turns that text into the count.
            return Int32.Parse(DataAccess.ExecuteScalar(cmd, "System.Int32"));
        }

        /// <summary>
        /// Returns the text after the first 14 characters of the first line containing
        /// SystemVersion. "SystemVersion" has 13 characters, so one separator character is assumed:
        /// "SystemVersion=7.2" yields "7.2". When no line matches, null is returned and the version
        /// is written as ''.
        /// </summary>
        static string GetVersionNumber(string exePath)
        {
            string vNo = null;
            // Velvatra4.ini is preferred. When it is absent, Velvatra4np.ini must exist, or the
            // StreamReader throws.
            if (File.Exists(exePath + "Velvatra4.ini"))
            {
                Console.WriteLine(exePath);
                var iniFile = new StreamReader(exePath + "Velvatra4.ini");
                string line;
                while ((line = iniFile.ReadLine()) != null)
                {
                    if (line.Contains("SystemVersion"))
                    {
                        // A matching line shorter than 14 characters makes Substring throw. Main
                        // calls this outside any try block.
                        vNo = line.Substring(14, line.Length - 14);
                        break;
                    }
                }
                iniFile.Close();
            }
            else
            {
                Console.WriteLine(exePath);
                var iniFile = new StreamReader(exePath + "Velvatra4np.ini");
                string line;
                while ((line = iniFile.ReadLine()) != null)
                {
                    if (line.Contains("SystemVersion"))
                    {
                        vNo = line.Substring(14, line.Length - 14);
                        break;
                    }
                }
                iniFile.Close();

            }
            return vNo;
        }
        /// <summary>
        /// The caller's isNew flag picks the statement. The insert adds a row for the year, and the
        /// update rewrites both counts on the row that matches company, year and serial. Only the
        /// insert trims SerialNo.
        /// </summary>
        private static void UpdateW21099Cnt(UpdateW21099Fields w2Fields, bool isNew)
        {
            StringBuilder sbQuery = new StringBuilder();
            if (isNew)
            {
                //Build the sql text string
                sbQuery.Append("INSERT INTO ");
                sbQuery.Append("W21099Cnt");
                sbQuery.Append(" (CompanyId, CntW2, Cnt1099, Year, DateReceived, SerialNo) ");
                sbQuery.Append("VALUES(");
                sbQuery.Append("'" + SqlEscape(w2Fields.CompanyId) + "',");
                sbQuery.Append(w2Fields.CountW2 + ", ");
                sbQuery.Append(w2Fields.Count1099 + ", ");
                sbQuery.Append(w2Fields.Year + ", ");
                sbQuery.Append("getdate(), '");
                sbQuery.Append(SqlEscape(w2Fields.SerialNo.Trim()));
                sbQuery.Append("')");
            }
            else
            {
                sbQuery.Append("UPDATE ");
                sbQuery.Append("W21099Cnt");
                sbQuery.Append(" SET  CntW2 = ");
                sbQuery.Append(w2Fields.CountW2 + ",");
                sbQuery.Append("Cnt1099 = ");
                sbQuery.Append(w2Fields.Count1099 + ",");
                sbQuery.Append("DateUpdated = getdate() ");
                sbQuery.Append("WHERE CompanyId = '");
                sbQuery.Append(SqlEscape(w2Fields.CompanyId));
                sbQuery.Append("' AND Year = ");
                sbQuery.Append(w2Fields.Year);
                sbQuery.Append(" AND SerialNo = '");
                sbQuery.Append(SqlEscape(w2Fields.SerialNo) + "'");
            }
            DataAccess.ExecuteNonQuery(sbQuery.ToString(), VelvatraDbConfig.DbSqlConnectionString);
        }
        /// <summary>
        /// Writes a CheckCnt row that carries only attempt details. PrCheckCnt is left out and so
        /// is null, which is the condition UpdateCheckDatabase counts; such a row for the same
        /// company and serial makes that method throw.
        /// </summary>
        private static void CreateAttempt(string cmpnyId, string prSerialNo, string systemSerialNo, string versionNo, int freqType)
        {
            StringBuilder sbQuery = new StringBuilder();

            sbQuery.Append("INSERT INTO ");
            sbQuery.Append("CheckCnt");
            sbQuery.Append(" (CompanyId, FreqType, LastAttemptDate, VersionNo, SystemSerialNo, SerialNo) ");
            sbQuery.Append("VALUES(");
            sbQuery.Append("'" + SqlEscape(cmpnyId) + "'");
            sbQuery.Append("," + freqType.ToString());
            sbQuery.Append(", getdate(), ");
            sbQuery.Append("'" + SqlEscape(versionNo) + "',");
            sbQuery.Append("'" + SqlEscape(systemSerialNo) + "',");
            sbQuery.Append("'" + SqlEscape(prSerialNo) + "')");

            DataAccess.ExecuteNonQuery(sbQuery.ToString(), VelvatraDbConfig.DbSqlConnectionString);
        }
        #region Database Methods
        /// <summary>
        /// Main reads this reader by position: 1 is CompanyID, 2 is SqlDbName and 4 is Category.
        /// Changing the column order changes what it reads.
        /// </summary>
        public static PsqlDataReader GetCompanies()
        {
            StringBuilder sbQuery = new StringBuilder("SELECT ");
            sbQuery.Append("CompanyRecord, CompanyID, SqlDbName, CompanyName, Category ");
            sbQuery.Append("FROM ");
            sbQuery.Append("Sm_Cmpy6");

            PsqlCommand cmd = DataAccess.CreatePsqlCommand(true);
            cmd.CommandText = sbQuery.ToString();
            return DataAccess.ExecuteDataReader(cmd);
        }
        /// <summary>
        /// Counts checks and distinct employees for one frequency type whose PostPRDate lies in the
        /// period. Checks of type Adj, voided checks and unposted checks are left out. Because the
        /// filter fixes FreqType, GROUP BY yields at most one row; when no check qualifies the
        /// table is empty and null is returned.
        /// </summary>
        public static DataRow GetCheckAndEmpCnt(string cmpnyDb, DateTime startDate, DateTime endDate, int freqType)
        {

            Globals.VELVATRADataConnString = "ServerDSN = " + cmpnyDb + ";HOST = LocalHost";

            StringBuilder sbQuery = new StringBuilder("SELECT ");
            sbQuery.Append("COUNT(ChkRcdId) as CheckCnt, ");
            sbQuery.Append("COUNT(DISTINCT EmpId) as EmpCnt, FreqType ");
            sbQuery.Append("FROM ");
            sbQuery.Append("Pr_Ck3");
            sbQuery.Append(" WHERE PostPRDate BETWEEN ");
            sbQuery.Append("{d' " + Helpers.FormatDateForPervasive(startDate.ToString("d", CultureInfo.InvariantCulture)) + "'} ");
            sbQuery.Append("AND ");
            sbQuery.Append("{d' " + Helpers.FormatDateForPervasive(endDate.ToString("d", CultureInfo.InvariantCulture)) + "'} ");
            // The ? markers are filled in the order the parameters are added, so the AddWithValue
            // calls below must stay in marker order: FreqType, ChkType, Voided, PostPR.
            sbQuery.Append("AND FreqType = ? "); // Add frequency condition
            sbQuery.Append("AND ChkType != ? AND Voided = ? AND PostPR = ? ");
            sbQuery.Append("GROUP BY FreqType ");

            Globals.VELVATRADataConnString = "ServerDSN = " + cmpnyDb + ";HOST = LocalHost";
            PsqlCommand cmd = DataAccess.CreatePsqlCommand(false);
            cmd.Parameters.Clear();
            cmd.Parameters.AddWithValue("@FreqType", freqType); // Add frequency parameter
            cmd.Parameters.AddWithValue("@ChkType", "Adj");
            cmd.Parameters.AddWithValue("@Voided", false);
            cmd.Parameters.AddWithValue("@PostPR", true);
            cmd.CommandText = sbQuery.ToString();

            DataTable tb = DataAccess.ExecuteSelectCommand(cmd);
            DataRow rData = null;
            if (tb.Rows.Count > 0)
                rData = tb.Rows[0];
            return rData;
        }
        
        /// <summary>
        /// For each active client, counts the period's qualifying checks whose employee belongs to
        /// that client and writes one ClntChkCnt row tied to the CheckCnt row recNo. A client with
        /// no checks still gets a row with a count of 0. The WHERE tests on em and cl columns drop
        /// checks whose employee or client row is missing, despite the LEFT JOINs.
        /// </summary>
        public static void GetClientCheckCnt(string cmpnyDb, int recNo, DateTime startDate, DateTime endDate)
        {
            Globals.VELVATRADataConnString = "ServerDSN = " + cmpnyDb + ";HOST = LocalHost";
            PsqlCommand cmd = DataAccess.CreatePsqlCommand();
            StringBuilder sbQuery = new StringBuilder("");
            // GetClientsList runs to completion before the first iteration and assigns the same
            // DSN again.
            foreach (string clntCode in GetClientsList(cmpnyDb))
            {
                // The builder, command and parameter list are reused, so each is reset before
                // every client.
                sbQuery.Length = 0;
                sbQuery.Append("SELECT COUNT(ChkRcdId) AS ");
                sbQuery.Append("CheckCnt");
                sbQuery.Append(" FROM ");
                sbQuery.Append("Pr_Ck3 ck ");
                sbQuery.Append("LEFT JOIN ");
                sbQuery.Append("Pr_Em3 em ");
                sbQuery.Append("ON em.EmployeeId = ck.EmpId ");
                sbQuery.Append("LEFT JOIN ");
                sbQuery.Append("Pr_Clnt3 cl ");
                sbQuery.Append("ON cl.TypeCode = em.ClientCode ");
                sbQuery.Append("WHERE ");
                sbQuery.Append("ck.ChkType != ? AND ck.Voided = ? AND ck.PostPr = ? ");
                sbQuery.Append("AND ck.PostPRDate BETWEEN ");
                sbQuery.Append("{d '" + Helpers.FormatDateForPervasive(startDate.ToString("d", CultureInfo.InvariantCulture)) + "'} ");
                sbQuery.Append("AND ");
                sbQuery.Append("{d '" + Helpers.FormatDateForPervasive(endDate.ToString("d", CultureInfo.InvariantCulture)) + "'} ");
                sbQuery.Append("AND em.ClientCode = ? AND cl.TypeCode = ?; ");
                cmd.Parameters.Clear();

                cmd.Parameters.AddWithValue("@ChkType", "Adj");
                cmd.Parameters.AddWithValue("@Voided", false);
                cmd.Parameters.AddWithValue("@PostPR", true);
                // The same client code fills both the ClientCode and TypeCode markers, in the
                // order they appear in the query.
                cmd.Parameters.AddWithValue("@ClientCode", clntCode);
                cmd.Parameters.AddWithValue("@TypeCode", clntCode);
                cmd.CommandText = sbQuery.ToString();
                var chkCnt = Int32.Parse(DataAccess.ExecuteScalar(cmd, "System.Int32"));
                UpdateClientChkDb(new UpdateClientFlds()
                {
                    ChkCntId = recNo,
                    ClntPRChkCnt = chkCnt,
                    ClientCode = clntCode,
                });
            }
        }
        /// <summary>
        /// Returns the TypeCode of every row flagged Active, in the order the select command
        /// returns them.
        /// </summary>
        private static List<string> GetClientsList(string cmpnyDb)
        {
            StringBuilder sbQuery = new StringBuilder("SELECT TypeCode FROM ");
            sbQuery.Append("Pr_Clnt3");
            sbQuery.Append(" WHERE Active = ? ");
            Globals.VELVATRADataConnString = "ServerDSN = " + cmpnyDb + ";HOST = LocalHost";
            PsqlCommand cmd = DataAccess.CreatePsqlCommand();
            cmd.Parameters.Clear();
            cmd.Parameters.AddWithValue("@Active", true);
            cmd.CommandText = sbQuery.ToString();
            return DataAccess.ExecuteSelectCommand(cmd).
                AsEnumerable().
                Select(r => r.Field<string>("TypeCode")).ToList();
        }

        /// <summary>
        /// Works in two steps. First it checks SQL Server for a W21099Cnt row with this company,
        /// serial and the previous year (a run in year N looks at N-1), setting isNew when none
        /// exists. It then counts non-supplemental Pr_W2Bal3 rows for that year in the chosen
        /// reporting class.
        /// </summary>
        private static int GetW21099Cnt(string companyId, string serialNo, bool w2, out bool isNew)
        {
            int year = DateTime.Now.Year - 1;
            StringBuilder sbQuery = new StringBuilder("SELECT COUNT(*) FROM ");
            sbQuery.Append("W21099Cnt");
            sbQuery.Append(" WHERE CompanyId = '");
            sbQuery.Append(SqlEscape(companyId));
            sbQuery.Append("' AND SerialNo = '");
            sbQuery.Append(SqlEscape(serialNo));
            sbQuery.Append("' AND Year = ");
            sbQuery.Append(year);

            var isNewRec = DataAccess.ExecuteScalar(sbQuery.ToString(), VelvatraDbConfig.DbSqlConnectionString);
            isNew = isNewRec == 0;
            sbQuery.Length = 0;

            sbQuery.Append("SELECT COUNT(*) FROM ");
            sbQuery.Append("Pr_W2Bal3");
            sbQuery.Append(" WHERE Year = ? ");
            sbQuery.Append("AND bSupplemental = ? ");
            sbQuery.Append("AND ReportingClass = ?");

            // This method assigns no DSN before creating its command. In Main it runs after
            // GetCheckAndEmpCnt has assigned the current company's DSN.
            PsqlCommand cmd = DataAccess.CreatePsqlCommand();
            cmd.Parameters.Clear();
            cmd.Parameters.AddWithValue("@Year", year);
            cmd.Parameters.AddWithValue("@Supplemental", false);
            // The w2 flag chooses between the W2 and Ten99 reporting classes.
            cmd.Parameters.AddWithValue("@ReportingClass", w2 ? Constants.ReportingClass.W2 : Constants.ReportingClass.Ten99);
            cmd.CommandText = sbQuery.ToString();

            return Int32.Parse(DataAccess.ExecuteScalar(cmd, "System.Int32"));
        }

        /// <summary>
        /// Counts Ap_Ck rows whose CreateDate lies in the period, with both ends included and only
        /// the date part of each bound used.
        /// </summary>
        private static int GetApCheckCnt(string cmpnyDb, DateTime startDate, DateTime endDate)
        {
            Globals.VELVATRADataConnString = "ServerDSN = " + cmpnyDb + ";HOST = LocalHost";
            StringBuilder sbQuery = new StringBuilder("SELECT COUNT(*) FROM ");
            sbQuery.Append("Ap_Ck");
            sbQuery.Append(" WHERE CreateDate BETWEEN ");
            sbQuery.Append("{d' " + Helpers.FormatDateForPervasive(startDate.ToString("d", CultureInfo.InvariantCulture)) + "'} ");
            sbQuery.Append("AND ");
            sbQuery.Append("{d' " + Helpers.FormatDateForPervasive(endDate.ToString("d", CultureInfo.InvariantCulture)) + "'} ");

            PsqlCommand cmd = DataAccess.CreatePsqlCommand();
            cmd.Parameters.Clear();
            cmd.CommandText = sbQuery.ToString();

            return Int32.Parse(DataAccess.ExecuteScalar(cmd, "System.Int32"));
        }

        /// <summary>
        /// Takes the highest ChkRcdId over all Pr_Ck3 rows, with no period, type or status filter.
        /// </summary>
        public static int GetChkRcdIdHW(string cmpnyDb)
        {
            StringBuilder sbQuery = new StringBuilder("SELECT MAX(ChkRcdId) as ChkRcdId_HW FROM ");
            sbQuery.Append("Pr_Ck3");

            Globals.VELVATRADataConnString = "ServerDSN = " + cmpnyDb + ";HOST = LocalHost";

            PsqlCommand cmd = DataAccess.CreatePsqlCommand();
            cmd.CommandText = sbQuery.ToString();

            return Int32.Parse(DataAccess.ExecuteScalar(cmd, "System.Int32"));
        }
        /// <summary>
        /// Reads the serial of the PR module row. If Sm_InFD2.DAT exists in the executable's folder
        /// it reads table Sm_InFD2, otherwise Np_InFD2.
        /// </summary>
        public static string GetPrSerialNumber(string exePath, string cmpnyDb)
        {
            string smInFd2Dat = exePath + "Sm_InFD2.DAT";
            Console.WriteLine(smInFd2Dat);
            StringBuilder sbQuery = new StringBuilder("SELECT SerialNo FROM ");
            sbQuery.Append(File.Exists(smInFd2Dat) ? "Sm_InFD2" : "Np_InFD2");
            sbQuery.Append(" WHERE ModuleCd = 'PR' ");
            Globals.VELVATRADataConnString = "ServerDSN = " + cmpnyDb + ";HOST = LocalHost";
            PsqlCommand cmd = DataAccess.CreatePsqlCommand(true);            
            cmd.CommandText = sbQuery.ToString();
            return DataAccess.ExecuteScalar(cmd, "System.String");
        }

        /// <summary>
        /// Uses the same table choice as the PR lookup but reads the SY module row.
        /// </summary>
        public static string GetSymSerialNumber(string exePath, string cmpnyDb)
        {
            string smInFd2Dat = exePath + "Sm_InFD2.DAT";
            Console.WriteLine(smInFd2Dat);
            StringBuilder sbQuery = new StringBuilder("SELECT SerialNo FROM ");
            sbQuery.Append(File.Exists(smInFd2Dat) ? "Sm_InFD2" : "Np_InFD2");
            sbQuery.Append(" WHERE ModuleCd = 'SY' ");
            Globals.VELVATRADataConnString = "ServerDSN = " + cmpnyDb + ";HOST = LocalHost";
            PsqlCommand cmd = DataAccess.CreatePsqlCommand(true);
            cmd.CommandText = sbQuery.ToString();
            return DataAccess.ExecuteScalar(cmd, "System.String");
        }
        /// <summary>
        /// Here the module code changes along with the table: SM is read from Sm_InFD2 and NP from
        /// Np_InFD2.
        /// </summary>
        public static string GetSystemSerialNumber(string exePath, string cmpnyDb)
        {
            string smInFd2Dat = exePath + "Sm_InFD2.DAT";
            Console.WriteLine(smInFd2Dat);
            StringBuilder sbQuery = new StringBuilder("SELECT SerialNo FROM ");
            if (File.Exists(smInFd2Dat))
            {
                sbQuery.Append("Sm_InFD2");
                sbQuery.Append(" WHERE ModuleCd = 'SM' ");
            }
            else
            {
                sbQuery.Append("Np_InFD2");
                sbQuery.Append(" WHERE ModuleCd = 'NP' ");
            }

            Globals.VELVATRADataConnString = "ServerDSN = " + cmpnyDb + ";HOST = LocalHost";
            PsqlCommand cmd = DataAccess.CreatePsqlCommand(true);
            cmd.CommandText = sbQuery.ToString();
            return DataAccess.ExecuteScalar(cmd, "System.String");
        }
        /// <summary>
        /// Inserts a CheckCnt row only when no row with this company and serial has a null
        /// PrCheckCnt. OUTPUT INSERTED.ID makes the INSERT return the new row's ID, which
        /// ExecuteScalar hands back. Rows inserted here always carry a numeric PrCheckCnt, so they
        /// never satisfy that check themselves.
        /// </summary>
        public static int UpdateCheckDatabase(UpdateFields fields)
        {
            int result;
            StringBuilder sbQuery = new StringBuilder();
            sbQuery.Append("select count(*) from CheckCnt ");
            sbQuery.Append("where companyid = ");
            sbQuery.Append("'" + SqlEscape(fields.CompanyId) + "' ");
            sbQuery.Append("and SerialNo = ");
            sbQuery.Append("'" + SqlEscape(fields.SerialNo) + "' ");
            sbQuery.Append("and PrCheckCnt IS NULL");

            var recCount = DataAccess.ExecuteScalar(sbQuery.ToString(), VelvatraDbConfig.DbSqlConnectionString);
            if (recCount == 0)
            {
                //Build the sql text string
                sbQuery.Length = 0;
                sbQuery.Append("INSERT INTO CheckCnt ");
                sbQuery.Append("(CompanyId, PrCheckCnt, PrEmpCnt, ChkRcdId_HW, ");
                sbQuery.Append("PrdStartDate, PrdEndDate, LastAttemptDate, ");
                sbQuery.Append("DateReceived, SerialNo, SystemSerialNo, versionNo, FreqType) ");
                sbQuery.Append("OUTPUT INSERTED.ID ");
                sbQuery.Append("VALUES(");
                sbQuery.Append("'" + SqlEscape(fields.CompanyId) + "',");
                sbQuery.Append(fields.CheckCnt.ToString() + ",");
                sbQuery.Append(fields.EmployeeCnt.ToString() + ",");
                sbQuery.Append(fields.ChkRcdId_HW.ToString() + ",");
                sbQuery.Append("CAST('" + fields.StartDate.ToString(CultureInfo.InvariantCulture) + "' AS DATETIME), ");
                sbQuery.Append("CAST('" + fields.EndDate.ToString(CultureInfo.InvariantCulture) + "' AS DATETIME), ");
                sbQuery.Append("getdate(), getdate(), ");
                sbQuery.Append("'" + SqlEscape(fields.SerialNo) + "',");
                sbQuery.Append("'" + SqlEscape(fields.SystemSerialNo) + "',");
                sbQuery.Append("'" + SqlEscape(fields.VersionNo) + "',");
                sbQuery.Append(fields.FreqType.ToString() + ")");

                result = DataAccess.ExecuteScalar(sbQuery.ToString(), VelvatraDbConfig.DbSqlConnectionString);
            }
            else
            {
                // The exception has no message of its own, so the caller logs the default text.
                throw new Exception();
            }

            return result;
        }
        /// <summary>
        /// Writes one per-client row linked to its parent CheckCnt row through ChkCnt_ID.
        /// </summary>
        public static void UpdateClientChkDb(UpdateClientFlds fields)
        {
            // Define the insert statement
            StringBuilder sbQuery = new StringBuilder();
            sbQuery.Append("INSERT INTO ");
            sbQuery.Append("ClntChkCnt");
            sbQuery.Append(" (ChkCnt_ID, ClntPRChkCnt, ClientCode) ");
            sbQuery.Append("VALUES(");
            sbQuery.Append(fields.ChkCntId.ToString() + ",");
            sbQuery.Append(fields.ClntPRChkCnt.ToString() + ", ");
            sbQuery.Append("'" + SqlEscape(fields.ClientCode) + "')");
            DataAccess.ExecuteNonQuery(sbQuery.ToString(), VelvatraDbConfig.DbSqlConnectionString);
        }
        #endregion

        #region Helper Methods
        /// <summary>
        /// Gives the previous Sunday-to-Saturday week. On a Wednesday, subCnt is 3 - 0 = 3, so the
        /// start is now minus 10 days (the Sunday before last) and the end is 6 days later (last
        /// Saturday). On a Sunday the start is 7 days back. Both values keep the current time of
        /// day, which ApCheckCnt and SymCnt store, while the Pervasive queries use only the date.
        /// </summary>
        public static void CalcWeekDates(out DateTime startDate, out DateTime endDate)
        {
            int subCnt = (int)DateTime.Now.DayOfWeek - (int)DayOfWeek.Sunday;
            startDate = DateTime.Now.AddDays(-subCnt - 7);
            endDate = startDate.AddDays(6);
        }
        /// <summary>
        /// Gives the whole previous month at midnight. The start is the first of this month moved
        /// back one month; adding one month to that and subtracting a day gives its last day. A run
        /// in March yields the first and last days of February, the last being the 28th or 29th. A
        /// run in January yields the previous year's December.
        /// </summary>
        public static void CalcMonthDates(out DateTime startDate, out DateTime endDate)
        {
            var fDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            startDate = fDate.AddMonths(-1);
            fDate = new DateTime(startDate.Year, startDate.Month, 1);
            fDate = fDate.AddMonths(1);
            endDate = fDate.AddDays(-1);
        }

        #endregion

    }
}
