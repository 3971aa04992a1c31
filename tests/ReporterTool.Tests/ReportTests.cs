/*
 * End-to-end tests that run reporter_tool on the sample data and check, with the sqlite3 tool, the
 * rows it wrote to the run folder's databases. Each RunFolder instance is a separate folder that
 * run.sh receives through RUN_DIR. MonthRun is a class fixture, so one `m` run is shared by the
 * tests that only read it, while the other tests build their own folders. Expected values are
 * computed from DateTime.Now, so they follow the month and week in which the tests run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// The runs share the SQL Server stand-in's port.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ReporterTool.Tests
{
    /// <summary>
    /// Runs reporter_tool.exe as a user does, through stubs/run.sh, in a new run folder on the sample
    /// data, and reads what it wrote.
    /// </summary>
    public class RunFolder
    {
        /// <summary>
        /// Walks up from the output folder until a folder holding stubs/run.sh is found.
        /// BaseDirectory ends in '/', and without TrimEnd GetDirectoryName would only drop that
        /// slash and return the same folder: "/x/bin/Debug/" is trimmed to "/x/bin/Debug", which
        /// gives "/x/bin".
        /// </summary>
        static readonly string Top = FindTop(AppDomain.CurrentDomain.BaseDirectory);

        /// <summary>
        /// Every instance gets a new path of 32 hex digits under runs; it is only created by
        /// whatever run.sh does with RUN_DIR.
        /// </summary>
        public readonly string Dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runs", Guid.NewGuid().ToString("N"));

        static string FindTop(string dir) =>
            File.Exists(Path.Combine(dir, "stubs", "run.sh")) ? dir : FindTop(Path.GetDirectoryName(dir.TrimEnd('/')));

        public int Run(params string[] args)
        {
            // The arguments are joined with spaces and not quoted, so an argument containing a
            // space would split in two; only the script path is quoted.
            var start = new ProcessStartInfo("bash", "\"" + Path.Combine(Top, "stubs", "run.sh") + "\" " + string.Join(" ", args))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.EnvironmentVariables["RUN_DIR"] = Dir;
            using (Process process = Process.Start(start))
            {
                // Output holds all of stdout followed by all of stderr, not interleaved in the
                // order they were written.
                Output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        public string Output { get; private set; }

        /// <summary>Rows of the usage database (or another of the run folder), columns joined by '|', one row a line.</summary>
        public string Query(string sql, string db = "usage.db")
        {
            // The SQL goes inside double quotes, so it must not contain any; sqlite3 prints each
            // row on a line with columns separated by '|', and the rows of several statements
            // follow one another.
            var start = new ProcessStartInfo("sqlite3", "\"" + Path.Combine(Dir, db) + "\" \"" + sql + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (Process process = Process.Start(start))
                return process.StandardOutput.ReadToEnd().Trim();
        }
    }

    /// <summary>One `m` run on the sample data, shared by the tests that read it.</summary>
    public class MonthRun : RunFolder
    {
        public readonly int ExitCode;

        /// <summary>
        /// xUnit creates this fixture once for ReportTests, so the `m` run finishes before the
        /// first test that reads it.
        /// </summary>
        public MonthRun() => ExitCode = Run("m");
    }

    public class ReportTests : IClassFixture<MonthRun>
    {
        /// <summary>
        /// The PR serial, the system serial and the version, in the column order that the CheckCnt
        /// queries select.
        /// </summary>
        const string Serials = "SMPR-0001-0002-3|SMSM-0001-0002-3|4.12.3";
        /// <summary>
        /// The 1st of the previous month; in January, AddMonths(-1) moves to December of the year
        /// before.
        /// </summary>
        static readonly DateTime MonthStart = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1).AddMonths(-1);
        readonly MonthRun month;

        public ReportTests(MonthRun month) => this.month = month;

        [Fact]
        public void NoModeArgument_ExitsOneAndWritesNothing()
        {
            var run = new RunFolder();
            // With no mode argument the tool exits with 1, and neither table gains a row.
            Assert.Equal(1, run.Run());
            Assert.Equal("0", run.Query("SELECT (SELECT COUNT(*) FROM CheckCnt) + (SELECT COUNT(*) FROM W21099Cnt)"));
        }

        [Fact]
        public void RcdId_ReadsTheSampleDataAndExitsZero()
        {
            Assert.Equal(0, new RunFolder().Run("RcdId"));
        }

        [Fact]
        public void Month_WritesPostedChecksPerFrequency_LeavingOutAdjustedVoidedUnpostedAndDemo()
        {
            Assert.Equal(0, month.ExitCode);
            string start = MonthStart.ToString("yyyy-MM-dd");
            // The last day of the month: one month after the 1st, minus a day, so a 30-day month
            // ends on the 30th.
            string end = MonthStart.AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd");
            // FreqType 1 has an adjustment, a voided and an unposted check beside its two; FreqType 3
            // has only such checks.
            Assert.Equal($"0|3|2|15|{start}|{end}|{Serials}\n1|2|2|15|{start}|{end}|{Serials}",
                month.Query("SELECT FreqType, PrCheckCnt, PrEmpCnt, ChkRcdId_HW, date(PrdStartDate), date(PrdEndDate), " +
                    "SerialNo, SystemSerialNo, VersionNo FROM CheckCnt WHERE CompanyId = 'ACME' AND FreqType IN (0, 1, 3) ORDER BY FreqType"));
            // The Demo company has no rows in any of the three tables.
            Assert.Equal("0", month.Query("SELECT (SELECT COUNT(*) FROM CheckCnt WHERE CompanyId = 'Demo') + " +
                "(SELECT COUNT(*) FROM W21099Cnt WHERE CompanyId = 'Demo') + (SELECT COUNT(*) FROM ApCheckCnt WHERE CompanyId = 'Demo')"));
        }

        [Fact]
        public void Month_WritesActiveClientCountsUnderTheCheckCountRow_OnlyForCategoryThreeAndFour()
        {
            // Client rows hang off PEOCO's check count row through ChkCnt_ID; a client with no
            // checks, C4, is still written with 0.
            Assert.Equal("PEOCO|4|4|C1|2\nPEOCO|4|4|C2|1\nPEOCO|4|4|C4|0",
                month.Query("SELECT c.CompanyId, c.PrCheckCnt, c.PrEmpCnt, cl.ClientCode, cl.ClntPRChkCnt FROM ClntChkCnt cl " +
                    "JOIN CheckCnt c ON c.ID = cl.ChkCnt_ID ORDER BY cl.ClientCode"));
        }

        [Fact]
        public void Month_WritesLastYearsW2And1099Counts()
        {
            // The W-2 and 1099 counts are for the previous calendar year and are filed under the
            // PR serial.
            Assert.Equal($"3|2|{DateTime.Now.Year - 1}|SMPR-0001-0002-3",
                month.Query("SELECT CntW2, Cnt1099, Year, SerialNo FROM W21099Cnt WHERE CompanyId = 'ACME'"));
        }

        [Fact]
        public void Month_WritesTheApCheckCountUnderTheSySerial()
        {
            // The AP count goes under the SY serial rather than the PR one, and it is also printed
            // to the output.
            Assert.Equal($"SMSY-0001-0002-3|3|{MonthStart:yyyy-MM-dd}|4.12.3",
                month.Query("SELECT SerialNo, ApCheckCnt, date(PrdStartDate), VersionNo FROM ApCheckCnt WHERE CompanyId = 'ACME'"));
            Assert.Contains("AP Check Cnt = 3", month.Output);
        }

        [Fact]
        public void Month_WritesTheTaxEngineHitCountUnderTheSySerial()
        {
            // Tax engine hits are also filed under the SY serial, dated at the start of the month.
            Assert.Equal($"SMSY-0001-0002-3|2|{MonthStart:yyyy-MM-dd}",
                month.Query("SELECT SerialNo, Count, date(CreatedDate) FROM SymCnt WHERE CompanyId = 'ACME'"));
        }

        [Fact]
        public void Week_WritesThePreviousSundayToSaturdayWeek()
        {
            var run = new RunFolder();
            Assert.Equal(0, run.Run("w"));
            // Sunday is day 0 of DayOfWeek, so subtracting the day's index reaches this week's
            // Sunday, and 7 more days reach the one before it. On a Wednesday (3) this goes back
            // 10 days; the Saturday is 6 days after that Sunday.
            DateTime sunday = DateTime.Now.AddDays(-(int)DateTime.Now.DayOfWeek - 7);
            Assert.Equal($"ACME|2|3|2|{sunday:yyyy-MM-dd}|{sunday.AddDays(6):yyyy-MM-dd}|{Serials}",
                run.Query("SELECT CompanyId, FreqType, PrCheckCnt, PrEmpCnt, date(PrdStartDate), date(PrdEndDate), " +
                    "SerialNo, SystemSerialNo, VersionNo FROM CheckCnt"));
        }

        [Fact]
        public void SecondMonthRun_UpdatesTheYearsAndThePeriodsRows()
        {
            var run = new RunFolder();
            run.Run("m");
            // The first run's exit code is not checked; only the second run must succeed.
            Assert.Equal(0, run.Run("m"));
            // A count of 1 means the second run updated the existing row instead of adding one.
            // MIN of the IS NOT NULL test is 1 only if every row has an update date, and the
            // counts 3 and 2 match those of a single run.
            Assert.Equal("1|1\n1|1|3\n1|1|2", run.Query(
                "SELECT COUNT(*), MIN(DateUpdated IS NOT NULL) FROM W21099Cnt WHERE CompanyId = 'ACME'; " +
                "SELECT COUNT(*), MIN(UpdatedDate IS NOT NULL), MAX(ApCheckCnt) FROM ApCheckCnt WHERE CompanyId = 'ACME'; " +
                "SELECT COUNT(*), MIN(UpdatedDate IS NOT NULL), MAX(Count) FROM SymCnt WHERE CompanyId = 'ACME'"));
        }

        /// <summary>Lays the sample out (an RcdId run), deletes one of its files, runs any SQL given on the
        /// system database, then runs `m`.</summary>
        static RunFolder MonthRunWithout(string file, string systemSql = null)
        {
            var run = new RunFolder();
            // The RcdId run lays out the sample files, so the file can be deleted before `m` reads
            // them.
            run.Run("RcdId");
            File.Delete(Path.Combine(run.Dir, file));
            if (systemSql != null)
                run.Query(systemSql, "VELSYS.db");
            Assert.Equal(0, run.Run("m"));
            return run;
        }

        [Fact]
        public void MissingCompanyDatabase_IsLoggedAsWarningAndTheOthersAreStillWritten()
        {
            RunFolder run = MonthRunWithout("PEOCO.db");
            // EntryType 2 is Warning in EventLogEntryType; the stub's "Error 12" text for the
            // missing database file must reach the log entry.
            Assert.Contains(Directory.GetFiles(Path.Combine(run.Dir, "eventlog", "Application"), "*.log").Select(File.ReadAllText),
                entry => entry.Contains("EntryType: 2") && entry.Contains("CompanyID: PEOCO Database: PEOCO") && entry.Contains("Error 12"));
            // 'PEOCO' sorts after 'ACME', so a MAX of ACME in both tables means that no PEOCO row
            // was written.
            Assert.Equal("ACME|ACME", run.Query("SELECT (SELECT MAX(CompanyId) FROM CheckCnt), (SELECT MAX(CompanyId) FROM ApCheckCnt)"));
        }

        [Fact]
        public void WithoutSmInFD2Dat_SerialsComeFromNpInFD2()
        {
            // With Sm_InFD2.DAT gone, every serial comes from Np_InFD2; the AP row takes the NPSY
            // serial.
            RunFolder run = MonthRunWithout("Sm_InFD2.DAT");
            Assert.Equal("NPPR-0001-0002-3|NPNP-0001-0002-3|NPSY-0001-0002-3", run.Query(
                "SELECT c.SerialNo, c.SystemSerialNo, a.SerialNo FROM CheckCnt c JOIN ApCheckCnt a ON a.CompanyId = c.CompanyId WHERE c.FreqType = 0 AND c.CompanyId = 'ACME'"));
        }

        [Fact]
        public void SerialShorterThanSixteen_IsKeptWhole()
        {
            // 'NPPR-01' has 7 characters, against the 16 of the sample serials, and it is written
            // unchanged to both tables.
            RunFolder run = MonthRunWithout("Sm_InFD2.DAT", "UPDATE Np_InFD2 SET SerialNo = 'NPPR-01' WHERE ModuleCd = 'PR'");
            Assert.Equal("NPPR-01|NPPR-01", run.Query("SELECT (SELECT MAX(SerialNo) FROM CheckCnt), (SELECT MAX(SerialNo) FROM W21099Cnt)"));
        }

        [Fact]
        public void FailedSerialLookup_IsLoggedAndEveryCompanyIsStillWrittenUnderNotFound()
        {
            // With both serial sources gone, the lookup fails with the stub's Error 12 for the
            // missing table; the failure is logged, and both companies are still written with "Not
            // Found".
            RunFolder run = MonthRunWithout("Sm_InFD2.DAT", "DROP TABLE Np_InFD2");
            Assert.Contains(Directory.GetFiles(Path.Combine(run.Dir, "eventlog", "Application"), "*.log").Select(File.ReadAllText),
                entry => entry.Contains("EntryType: 2") && entry.Contains("CompanyID: ACME Database: ACME") && entry.Contains("Error 12"));
            Assert.Equal("ACME|Not Found|Not Found\nPEOCO|Not Found|Not Found", run.Query(
                "SELECT c.CompanyId, c.SerialNo, a.SerialNo FROM CheckCnt c JOIN ApCheckCnt a ON a.CompanyId = c.CompanyId WHERE c.FreqType = 0 ORDER BY 1"));
        }
    }
}
