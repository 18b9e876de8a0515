/*
 * Runs a SQL statement against an Advantage database and returns the result as a DataSet, with a
 * command timeout chosen by time of day. query builds an unpooled connection string, picks the
 * timeout through isTimeoutLifted, binds the named parameters, and then either lists table names
 * or fills the DataSet through a data adapter. Any failure is written to the console by
 * UpdateLogError and rethrown.
 */
using System;
using System.Data;
using Advantage.Data.Provider;

namespace Advantage0710_dradevik
{
    public class sqlFunctions
    {
        public static DataSet query(String db_name, String db_username, String db_password, int timeout_lifted_start_h, int timeout_lifted_end_h, Boolean blackout_block, String sql_statement, string[] input_variables, string[] input_values, Boolean timeout_restriction)
        {
            DataSet returnDS = new DataSet();
            try
            {
                String connString = "data source=" + db_name + ";user id=" + db_username + ";password=" + db_password + ";ServerType=REMOTE;TrimTrailingSpaces=true;TableType=ADT;Pooling=False;";
                using (AdsConnection conn = new AdsConnection(connString))
                {
                    AdsCommand cmd = new AdsCommand(sql_statement, conn);
                    
                    //The following codeblock specifies the timeout period for the executed query
                    if (!timeout_restriction || isTimeoutLifted(timeout_lifted_start_h, timeout_lifted_end_h) )
                    {
                        // Two hours, used when the restriction is off or the clock is inside the
                        // lifted window.
                        cmd.CommandTimeout = 7200;
                    }
                    else
                    {
                        if (blackout_block)
                        {
                            // With blackout_block set, the statement is not run at all outside the
                            // window, so callers must handle a null result as well as a DataSet.
                            return null;
                        }
                        // Outside the window without blackout_block, the query still runs but is
                        // limited to 60 seconds.
                        cmd.CommandTimeout = 60;
                    }
                    


                    //Loads any input variables into the sql statement parameters
                    int input_variables_length = 0;
                    if (input_variables != null)
                    {
                        input_variables_length = input_variables.Length;
                    }
                    for (int i = 0; i < input_variables_length; i++)
                    {
                        // The literal text "DBNull.Value" marks a database null. input_values is
                        // read at the same index as input_variables, so it needs at least as many
                        // entries.
                        if (input_values[i].Equals("DBNull.Value"))
                        {
                            cmd.Parameters.Add(input_variables[i], DBNull.Value);
                        }
                        else
                        {
                            cmd.Parameters.Add(input_variables[i], input_values[i]);
                        }
                    }
                    
                    //Opens the connection, and retrieves the resultset based on the sql statement, then closes the connection
                    conn.Open();
                    // The word SCHEMA, in any letter case, returns one TABLE_NAME column listing
                    // the connection's tables instead of running the command.
                    if (sql_statement.ToUpper().Equals("SCHEMA"))
                    {
                        using (DataTable dt = new DataTable())
                        {
                            dt.Columns.Add("TABLE_NAME");
                            object[] tables = conn.GetTableNames();

                            foreach (object table in tables)
                            {
                                dt.Rows.Add(new object[] { table.ToString() });
                            }
                            returnDS.Tables.Add(dt);
                        }
                    }
                    else
                    {
                        AdsDataAdapter objDataAdapter = new AdsDataAdapter(cmd);
                        objDataAdapter.Fill(returnDS);
                    }
                   
                    conn.Close();
                    
                }
                AdsConnection.FlushConnectionPool();
            }
            catch (Exception ex)
            {
                // Any failure is logged and passed on, so the caller can tell it from an empty
                // result.
                UpdateLogError("advantage - " + ex.ToString());
                throw;
            }
            return returnDS;
        }

        internal static void UpdateLogError(string strMessage)
        {
            Console.WriteLine(DateTime.Now.ToString() + " " + strMessage);
        }

        internal static bool isTimeoutLifted(int timeout_lifted_start_h, int timeout_lifted_end_h)
        {
            Boolean timeout_lifted = false;

            // Times are compared as HHmm integers, so 14:05 becomes 1405 and the limits must use
            // the same form. When start is greater than end, the window wraps past midnight: with
            // 2200 and 0600, both 2300 and 0500 count as lifted.
            if ((timeout_lifted_start_h > timeout_lifted_end_h) && (Convert.ToInt32(DateTime.Now.ToString("HHmm")) >= timeout_lifted_start_h || Convert.ToInt32(DateTime.Now.ToString("HHmm")) <= timeout_lifted_end_h))
            {
                timeout_lifted = true;
            }
            // A same-day window is inclusive at both ends: with 800 and 1700, 0800 through 1700
            // count. Equal start and end match neither branch, so the timeout is never lifted.
            if ((timeout_lifted_start_h < timeout_lifted_end_h) && (Convert.ToInt32(DateTime.Now.ToString("HHmm")) >= timeout_lifted_start_h && Convert.ToInt32(DateTime.Now.ToString("HHmm")) <= timeout_lifted_end_h))
            {
                timeout_lifted = true;
            }
            return timeout_lifted;
        }
    }
}
