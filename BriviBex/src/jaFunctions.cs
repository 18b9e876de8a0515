using System;
using System.Collections.Generic;
using System.Timers;
using System.Threading;
using CalreLio;
using Newtonsoft.Json.Linq;
using QualeRo;

namespace BriviBex
{
    /// <summary>
    /// One agent for one key: loads its settings and credentials from the JumpStart API, writes
    /// the heartbeat that the JumpAgent Monitor reads and starts the workers of its settings file.
    /// </summary>
    public class jaFunctions
    {
        /// <summary>
        /// Every started agent stays here for the life of the service, so that its timers and
        /// workers are not collected.
        /// </summary>
        private static List<jaFunctions> agents = new List<jaFunctions>();

        private GVariables gv = new GVariables();
        private webFunctions wf = new webFunctions();
        private sqlFunctions sql = new sqlFunctions();
        private s3Function s3f = new s3Function();
        private System.Timers.Timer heartbeat_timer = new System.Timers.Timer();
        private List<worker> workers = new List<worker>();

        public void start_agent(string key, int index)
        {
            try
            {
                //load settings: the key position chooses the key
                if (!wf.getInfo(gv, index) || !wf.getTempCred(gv))
                {
                    logging.UpdateLogError("start_agent - unable to load the settings of key " + index);
                    return;
                }

                //before the Advantage libraries are loaded
                sql.setAdvantageVersionDll(gv);

                //heartbeat for the monitor
                write_heartbeat();
                heartbeat_timer.Interval = 60000;
                heartbeat_timer.Elapsed += new ElapsedEventHandler((sender, e) => write_heartbeat());
                heartbeat_timer.Enabled = true;

                lock (agents)
                {
                    agents.Add(this);
                }

                if (gv.worker_active_ind)
                {
                    start_workers();
                }
                logging.UpdateLog("Agent " + index + " started", gv.debugMode);
            }
            catch (Exception ex)
            {
                logging.UpdateLogError("start_agent - " + ex.ToString());
            }
        }

        /// <summary>
        /// The monitor restarts the agent when this UTC time is 15 minutes old.
        /// </summary>
        private void write_heartbeat()
        {
            try
            {
                logging.writeFile(AppDomain.CurrentDomain.BaseDirectory + "jumpagent_timer.log", DateTime.UtcNow.ToString("yyyyMMddHHmmss"), false);
            }
            catch (Exception ex)
            {
                logging.UpdateLogError("write_heartbeat - " + ex.ToString());
            }
        }

        /// <summary>
        /// The worker settings file is a JSON array with one object per worker, whose fields are
        /// the worker's parameter names.
        /// </summary>
        private void start_workers()
        {
            string settings = s3f.read_s3_file(gv, gv.worker_setting_s3_bucket, gv.worker_setting_s3_key, gv.worker_setting_s3_region);
            foreach (JObject w in JArray.Parse(settings))
            {
                string queue_name = w["queue_name"].ToString();
                //the worker takes the queue's lock
                if (!gv.is_queue_exists(queue_name))
                {
                    gv.worker_queue.Add(new GVariables.worker_obj(queue_name, new ReaderWriterLock()));
                }
                workers.Add(new worker(gv, queue_name, sql, s3f, w["s3_bucket"].ToString(), w["s3_sub_bucket"].ToString(), w["s3_region"].ToString(), w["element_name"].ToString(), w["sql_statement"].ToString(), Convert.ToInt32(w["query_interval"]), w["run_immediately"].ToString(), Convert.ToBoolean(w["active_ind"]), w["start_time"].ToString()));
            }
        }
    }
}
