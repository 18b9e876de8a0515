/*
 * Holds one mutable set of application settings as public fields with defaults: work folders,
 * database connection values, storage bucket names and region endpoints, file-transfer and VPN
 * hosts, API addresses and feature toggles. It also keeps a registry of named worker queues, each
 * paired with a ReaderWriterLock. Callers look up an entry by name with is_queue_exists or
 * get_lock. Both scan worker_queue in order and stop at the first match. The list itself is not
 * synchronized by this class.
 */
using Amazon;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading;

namespace QualeRo
{
    public class GVariables
    {
        public string appVersion = "v6.0.0.1";

        public string processFolder = "";
        public string client_id = "";
        public string app_name = "RALMEDEX JumpAgent";
        public string ccdMonitorFolder = "";

        public string ccdS3Bucket = "";
        public string ccdS3SubBucket = "";
        public string ccdS3RegionName = "";
        /// <summary>
        /// Separate from ccdS3RegionName; assigning the name string does not change this endpoint,
        /// so each must be set on its own.
        /// </summary>
        public RegionEndpoint ccdS3Region = RegionEndpoint.USEast1;

        public int timeout_lifted_start_h = 1900;
        public int timeout_lifted_end_h = 400;
        public bool blackout_block = false;

        public bool t_js_emr_custom_queries = true;
        public bool t_ja_feed_queries = true;
        public bool t_cda_upload = false;
        public bool t_ja_commands = true;
        public bool t_ja_upload_queries = false;
        public bool t_ja_receive_doc = false;
        public bool t_agent_document_queue = false;
        public bool t_gmt_extract = false;

        public string emrName = "";
        public string emrVersion = "";
        public string DBtype = "";
        public string DataSource = "";
        public string DataSourceNoInstance = "";
        public string DBname = "";
        public string DBUsername = "";
        public string DBPassword = "";
        public string useWindowsAuth = "";
        public string DataSourcePort = "";
        public string externalIp = "14336";

        public string windowsUsername = "";
        public string windowsPassword = "";

        public string allowRdp = "Y";

        public bool debugMode = true;

        public string FAILOVER_BUCKET = "hjdwimport-failover";
        public RegionEndpoint FAILOVER_REGION = RegionEndpoint.USEast1;
        public string failover_region_name = "us-east-1";

        public string AWS_BUCKET = "";
        public string AWS_SUB_BUCKET = "";
        public string AWS_ACCESS_KEY = "";
        public string AWS_SECRET_KEY = "";
        public string AWS_SESSION_TOKEN = "";
        public RegionEndpoint AWS_REGION = RegionEndpoint.USEast1;
        public string AWS_region_name = "";

        public string s3_doc_bucket = "galnetix";
        public string s3_doc_sub_bucket = "ngdocuments";
        public RegionEndpoint s3_doc_region = RegionEndpoint.USEast1;

        public string s3_log_bucket = "galnetix-log-files";
        /// <summary>
        /// The bracketed client_id token is stored literally, and nothing in this class substitutes
        /// it.
        /// </summary>
        public string s3_log_sub_bucket = "jumpstart-logs/[client_id]";
        public RegionEndpoint s3_log_region = RegionEndpoint.USWest2;

        public string aws_sub_bucket_restart_update = "restart_agent_updates";

        public string s3_sftp = "";
        public string s3_sftp_host = "";
        public int s3_sftp_port = 22;
        public string s3_sftp_user = "";
        public string s3_sftp_pass = "";
        public string s3_sftp_remote_path = "";

        public string apiAddress = "";
        public string apiAddress_retry = "https://jsapi2.agent-service.example/jumpagent";
        public string apiAddress_retry2 = "https://jsapi3.agent-service.example/jumpagent";
        public string apiSecretKey = "";
        public string apiVersion = "";
        public string jumpConnectAddress = "https://secure.agent-service.example/nextgen_connect";

        public string vpn_name = "DTSJUMPVPN";
        public string vpn_host = "";
        public string vpn_presharedkey = "";
        public string vpn_username = "";
        public string vpn_password = "";

        public string pgSFTPHost = "";
        public string pgSFTPPort = "";
        public string pgSFTPUsername = "";
        public string pgSFTPPassword = "";
        public string pgSFTPRemoteFolder = "";


        public string SFTPHost = "";
        public string SFTPPort = "";
        public string SFTPUsername = "";
        public string SFTPPassword = "";
        public string SFTPRemoteFolder = "";
        public string SFTPFileName = "";
        public string SFTPDateFormat = "";

        /// <summary>
        /// Several switches are strings rather than bools, so checks must match the exact text,
        /// such as "OFF".
        /// </summary>
        public string socketOnOff = "OFF";
        public string socketIp = "";
        public string socketPort = "";

        /// <summary>
        /// Uses == on strings, an ordinal, case-sensitive match: "Docs" does not find "docs". If
        /// iteration throws, for example because the list changed during the loop or worker_queue
        /// is null, the exception is swallowed and false is returned.
        /// </summary>
        public bool is_queue_exists(string find_queue)
        {
            bool found = false;
            try
            {
                foreach (worker_obj obj in worker_queue)
                {
                    if (obj.queue_name == find_queue)
                    {
                        found = true;
                        break;
                    }
                }
            }
            catch (Exception) { }
            return found;
        }
        public bool worker_active_ind = false;
        public string worker_setting_s3_bucket = "";
        public string worker_setting_s3_region = "";
        public string worker_setting_s3_key = "";
        /// <summary>
        /// Queue names are not checked for uniqueness when entries are added; with duplicates, both
        /// lookups see only the first entry.
        /// </summary>
        public List<worker_obj> worker_queue = new List<worker_obj>();
        /// <summary>
        /// Starts as an empty JObject, so reading it before any token is stored yields no
        /// properties rather than null.
        /// </summary>
        public JObject token_json = new JObject();

        /// <summary>
        /// Returns the lock of the first entry with an exact name match. It returns null when no
        /// entry matches or when enumeration throws, so callers must check for null before
        /// acquiring the lock.
        /// </summary>
        public ReaderWriterLock get_lock(string find_queue)
        {
            try
            {
                foreach(worker_obj obj in worker_queue)
                {
                    if(obj.queue_name == find_queue)
                    {
                        return obj.lock_writer;
                    }
                }
            }
            catch(Exception) { }
            return null;
        }

        /// <summary>
        /// Pairs a queue name with the lock that guards it. The constructor keeps the given lock
        /// reference, so entries built with the same lock share it.
        /// </summary>
        public class worker_obj
        {
            public string queue_name;
            public ReaderWriterLock lock_writer;
            public worker_obj(string queue_name, ReaderWriterLock lock_writer)
            {
                this.queue_name = queue_name;
                this.lock_writer = lock_writer;
            }
        }
        /// <summary>
        /// Empties the old list before replacing it. Code still holding the old list sees it empty,
        /// and later additions go only to the new list.
        /// </summary>
        public void clear_worker_queue()
        {
            worker_queue.Clear();
            worker_queue = new List<worker_obj>();
        }
    }
}
