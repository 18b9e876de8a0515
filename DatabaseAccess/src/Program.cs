using System;
using api = ROI_Helper.JumpStartClient;
using log = ROI_Helper.ErrorLog;

namespace DatabaseAccess
{
    class Program
    {
        /// <summary>
        /// DatabaseAccess.exe &lt;secret_key&gt; &lt;return_expected&gt; &lt;sql_statement&gt; [timeout_restriction]:
        /// prints the query's result as JSON.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                if (args.Length == 3 || args.Length == 4)
                {
                    bool timeout_restriction = args.Length == 4 && Convert.ToBoolean(args[3]);
                    api.ConnInfo conn_info = api.get_conn_info(args[0]);
                    Console.WriteLine(DatabaseQuery.query(conn_info, Convert.ToBoolean(args[1]), args[2], null, null, timeout_restriction));
                }
                else
                {
                    log.UpdateLogError("DatabaseAccess - Invalid arguments");
                }
            }
            catch (Exception err)
            {
                log.UpdateLogError("DatabaseAccess - " + err.ToString());
            }
        }
    }
}
