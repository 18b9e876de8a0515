/*
 * Runs one SQL statement against one of several database engines and returns the result as JSON
 * text. query picks a provider method from conn_info.db_type. Each provider method builds a
 * connection string from conn_info, applies the shared timeout rule through isTimeoutLifted, binds
 * the paired name/value arrays as parameters and fills a DataSet. When return_expected is false,
 * the statement runs for its effect and a one-row table with result = 'true' marks success.
 * Provider methods log and rethrow failures, and query turns any failure into its message string.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.Odbc;
using System.Data.OleDb;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Advantage.Data.Provider;
using Pervasive.Data.SqlClient;
using Npgsql;
using Oracle.ManagedDataAccess.Client;
using api = ROI_Helper.JumpStartClient;
using log = ROI_Helper.ErrorLog;

namespace DatabaseAccess
{
	/// <summary>
	/// Holds only static methods and no fields, so calls for different connections share nothing
	/// but the error log.
	/// </summary>
	class DatabaseQuery
	{
		/*SQL Server*/
		internal static DataSet mssql(api.ConnInfo conn_info, bool return_expected, string sql_statement, string[] input_variables, string[] input_values, bool timeout_restriction)
		{
			// A blocked call returns null instead of this DataSet; every other successful path
			// returns it, holding whatever tables the fill added.
			System.Data.DataSet ds = new DataSet();
			ds.Reset();

			try
			{
				using (SqlConnection conn = new SqlConnection())
				{
					// use_windows_auth is compared as text, so only the exact string "1" selects
					// integrated security; any other value, such as "true", uses the stored user
					// name and password, and a null value throws before any connection is made.
					if (conn_info.use_windows_auth.ToUpper().Equals("1"))
					{
						// A backslash after the first character marks a named instance, so the
						// port is left out; otherwise the port is joined as host,port. For example
						// "db01\sales" gives Data Source=db01\sales, while "db01" with port 1433
						// gives Data Source=db01,1433. A backslash at index 0 counts as no
						// instance.
						if (conn_info.data_source.IndexOf("\\") > 0)  {
							conn.ConnectionString = "Data Source=" + conn_info.data_source + ";Initial Catalog=" + conn_info.db_name + ";Integrated Security=SSPI;";
						} else {
							conn.ConnectionString = "Data Source=" + conn_info.data_source + "," + conn_info.data_source_port + ";Initial Catalog=" + conn_info.db_name + ";Integrated Security=SSPI;";
						}
					}
					else {
						if (conn_info.data_source.IndexOf("\\") > 0) {
							conn.ConnectionString = "Data Source=" + conn_info.data_source + ";Initial Catalog=" + conn_info.db_name + ";User ID=" + conn_info.db_username + ";Password=" + conn_info.db_password + ";Trusted_Connection=False;";
						} else {
							conn.ConnectionString = "Data Source=" + conn_info.data_source + "," + conn_info.data_source_port + ";Initial Catalog=" + conn_info.db_name + ";User ID=" + conn_info.db_username + ";Password=" + conn_info.db_password + ";Trusted_Connection=False;";
						}
					}

					// A null input_variables means no parameters, and input_values is then never
					// read; when names are given, input_values needs at least as many entries or
					// the binding loop throws IndexOutOfRangeException.
					int input_variables_length = 0;
					if (input_variables != null)
					{
						input_variables_length = input_variables.Length;
					}

					// The connection is opened before the timeout check, so a blackout return
					// below still leaves an open connection for the using block to dispose.
					conn.Open();
					if (return_expected)
					{
						SqlCommand comm = conn.CreateCommand();
						// Timeout rule shared by all providers: an unrestricted call, or one made
						// while isTimeoutLifted reports the lifted window, gets 7200 seconds; a
						// restricted call outside the window either returns null without running
						// anything when blackout_block is set, or gets 60 seconds.
						if (timeout_restriction == false || isTimeoutLifted(conn_info.timeout_lifted_start_h, conn_info.timeout_lifted_end_h) == true)
						{
							comm.CommandTimeout = 7200;
						}
						else
						{
							if (conn_info.blackout_block == true)
							{
								return null;
							}
							else
							{
								comm.CommandTimeout = 60;
							}
						}
						comm.CommandText = sql_statement;

						for (int i = 0; i < input_variables_length; i++)
						{
							// The literal text "DBNull.Value" is the only way to send a database
							// null; every other value, an empty string included, is bound as a
							// string. A null entry in input_values throws here.
							if (input_values[i].Equals("DBNull.Value"))
							{
								comm.Parameters.AddWithValue(input_variables[i], DBNull.Value);
							}
							else
							{
								comm.Parameters.AddWithValue(input_variables[i], input_values[i]);
							}
						}

						using (SqlDataAdapter sda = new SqlDataAdapter(comm))
						{
							// Fill adds one table per result set the statement returns; a
							// statement with no result set leaves ds with no tables.
							sda.Fill(ds);
						}
					}
					else
					{
						// The same window and blackout rules as the query branch apply.
						SqlCommand comm = new SqlCommand(sql_statement, conn);
						if (timeout_restriction == false || isTimeoutLifted(conn_info.timeout_lifted_start_h, conn_info.timeout_lifted_end_h) == true)
						{
							comm.CommandTimeout = 7200;
						}
						else
						{
							if (conn_info.blackout_block == true)
							{
								return null;
							}
							else
							{
								comm.CommandTimeout = 60;
							}
						}
						try
						{
							for (int i = 0; i < input_variables_length; i++)
							{
								if (input_values[i].Equals("DBNull.Value"))
								{
									comm.Parameters.AddWithValue(input_variables[i], DBNull.Value);
								}
								else
								{
									comm.Parameters.AddWithValue(input_variables[i], input_values[i]);
								}
							}

							// The affected row count is discarded; success is reported only
							// through the follow-up SELECT, which yields a single table with one
							// row where result = 'true'.
							comm.ExecuteNonQuery();

							// A new command starts with no parameters and the default timeout, so
							// nothing bound for the first statement reaches the confirmation
							// SELECT.
							comm = conn.CreateCommand();
							comm.CommandText = "SELECT 'true' AS 'result'";
							using (SqlDataAdapter sda = new SqlDataAdapter(comm))
							{
								sda.Fill(ds);
							}
							}
						catch (Exception e)
						{
							// Binding and execution errors are logged with the provider prefix and
							// rethrown; a SqlException then reaches the outer handler as well and
							// is logged again there.
							log.UpdateLogError("mssql - " + e.ToString());
							throw e;
						}
					}
					conn.Close();
				}
			}
			catch (SqlException e)
			{
				// Only SqlException is caught here; other exception types pass straight to query,
				// which logs them.
				log.UpdateLogError("mssql - " + e.ToString());
				throw e;
			}
			return ds;
		}


		/*MySQL*/
		internal static DataSet mysql(api.ConnInfo conn_info, bool return_expected, string sql_statement, string[] input_variables, string[] input_values, bool timeout_restriction)
		{
			System.Data.DataSet ds = new DataSet();
			ds.Reset();
			// Allow User Variables lets the statement use @-prefixed session variables without the
			// provider treating them as missing parameters.
			string myConnectionString = "database=" + conn_info.db_name + ";server=" + conn_info.data_source + ";Port= " + conn_info.data_source_port + ";password=" + conn_info.db_password + ";User Id=" + conn_info.db_username + ";Allow User Variables=True;";

			try
			{
				using (MySqlConnection connection = new MySqlConnection(myConnectionString))
				{
					// The connection is not opened on the query path: the adapter opens it for
					// Fill and closes it again afterwards.
					MySqlCommand command = connection.CreateCommand();
					command.CommandText = sql_statement;
					if (timeout_restriction == false || isTimeoutLifted(conn_info.timeout_lifted_start_h, conn_info.timeout_lifted_end_h) == true)
					{
						command.CommandTimeout = 7200;
					}
					else
					{
						if (conn_info.blackout_block == true)
						{
							return null; 
						}
						else
						{
							command.CommandTimeout = 60;
						}
					}

					int input_variables_length = 0;
					if (input_variables != null)
					{
						input_variables_length = input_variables.Length;
					}

					for (int i = 0; i < input_variables_length; i++)
					{
						if (input_values[i].Equals("DBNull.Value"))
						{
							command.Parameters.AddWithValue(input_variables[i], DBNull.Value);
						}
						else
						{
							command.Parameters.AddWithValue(input_variables[i], input_values[i]);
						}
					}

					if (return_expected)
					{
						MySqlDataAdapter _adp = new MySqlDataAdapter(command);
						_adp.Fill(ds);
					}
					else
					{
						// The non-query path opens and closes the connection explicitly around
						// ExecuteNonQuery; the adapter below reopens it for the confirmation
						// SELECT.
						connection.Open();
						command.ExecuteNonQuery();
						connection.Close();

						MySqlDataAdapter _adp = new MySqlDataAdapter("SELECT 'true' AS 'result'", connection);
						_adp.Fill(ds);
					}
				}
			}
			catch (Exception e)
			{
				log.UpdateLogError("mysql - " + e.ToString());
				throw e;
			}
			return ds;
		}

		
		/*PostgreSQL*/
		internal static DataSet postgresql(api.ConnInfo conn_info, bool return_expected, string sql_statement, string[] input_variables, string[] input_values, bool ssl_enable, bool timeout_restriction)
		{
			System.Data.DataSet ds = new DataSet();
			ds.Reset();

			string myConnectionString = "";
			// POSTGRESQLSSL in query selects the SSL variant, which requires SSL and accepts the
			// server certificate without validating it. CommandTimeout=3600 is only the connection
			// default; the per-command value set below replaces it.
			if (ssl_enable)
			{
				myConnectionString = "Server=" + conn_info.data_source + ";Port=" + conn_info.data_source_port + ";User Id= " + conn_info.db_username + ";Password=" + conn_info.db_password + ";Database=" + conn_info.db_name + ";CommandTimeout=3600;Pooling=false;SslMode=Require;Trust Server Certificate=true;";
			}
			else
			{
				myConnectionString = "Server=" + conn_info.data_source + ";Port=" + conn_info.data_source_port + ";User Id= " + conn_info.db_username + ";Password=" + conn_info.db_password + ";Database=" + conn_info.db_name + ";CommandTimeout=3600;Pooling=false;";
			}

			try
			{
				using (NpgsqlConnection connection = new NpgsqlConnection(myConnectionString))
				{
					NpgsqlCommand command = connection.CreateCommand();
					command.CommandText = sql_statement;
					if (timeout_restriction == false || isTimeoutLifted(conn_info.timeout_lifted_start_h, conn_info.timeout_lifted_end_h) == true)
					{
						command.CommandTimeout = 7200;
					}
					else
					{
						if (conn_info.blackout_block == true)
						{
							return null;
						}
						else
						{
							command.CommandTimeout = 60;
						}
					}

					int input_variables_length = 0;
					if (input_variables != null)
					{
						input_variables_length = input_variables.Length;
					}

					for (int i = 0; i < input_variables_length; i++)
					{
						if (input_values[i].Equals("DBNull.Value"))
						{
							command.Parameters.AddWithValue(input_variables[i], DBNull.Value);
						}
						else
						{
							command.Parameters.AddWithValue(input_variables[i], input_values[i]);
						}
					}


					if (return_expected)
					{
						NpgsqlDataAdapter _adp = new NpgsqlDataAdapter(command);
						_adp.Fill(ds);
					}
					else
					{
						connection.Open();
						command.ExecuteNonQuery();
						connection.Close();

						// The alias is left unquoted here, unlike the other providers, because
						// PostgreSQL reads a single-quoted alias as a string literal and rejects
						// it.
						NpgsqlDataAdapter _adp = new NpgsqlDataAdapter("SELECT 'true' AS result", connection);
						_adp.Fill(ds);
					}
				}
			}
			catch (Exception e)
			{
				log.UpdateLogError("postgresql - " + e.ToString());
				throw e;
			}
			return ds;
		}

		/*Advantage Database Server*/
		internal static DataSet advantage(api.ConnInfo conn_info, string sql_statement, string[] input_variables, string[] input_values,  bool timeout_restriction)
		{
			// This provider has no return_expected flag: every statement goes through the
			// adapter's Fill, so a statement without a result set yields a DataSet with no tables
			// rather than the confirmation row.
			System.Data.DataSet ds = new DataSet();

			try
			{
				// db_name is used as the data source, while data_source and the port are not used;
				// TrimTrailingSpaces strips trailing spaces from character values in the results.
				string myConnectionString = "data source=" + conn_info.db_name + ";user id=" + conn_info.db_username + ";password=" + conn_info.db_password + ";ServerType=REMOTE;TrimTrailingSpaces=true;TableType=ADT;Pooling=False;";

				using (AdsConnection myConnection = new AdsConnection(myConnectionString))
				{
					AdsCommand myCommand = new AdsCommand(sql_statement, myConnection);
					if (timeout_restriction == false || isTimeoutLifted(conn_info.timeout_lifted_start_h, conn_info.timeout_lifted_end_h) == true)
					{
						myCommand.CommandTimeout = 7200;
					}
					else
					{
						if (conn_info.blackout_block == true)
						{
							return null;
						}
						else
						{
							myCommand.CommandTimeout = 60;
						}
					}

					int input_variables_length = 0;
					if (input_variables != null)
					{
						input_variables_length = input_variables.Length;
					}

					for (int i = 0; i < input_variables_length; i++)
					{
						if (input_values[i].Equals("DBNull.Value"))
						{
							myCommand.Parameters.Add(input_variables[i], DBNull.Value);
						}
						else
						{
							myCommand.Parameters.Add(input_variables[i], input_values[i]);
						}
					}

					myConnection.Open();
					// The keyword SCHEMA, matched in any case, is never sent to the server; it
					// produces a one-column table TABLE_NAME with one row per name from
					// GetTableNames, and any parameters bound above go unused.
					if (sql_statement.ToUpper().Equals("SCHEMA"))
					{
						using (DataTable dt = new DataTable())
						{
							dt.Columns.Add("TABLE_NAME");
							object[] schema = myConnection.GetTableNames();
							foreach (Object o in schema)
							{
								dt.Rows.Add(o.ToString());
							}
							ds.Tables.Add(dt);
						}
					}
					else
					{
						AdsDataAdapter _adp = new AdsDataAdapter(myCommand);
						_adp.Fill(ds);
					}
					myConnection.Close();
				}
				// Pooling is already off in the connection string, and the pool is also flushed
				// once the connection has been disposed.
				AdsConnection.FlushConnectionPool();
			}
			catch (Exception e)
			{
				log.UpdateLogError("advantage - " + e.ToString());
				throw e;
			}
			return ds;
		}

		//Pervasive SQL
		internal static DataSet pervasive(api.ConnInfo conn_info, bool return_expected, string sql_statement, string[] input_variables, string[] input_values, bool timeout_restriction)
		{
			System.Data.DataSet ds = new DataSet();
			ds.Reset();

			// Same layout as the other providers, with pooling turned off, so each call opens a
			// new physical connection.
			string myConnectionString = "Server=" + conn_info.data_source + ";Port=" + conn_info.data_source_port + ";User ID= " + conn_info.db_username + ";Password=" + conn_info.db_password + ";Database Name=" + conn_info.db_name + ";Pooling=false;";

			try
			{
				using (PsqlConnection connection = new PsqlConnection(myConnectionString))
				{
					PsqlCommand command = connection.CreateCommand();
					command.CommandText = sql_statement;
					if (timeout_restriction == false || isTimeoutLifted(conn_info.timeout_lifted_start_h, conn_info.timeout_lifted_end_h) == true)
					{
						command.CommandTimeout = 7200;
					}
					else
					{
						if (conn_info.blackout_block == true)
						{
							return null;
						}
						else
						{
							command.CommandTimeout = 60;
						}
					}

					int input_variables_length = 0;
					if (input_variables != null)
					{
						input_variables_length = input_variables.Length;
					}

					for (int i = 0; i < input_variables_length; i++)
					{
						if (input_values[i].Equals("DBNull.Value"))
						{
							command.Parameters.AddWithValue(input_variables[i], DBNull.Value);
						}
						else
						{
							command.Parameters.AddWithValue(input_variables[i], input_values[i]);
						}
					}

					// Same flow as mysql: Fill opens the connection itself, while the non-query
					// path opens it around ExecuteNonQuery and then runs the confirmation SELECT.
					if (return_expected)
					{
						PsqlDataAdapter _adp = new PsqlDataAdapter(command);
						_adp.Fill(ds);
					}
					else
					{
						connection.Open();
						command.ExecuteNonQuery();
						connection.Close();

						PsqlDataAdapter _adp = new PsqlDataAdapter("SELECT 'true' AS 'result'", connection);
						_adp.Fill(ds);
					}
				}
			}
			catch (Exception e)
			{
				log.UpdateLogError("pervasive - " + e.ToString());
				throw e;
			}
			return ds;
		}

		/*Oracle*/
		internal static DataSet oracle(api.ConnInfo conn_info, bool return_expected, string sql_statement, string[] input_variables, string[] input_values, bool timeout_restriction)
		{
			System.Data.DataSet ds = new DataSet();
			ds.Reset();

			try
			{
				using (OracleConnection conn = new OracleConnection())
				{
					if (conn_info.use_windows_auth.ToUpper().Equals("1"))
					{
						// A plain host in the windows-auth branch, and both arms of the password
						// branch, build the same TCP descriptor using db_name as the service name.
						if (conn_info.data_source.IndexOf("\\") > 0)
						{
							// This branch passes data_source unchanged as the Data Source and uses
							// neither the port nor db_name.
							conn.ConnectionString = "Data Source=" + conn_info.data_source + ";Integrated Security=SSPI;Pooling=False;";
						}
						else
						{
							conn.ConnectionString = "Data Source=(DESCRIPTION=(ADDRESS_LIST=(ADDRESS=(PROTOCOL=TCP)(HOST=" + conn_info.data_source + ")(PORT=" + conn_info.data_source_port + ")))(CONNECT_DATA=(SERVER=DEDICATED)(SERVICE_NAME=" + conn_info.db_name + ")));Integrated Security=SSPI;Pooling=False;";
						}
					}
					else
					{
						if (conn_info.data_source.IndexOf("\\") > 0)
						{
							conn.ConnectionString = "Data Source=(DESCRIPTION=(ADDRESS_LIST=(ADDRESS=(PROTOCOL=TCP)(HOST=" + conn_info.data_source + ")(PORT=" + conn_info.data_source_port + ")))(CONNECT_DATA=(SERVER=DEDICATED)(SERVICE_NAME=" + conn_info.db_name + "))); User Id=" + conn_info.db_username + ";Password=" + conn_info.db_password + ";Pooling=False;";
						}
						else
						{
							conn.ConnectionString = "Data Source=(DESCRIPTION=(ADDRESS_LIST=(ADDRESS=(PROTOCOL=TCP)(HOST=" + conn_info.data_source + ")(PORT=" + conn_info.data_source_port + ")))(CONNECT_DATA=(SERVER=DEDICATED)(SERVICE_NAME=" + conn_info.db_name + "))); User Id=" + conn_info.db_username + ";Password=" + conn_info.db_password + ";Pooling=False;";
						}
					}

					int input_variables_length = 0;
					if (input_variables != null)
					{
						input_variables_length = input_variables.Length;
					}

					// As in mssql, the connection is already open when the timeout check runs, so
					// a blackout return is closed by the using block.
					conn.Open();
					if (return_expected)
					{
						OracleCommand comm = conn.CreateCommand();
						if (timeout_restriction == false || isTimeoutLifted(conn_info.timeout_lifted_start_h, conn_info.timeout_lifted_end_h) == true)
						{
							comm.CommandTimeout = 7200;
						}
						else
						{
							if (conn_info.blackout_block == true)
							{
								return null;
							}
							else
							{
								comm.CommandTimeout = 60;
							}
						}
						comm.CommandText = sql_statement;

						for (int i = 0; i < input_variables_length; i++)
						{
							if (input_values[i].Equals("DBNull.Value"))
							{
								// Oracle commands bind by position by default, so the order of
								// input_variables must match the order of the placeholders in the
								// statement, whatever names are used.
								comm.Parameters.Add(new OracleParameter(input_variables[i], DBNull.Value));
							}
							else
							{
								comm.Parameters.Add(new OracleParameter(input_variables[i], input_values[i]));
							}
						}

						//For Schema and SELECT 1 AS RES
						if (sql_statement.ToUpper().Equals("SCHEMA"))
						{
							// SCHEMA is replaced by a listing of every table the user can see, as
							// owner.table in column RES; parameters bound above stay on the
							// command.
							comm.CommandText = "SELECT owner || '.' || table_name AS res FROM all_tables";
						}
						if (sql_statement.ToUpper().Equals("SELECT 1 AS RES"))
						{
							// Oracle needs a FROM clause, so the connectivity probe is rewritten
							// against DUAL; the match is on the exact upper-cased text, so extra
							// spaces or a trailing semicolon leave the statement unchanged.
							comm.CommandText = "SELECT 'true' AS res FROM DUAL";
						}

						using (OracleDataAdapter sda = new OracleDataAdapter(comm))
						{
							sda.Fill(ds);
						}
					}
					else
					{
						OracleCommand comm = new OracleCommand(sql_statement, conn);
						if (timeout_restriction == false || isTimeoutLifted(conn_info.timeout_lifted_start_h, conn_info.timeout_lifted_end_h) == true)
						{
							comm.CommandTimeout = 7200;
						}
						else
						{
							if (conn_info.blackout_block == true)
							{
								return null;
							}
							else
							{
								comm.CommandTimeout = 60;
							}
						}
						try
						{
							for (int i = 0; i < input_variables_length; i++)
							{
								if (input_values[i].Equals("DBNull.Value"))
								{
									comm.Parameters.Add(new OracleParameter(input_variables[i], DBNull.Value));
								}
								else
								{
									comm.Parameters.Add(new OracleParameter(input_variables[i], input_values[i]));
								}
							}

							comm.ExecuteNonQuery();

							comm = conn.CreateCommand();

							// Default confirmation row for a non-query statement; the two keyword
							// checks below can replace it. Unquoted, the column comes back as
							// RESULT.
							comm.CommandText = "SELECT 'true' AS result FROM DUAL";

							//For Schema and SELECT 1 AS RES
							if (sql_statement.ToUpper().Equals("SCHEMA"))
							{
								comm.CommandText = "SELECT owner || '.' || table_name AS res FROM all_tables";
							}
							if (sql_statement.ToUpper().Equals("SELECT 1 AS RES"))
							{
								comm.CommandText = "SELECT 'true' AS res FROM DUAL";
							}

							using (OracleDataAdapter sda = new OracleDataAdapter(comm))
							{
								sda.Fill(ds);
							}
						}
						catch (Exception e)
						{
							// Logged without the provider prefix used elsewhere, and passed on, so
							// the caller gets the error rather than an empty DataSet.
							log.UpdateLogError(e.ToString());
							throw e;
						}
					}
					conn.Close();
				}
			}
			catch (OracleException e)
			{
				// OracleExceptions are logged here with the oracle prefix; other exception types
				// from the query branch pass to query, which logs them.
				log.UpdateLogError("oracle - " + e.ToString());
				throw e;
			}
			return ds;
		}

		/*ODBC*/
		internal static DataSet odbc(api.ConnInfo conn_info, string sql_statement, string[] input_variables, string[] input_values, bool timeout_restriction)
		{
			System.Data.DataSet ds = new DataSet();

			try
			{
				// db_name is taken as the name of a configured ODBC data source; data_source, port
				// and credentials are not used, so the DSN itself has to supply them.
				string myDSN = conn_info.db_name;
				string myConnectionString = "DSN=" + myDSN + ";";
				using (OdbcConnection myConnection = new OdbcConnection(myConnectionString))
				{
					OdbcCommand myCommand = new OdbcCommand(sql_statement, myConnection);
					if (timeout_restriction == false || isTimeoutLifted(conn_info.timeout_lifted_start_h, conn_info.timeout_lifted_end_h) == true)
					{
						myCommand.CommandTimeout = 7200;
					}
					else
					{
						if (conn_info.blackout_block == true)
						{
							return null;
						}
						else
						{
							myCommand.CommandTimeout = 60;
						}
					}

					int input_variables_length = 0;
					if (input_variables != null)
					{
						input_variables_length = input_variables.Length;
					}

					// ODBC parameters are positional ? placeholders, so the names only label them
					// and the array order must match the order of the marks in the statement.
					for (int i = 0; i < input_variables_length; i++)
					{
						if (input_values[i].Equals("DBNull.Value"))
						{
							myCommand.Parameters.AddWithValue(input_variables[i], DBNull.Value);
						}
						else
						{
							myCommand.Parameters.AddWithValue(input_variables[i], input_values[i]);
						}
					}

					myConnection.Open();
					if (sql_statement.ToUpper().Equals("SCHEMA"))
					{
						// GetSchema("TABLES") returns the driver's table metadata as one
						// DataTable, which becomes the only table in ds.
						using (DataTable schemadt = myConnection.GetSchema("TABLES"))
						{
							ds.Tables.Add(schemadt);
						}
					}
					else
					{
						OdbcDataAdapter adp = new OdbcDataAdapter(myCommand);
						adp.Fill(ds);
					}

					myConnection.Close();
				}
			}
			catch (Exception e)
			{
				log.UpdateLogError("odbc - " + e.ToString());
				throw e;
			}
			return ds;
		}

		/// <summary>
		/// Returns the DataSet as JSON, null for an unrecognised db_type, or the exception message
		/// on any failure, so callers cannot tell an error from a result by type alone. A blackout
		/// null from a provider serializes as the text "null". A successful SQL Server non-query
		/// gives {"Table":[{"result":"true"}]}.
		/// </summary>
		internal static string query(api.ConnInfo conn_info, bool return_expected, string sql_statement, string[] input_variables, string[] input_values, bool timeout_restriction)
		{
			System.Data.DataSet ds = null;

			try
			{
				// db_type is upper-cased before each comparison, so matching ignores case; a null
				// db_type throws here and comes back as the exception message.
				if (conn_info.db_type.ToUpper().Equals("MSSQL"))
				{
					ds = mssql(conn_info, return_expected, sql_statement, input_variables, input_values, timeout_restriction);
				}
				else if (conn_info.db_type.ToUpper().Equals("MYSQL"))
				{
					ds = mysql(conn_info, return_expected, sql_statement, input_variables, input_values, timeout_restriction);
				}
				else if (conn_info.db_type.ToUpper().Equals("POSTGRESQL"))
				{
					ds = postgresql(conn_info, return_expected, sql_statement, input_variables, input_values, false, timeout_restriction);
				}
				else if (conn_info.db_type.ToUpper().Equals("POSTGRESQLSSL"))
				{
					ds = postgresql(conn_info, return_expected, sql_statement, input_variables, input_values, true, timeout_restriction);
				}
				else if (conn_info.db_type.ToUpper().Equals("FILEODBC"))
				{
					ds = odbc(conn_info, sql_statement, input_variables, input_values, timeout_restriction);
				}
				else if (conn_info.db_type.ToUpper().Equals("ADVANTAGEDB0710"))
				{
					// This type code is handled outside this class; the timeout window and
					// blackout flag are passed as separate values instead of the whole conn_info.
					ds = Advantage0710_dradevik.sqlFunctions.query(conn_info.db_name, conn_info.db_username, conn_info.db_password, conn_info.timeout_lifted_start_h, conn_info.timeout_lifted_end_h, conn_info.blackout_block, sql_statement, input_variables, input_values, timeout_restriction);
				}
				else if (conn_info.db_type.ToUpper().Equals("ADVANTAGEDB0800"))
				{
					// The four later Advantage type codes share one implementation and differ only
					// in the code string.
					ds = advantage(conn_info, sql_statement, input_variables, input_values, timeout_restriction);
				}
				else if (conn_info.db_type.ToUpper().Equals("ADVANTAGEDB1000"))
				{
					ds = advantage(conn_info, sql_statement, input_variables, input_values,  timeout_restriction);
				}
				else if (conn_info.db_type.ToUpper().Equals("ADVANTAGEDB1010"))
				{
					ds = advantage(conn_info, sql_statement, input_variables, input_values, timeout_restriction);
				}
				else if (conn_info.db_type.ToUpper().Equals("ADVANTAGEDB1110"))
				{
					ds = advantage(conn_info, sql_statement, input_variables, input_values, timeout_restriction);
				}
				else if (conn_info.db_type.ToUpper().Equals("PERVASIVESQL"))
				{
					ds = pervasive(conn_info, return_expected, sql_statement, input_variables, input_values, timeout_restriction);
				}
				else if (conn_info.db_type.ToUpper().Equals("ORACLE"))
				{
					ds = oracle(conn_info, return_expected, sql_statement, input_variables, input_values, timeout_restriction);
				}
				else
				{
					return null;
				}
                // Reached for every recognised type, including when a provider returned null for a
                // blackout.
                Console.WriteLine("query completed");
				string json = JsonConvert.SerializeObject(ds, Newtonsoft.Json.Formatting.None);
				return json;
			}
			catch (Exception e)
			{
				log.UpdateLogError("query - " + e.ToString());
				return e.Message;
			}
		}

		/// <summary>
		/// Compares the current local time, read as an HHmm integer, with the two bounds, both
		/// inclusive. When start &gt; end the window wraps past midnight: with 2200 and 600, 23:15
		/// (2315) and 05:59 (559) are inside, while 12:00 (1200) is not. When start &lt; end it is
		/// a same-day range, and equal bounds never lift the timeout.
		/// </summary>
		internal static bool isTimeoutLifted(int timeout_lifted_start_h, int timeout_lifted_end_h)
		{
			bool res = false;
			if (timeout_lifted_start_h > timeout_lifted_end_h) {
				// HHmm drops the colon and any leading zero after conversion, so 09:30 becomes
				// 930, and the bounds must be given in that same form.
				if ((Convert.ToInt32(DateTime.Now.ToString("HHmm")) >= timeout_lifted_start_h) || (Convert.ToInt32(DateTime.Now.ToString("HHmm")) <= timeout_lifted_end_h)) {
					res = true; 
				}
			}
			if (timeout_lifted_start_h < timeout_lifted_end_h) {
				if ((Convert.ToInt32(DateTime.Now.ToString("HHmm")) >= timeout_lifted_start_h) && (Convert.ToInt32(DateTime.Now.ToString("HHmm")) <= timeout_lifted_end_h)) {
					res = true; 
				}
			}
			return res;
		}
	}
}
