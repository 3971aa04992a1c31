/*
 * Converts loosely formatted date strings to yyyy-MM-dd and writes exceptions to the local Windows
 * Application event log. FormatDateForPervasive relies on ParseDate, which tries a fixed sequence
 * of exact en-US formats and stops at the first match. That order decides how ambiguous digit
 * strings are read.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;

namespace BrineZa
{
    class Helpers
    {
        /// <summary>
        /// Entries are written under this event source; serverName "." stands for the local
        /// machine.
        /// </summary>
        const string sourceName = "VELVATRA Data Metrics";
        const string serverName = ".";
        const string logName = "Application";
        /// <summary>
        /// An exception is written as, for example, InvalidOperationException: "Bad state", then
        /// the stack trace, then a blank line.
        /// </summary>
        const string exceptionFormat = "{0}: \"{1}\"\r\n{2}\r\n\r\n";

        public static string FormatDateForPervasive(string datestring)
        {
            StringBuilder sb = new StringBuilder();
            DateTime dateValue;

            if (ParseDate(datestring, out dateValue))
            {
                // Example: "3/7/2021" parses as March 7 and becomes "2021-03-07", because month
                // and day are zero-padded to two digits.
                sb.Append(dateValue.Year.ToString());
                sb.Append('-');
                sb.AppendFormat("{0:d2}", dateValue.Month);
                sb.Append('-');
                sb.AppendFormat("{0:d2}", dateValue.Day);
            }
            else
            {
                // Input that matches no format is returned unchanged, so callers can get the
                // original text back instead of an error.
                return datestring;
            }
            return sb.ToString();
        }

        public static bool ParseDate(string dateString, out DateTime dateValue)
        {
            // A fixed en-US culture keeps month-before-day reading regardless of the machine's
            // regional settings.
            CultureInfo culture = new CultureInfo("en-US");

            // "g" is the short date plus short time pattern, for example "3/7/2021 2:05 PM";
            // leading whitespace is allowed only for this format.
            if (DateTime.TryParseExact(dateString, "g", culture, DateTimeStyles.AllowLeadingWhite, out dateValue))
            {
                return true;
            }

            if (DateTime.TryParseExact(dateString, "yyyy-MM-dd", culture, DateTimeStyles.None, out dateValue))
            {
                return true;
            }

            // M/d/yyyy
            if (DateTime.TryParseExact(dateString, "M/d/yyyy", culture, DateTimeStyles.None, out dateValue))
            {
                return true;
            }

            // M/d/yy
            if (DateTime.TryParseExact(dateString, "M/d/yy", culture, DateTimeStyles.None, out dateValue))
            {
                return true;
            }

            // M/dd/yyyy
            if (DateTime.TryParseExact(dateString, "M/dd/yyyy", culture, DateTimeStyles.None, out dateValue))
            {
                return true;
            }

            // MM/dd/yyyy
            if (DateTime.TryParseExact(dateString, "MM/dd/yyyy", culture, DateTimeStyles.None, out dateValue))
            {
                return true;
            }

            // M/dd/yy
            if (DateTime.TryParseExact(dateString, "M/dd/yy", culture, DateTimeStyles.None, out dateValue))
            {
                return true;
            }

            // MM/dd/yy
            if (DateTime.TryParseExact(dateString, "MM/dd/yy", culture, DateTimeStyles.None, out dateValue))
            {
                return true;
            }

            // Mddyyyy, read as MMddyyyy after a leading zero: a single M would take two digits
            if (DateTime.TryParseExact("0" + dateString, "MMddyyyy", culture, DateTimeStyles.None, out dateValue))
            {
                return true;
            }

            // MMddyyyy
            if (DateTime.TryParseExact(dateString, "MMddyyyy", culture, DateTimeStyles.None, out dateValue))
            {
                return true;
            }

            // Mddyy, read as MMddyy after a leading zero: a single M would take two digits
            if (DateTime.TryParseExact("0" + dateString, "MMddyy", culture, DateTimeStyles.None, out dateValue))
            {
                return true;
            }

            // MMddyy
            if (DateTime.TryParseExact(dateString, "MMddyy", culture, DateTimeStyles.None, out dateValue))
            {
                return true;
            }

            // On failure, dateValue holds DateTime.MinValue, as TryParseExact leaves it.
            return false;
        }

        public static void LogError(Exception ex, EventLogEntryType errorType)
        {
            StringBuilder message = new StringBuilder();

            // A non-empty Add2Message entry in ex.Data is placed on its own line before the
            // exception message.
            if (!String.IsNullOrEmpty(ex.Data["Add2Message"]?.ToString()))
            {
                message.AppendFormat(exceptionFormat, ex.GetType().Name, ex.Data["Add2Message"]?.ToString() + "\r\n" + ex.Message, ex.StackTrace);
            }
            else
            {
                message.AppendFormat(exceptionFormat, ex.GetType().Name, ex.Message, ex.StackTrace);
            }

            // The log is opened and disposed on each call. Writing under a source that is not yet
            // registered requires rights to create that source.
            using (EventLog myLog = new EventLog(logName, serverName, sourceName))
            {
                myLog.WriteEntry(message.ToString(), errorType);
            }
        }
    }
}
