/*
 * Reads the system PSQL connection string, its provider name and a SQL Server connection string
 * from application configuration, once, when the class is first used.
 */
using System.Configuration;

namespace BrineZa
{
    class VelvatraDbConfig
    {
        static VelvatraDbConfig()
        {
            // A missing entry makes type initialization fail.
            DbSysConnectionString = ConfigurationManager.ConnectionStrings["VELVATRASysConn"].ConnectionString;
            DbSysProviderName = ConfigurationManager.ConnectionStrings["VELVATRASysConn"].ProviderName;
            DbSqlConnectionString = ConfigurationManager.ConnectionStrings["SQLDb"].ConnectionString;
        }

        public static string DbSysConnectionString { get; }

        public static string DbSysProviderName { get; }

        public static string DbSqlConnectionString { get; }
    }
}
