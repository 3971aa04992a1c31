/*
 * Wraps database access for two providers: Pervasive PSQL through PsqlCommand objects, and SQL
 * Server through System.Data.SqlClient. CreatePsqlCommand binds a new command to an unopened
 * connection that uses either the system or the data connection string. The PSQL Execute methods
 * then open that connection, run the command and, except for ExecuteDataReader, close it again.
 * Each PSQL method reapplies the optional DbCommandTimeOut app setting. The SQL Server methods
 * take a connection string on every call, and each opens and disposes its own connection.
 */
using Pervasive.Data.SqlClient;
using System;
using System.Configuration;
using System.Data;

namespace BrineZa
{
    class DataAccess
    {
        #region DB_PSQL

        /// <summary>
        /// Creates a PsqlCommand and PsqlConnection
        /// </summary>
        /// <returns>PsqlCommand</returns>
        public static PsqlCommand CreatePsqlCommand(bool sysTable = false)
        {
			PsqlConnection dbConnection = new PsqlConnection();
            PsqlCommand command = new PsqlCommand();
            
            try
            {
                // sysTable selects the system connection string from configuration; otherwise the
                // shared data string is used, so Globals.VELVATRADataConnString must be set before
                // this call.
                string connString = sysTable ? VelvatraDbConfig.DbSysConnectionString : Globals.VELVATRADataConnString;

                dbConnection = PsqlFactory.Instance.CreateConnection() as PsqlConnection;

                dbConnection.ConnectionString = connString;

                command = dbConnection.CreateCommand();

                // The setting is read as whole seconds; a non-numeric value makes int.Parse throw,
                // and that exception reaches the caller after the finally block runs.
                if (ConfigurationManager.AppSettings["DbCommandTimeOut"] != null)
				{
					command.CommandTimeout = int.Parse(ConfigurationManager.AppSettings["DbCommandTimeOut"]);
				}

            }
            finally
            {
                try
                {
                    // The connection is never opened in this method; the returned command keeps
                    // its reference, and the Execute methods open it later.
                    dbConnection.Close();
                }
                catch (Exception)
                {
                    //do not propagate this exception
                }
            }

            return command;
        }

        /// <summary>
        /// Executes and returns the results of a stored procedure.
        /// </summary>
        /// <param name="command">A valid PsqlCommand</param>
        /// <returns>DataTable of results</returns>
        public static DataTable ExecuteSelectCommand(PsqlCommand command)
        {
			DataTable results = new DataTable();

			// A failure while opening or reading propagates to the caller, but the finally block
			// still closes the connection first.
			try
            {
                if (ConfigurationManager.AppSettings["DbCommandTimeOut"] != null)
                {
                    command.CommandTimeout = int.Parse(ConfigurationManager.AppSettings["DbCommandTimeOut"]);
                }

                // Opening an already open connection throws in ADO.NET, so the command's
                // connection must be closed on entry, as CreatePsqlCommand leaves it.
                command.Connection.Open();

                using (PsqlDataReader dataReader = command.ExecuteReader())
				{
					// Load buffers every row in memory before the reader is disposed and the
					// connection closed.
					results.Load(dataReader);
				}
            }
            finally
            {
                try
                {
                    command.Connection.Close();
                }
                catch (Exception)
                {
                    //do not propagate this exception
                }
				
            }

            return results;
        }


        /// <summary>
        /// Executes and returns the results of a stored procedure.
        /// </summary>
        /// <param name="command">A valid PsqlCommand</param>
        /// <returns>PsqlDataReader</returns>
        public static PsqlDataReader ExecuteDataReader(PsqlCommand command)
        {
            if (ConfigurationManager.AppSettings["DbCommandTimeOut"] != null)
            {
                command.CommandTimeout = int.Parse(ConfigurationManager.AppSettings["DbCommandTimeOut"]);
            }

            // No CommandBehavior is passed, so the connection stays open after return; the caller
            // must close both the reader and command.Connection.
            command.Connection.Open();

            return command.ExecuteReader();
        }

        /// <summary>
        /// type is a CLR type name such as "System.Int32", and the scalar is unboxed to exactly
        /// that type, so a value of another type throws InvalidCastException. A name outside the
        /// switch leaves the result as an empty string without running the query.
        /// </summary>
        public static string ExecuteScalar(PsqlCommand command, string type)
        {
            String results = "";

            try
            {
                if (ConfigurationManager.AppSettings["DbCommandTimeOut"] != null)
                {
                    command.CommandTimeout = int.Parse(ConfigurationManager.AppSettings["DbCommandTimeOut"]);
                }

                command.Connection.Open();

                switch (type)
                {
                    case "System.Boolean":
                        results = ((bool)command.ExecuteScalar()).ToString();
                        break;

                    case "System.String":
                        results = (String)command.ExecuteScalar();
                        break;

                    case "System.UInt16":
                        results = ((ushort)command.ExecuteScalar()).ToString();
                        break;

                    case "System.Int32":
                        results = ((int)command.ExecuteScalar()).ToString();
                        break;

                    case "System.UInt32":
                        results = ((uint)command.ExecuteScalar()).ToString();
                        break;

                    case "System.Double":
                        // Double and decimal values are formatted with the current culture, so
                        // 12.5 may come back as "12,5" on some machines.
                        results = ((double)command.ExecuteScalar()).ToString();
                        break;

                    case "System.Decimal":
                        results = ((decimal)command.ExecuteScalar()).ToString();
                        break;
                }
            }

            finally
            {
                try
                {
                    command.Connection.Close();
                }
                catch (Exception)
                {
                    //do not propagate this exception
                }

            }

            return results;
        }
        #endregion

        /// <summary>
        /// Runs one statement on SQL Server with a 1000-second timeout and returns the provider's
        /// affected-row count, which is -1 for statements other than INSERT, UPDATE and DELETE. The
        /// using block disposes the connection even when execution throws.
        /// </summary>
        public static int ExecuteNonQuery(string queryString, string connectionString)
        {
            int counter = 0;
            using (System.Data.SqlClient.SqlConnection connection = new System.Data.SqlClient.SqlConnection(connectionString))
            {
                System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(queryString, connection)
                {
                    CommandTimeout = 1000
                };

                command.Connection.Open();
                counter = command.ExecuteNonQuery();
            }
            return counter;
        }

        /// <summary>
        /// Any failure, including a null result or a non-Int32 value, is thrown to the caller.
        /// </summary>
        public static int ExecuteScalar(string queryString, string connectionString)
        {
            int counter;
            using (System.Data.SqlClient.SqlConnection connection = new System.Data.SqlClient.SqlConnection(connectionString))
            {
                System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(queryString, connection)
                {
                    CommandTimeout = 1000
                };

                command.Connection.Open();
                // A query such as SELECT COUNT(*) returns an Int32 and passes this cast.
                counter = (Int32)command.ExecuteScalar();
            }
            return counter;
        }

        /// <summary>
        /// Takes a command the caller has already built, for example with parameters, and attaches
        /// it to a fresh connection. After return, the command still references that disposed
        /// connection.
        /// </summary>
        public static int ExecuteSQLScalar(System.Data.SqlClient.SqlCommand command, string connectionString)
        {
            int counter;
            using (System.Data.SqlClient.SqlConnection connection = new System.Data.SqlClient.SqlConnection(connectionString))
            {
                command.Connection = connection;
                command.Connection.Open();
                command.CommandTimeout = 1000;
                counter = (Int32)command.ExecuteScalar();
            }
            return counter;
        }
    }
}
