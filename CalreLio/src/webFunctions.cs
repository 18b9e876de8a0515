using System;
using System.Net;
using System.Collections.Specialized;
using System.Text;
using System.IO;
using Newtonsoft.Json.Linq;
using QualeRo;
using System.Configuration;

namespace CalreLio
{
    public class webFunctions
    {
        /// <summary>
        /// Tries the configured primary address first. For hosts other than the one checked below,
        /// it falls back to two retry addresses in turn. A "FAILED" result or an exception triggers
        /// the next attempt. If every attempt throws, an empty string is returned.
        /// </summary>
        public string callApi(GVariables gv, string method_name, string auth_token, string additional_parm)
        {
            string response = "";
            try
            {
                response = callApiTry(gv, method_name, auth_token, additional_parm, gv.apiAddress);
                // For this host, no retry addresses are used.
                if (!gv.apiAddress.ToLower().Contains("secure.galnetix.example"))
                {
                    if (response.ToUpper().Equals("FAILED"))
                    {
                        logging.UpdateLogError("trying " + gv.apiAddress_retry);
                        response = callApiTry(gv, method_name, auth_token, additional_parm, gv.apiAddress_retry);
                    }
                    if (response.ToUpper().Equals("FAILED"))
                    {
                        logging.UpdateLogError("trying " + gv.apiAddress_retry2);
                        response = callApiTry(gv, method_name, auth_token, additional_parm, gv.apiAddress_retry2);
                    }
                }
            }
            catch (Exception e)
            {
                logging.UpdateLogError("trying " + gv.apiAddress_retry);
                if (!gv.apiAddress.ToLower().Contains("secure.galnetix.example"))
                {
                    try
                    {
                        response = callApiTry(gv, method_name, auth_token, additional_parm, gv.apiAddress_retry);
                        // This comparison is case-sensitive, unlike the ToUpper checks above.
                        if (response.Equals("FAILED"))
                        {
                            logging.UpdateLogError("trying " + gv.apiAddress_retry2);
                            response = callApiTry(gv, method_name, auth_token, additional_parm, gv.apiAddress_retry2);
                        }
                    }
                    catch (Exception e1)
                    {
                        logging.UpdateLogError("trying " + gv.apiAddress_retry2);
                        try
                        {
                            response = callApiTry(gv, method_name, auth_token, additional_parm, gv.apiAddress_retry2);
                            logging.UpdateLog("Catch #2 - " + response, gv.debugMode);
                        }
                        catch (Exception except)
                        {
                            logging.UpdateLogError("Unable to make API call");
                            logging.UpdateLogError("Error on attempt 1:" + e.ToString());
                            logging.UpdateLogError("Error on attempt 2:" + e1.ToString());
                            logging.UpdateLogError("Error on attempt 3:" + except.ToString());
                        }
                    }
                }
            }
            return response;
        }
        /// <summary>
        /// Sends one form POST and returns the raw body. It returns "FAILED" only for a response
        /// that is not 200 but did not throw; GetResponse itself throws on most error statuses.
        /// </summary>
        public string callApiTry(GVariables gv, string method_name, string auth_token, string additional_parm, string api_address)
        {
            string response = "";

            // needed for website
            if (!gv.apiAddress.ToLower().Contains("secure.galnetix.example"))
            {
                // This changes the protocol setting for the whole process, not just this request.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }

            // Create a request using a URL that can receive a post.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(api_address);
            // Both timeouts are 120000 ms, so a single attempt can take up to two minutes before
            // callApi moves on to the next address.
            request.Timeout = 120000;
            request.ReadWriteTimeout = 120000;
            request.Headers["SecretKey"] = gv.apiSecretKey;
            request.Headers["Version"] = gv.apiVersion;

            // Set the Method property of the request to POST.
            ASCIIEncoding encoding = new ASCIIEncoding();
            string postData = "method_name=" + method_name;
            postData += "&auth_token=" + auth_token;
            // for some reason if json has a `<s` or `s>` or a '%' is in JSON, then this screwed up.
            // things are urlencoded, so in api we are doing the opposite urldecoded
            // also, some characters don't work - looks like '+' is converted into ' ' so doing preliminary character swaps
            postData += additional_parm.Replace("<", "%%lt%%").Replace(">", "%%gt%%").Replace("%", "[[pct]]").Replace("+", "[[plus]]").Replace("-", "[[minus]]");
            // ASCII encoding turns any non-ASCII character into '?'.
            byte[] data = encoding.GetBytes(postData);

            // Set the ContentType property of the WebRequest.
            request.Method = "POST";
            request.Accept = "application/json";
            request.ContentType = "application/x-www-form-urlencoded";
            request.ContentLength = data.Length;

            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(data, 0, data.Length);
            }

            HttpWebResponse obj = (HttpWebResponse)request.GetResponse();
            if (obj.StatusCode == HttpStatusCode.OK)
            {
                var streamReader = new StreamReader(obj.GetResponseStream());
                response = streamReader.ReadToEnd();
            }
            else
            {
                response = "FAILED";
            }
            // hands the connection back for the next call
            obj.Close();

            return response;
        }

        /// <summary>
        /// Turns the bracketed tokens in server responses back into characters. Each replacement
        /// runs once, in the listed order.
        /// </summary>
        public string decodeString(string input)
        {
            string s1 = input.Replace("[[pct]]", "%");
            s1 = s1.Replace("[[plus]]", "+");
            s1 = s1.Replace("[[minus]]", "-");
            s1 = s1.Replace("[[lt]]", "<");
            s1 = s1.Replace("[[gt]]", ">");
            s1 = s1.Replace("[[dollar]]", "$");
            s1 = s1.Replace("[[amp]]", "&");
            s1 = s1.Replace("[[comma]]", ",");
            s1 = s1.Replace("[[slash]]", "/");
            s1 = s1.Replace("[[bslash]]", "\\");
            s1 = s1.Replace("[[colon]]", ":");
            s1 = s1.Replace("[[semi]]", ";");
            s1 = s1.Replace("[[equal]]", "=");
            s1 = s1.Replace("[[question]]", "?");
            s1 = s1.Replace("[[at]]", "@");
            s1 = s1.Replace("[[space]]", " ");
            s1 = s1.Replace("[[quot]]", "\"");
            s1 = s1.Replace("[[pound]]", "#");
            s1 = s1.Replace("[[lcurly]]", "{");
            s1 = s1.Replace("[[rcurly]]", "}");
            s1 = s1.Replace("[[pipe]]", "|");
            s1 = s1.Replace("[[caret]]", "^");
            s1 = s1.Replace("[[tilde]]", "~");
            s1 = s1.Replace("[[accent]]", "`");
            // This runs last, so "%%lt%%" produced by an earlier "[[pct]]" replacement also
            // becomes '<'.
            s1 = s1.Replace("%%lt%%", "<").Replace("%%gt%%", ">");
            return s1;
        }

        /// <summary>
        /// Loads host, key, version and process folder from JumpAgent.exe.config next to this
        /// assembly, then pulls settings from the service. The "key" setting holds '|'-separated
        /// keys, and secret_key_pos chooses one; an index out of range lands in the catch. Returns
        /// true even when the key is empty or the service reports ERROR; in those cases the gv
        /// fields are left as they were.
        /// </summary>
        public bool getInfo(GVariables gv, int secret_key_pos = 0, bool show_errorlog = true)
        {
            try
            {             
                string jumpagent_exe = AppDomain.CurrentDomain.BaseDirectory + @"JumpAgent.exe";
                System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(jumpagent_exe);
                gv.apiAddress = config.AppSettings.Settings["host"].Value;
                string[] k1 = config.AppSettings.Settings["key"].Value.Split('|');
                gv.apiSecretKey = k1[secret_key_pos];
                gv.apiVersion = config.AppSettings.Settings["version"].Value;
                gv.processFolder = config.AppSettings.Settings["processFolder"].Value;
                // An empty processFolder makes Substring throw, so this value must be non-empty.
                if (!gv.processFolder.Substring(gv.processFolder.Length - 1, 1).Equals(@"\"))
                {
                    gv.processFolder += @"\";
                }
                if (!Directory.Exists(gv.processFolder))
                {
                    Directory.CreateDirectory(gv.processFolder);
                }
                // Each key gets its own subfolder, for example "C:\proc\" with key "abc" gives
                // "C:\proc\abc\".
                gv.processFolder = gv.processFolder + gv.apiSecretKey + @"\";
                if (!Directory.Exists(gv.processFolder))
                {
                    Directory.CreateDirectory(gv.processFolder);
                }

                if (!gv.apiSecretKey.Equals(""))
                {
                    string response = callApi(gv, "getDbInfo", gv.apiSecretKey, "");
                    JObject jobj = JObject.Parse(response);
                    if (!jobj["status"].ToString().ToUpper().Equals("ERROR"))
                    {
                        gv.client_id = decodeString(jobj["response"][0]["client_id"].ToString());
                        gv.emrName = decodeString(jobj["response"][0]["emr_name"].ToString());
                        gv.emrVersion = decodeString(jobj["response"][0]["emr_version"].ToString());
                        gv.DBtype = decodeString(jobj["response"][0]["db_server_version"].ToString());
                        gv.DataSource = decodeString(jobj["response"][0]["db_server"].ToString());
                        gv.DBname = decodeString(jobj["response"][0]["db_database"].ToString());
                        gv.DBUsername = decodeString(jobj["response"][0]["db_username"].ToString());
                        gv.DBPassword = decodeString(jobj["response"][0]["db_password"].ToString());
                        gv.useWindowsAuth = decodeString(jobj["response"][0]["windows_auth"].ToString());
                        gv.DataSourcePort = decodeString(jobj["response"][0]["db_server_port"].ToString());
                        gv.windowsUsername = decodeString(jobj["response"][0]["windows_username"].ToString());
                        gv.windowsPassword = decodeString(jobj["response"][0]["windows_password"].ToString());
                        gv.ccdMonitorFolder = decodeString(jobj["response"][0]["ccd_folder_monitor"].ToString());
                        gv.socketOnOff = decodeString(jobj["response"][0]["socket_on_off"].ToString());
                        // A missing allow_rdp field defaults to "Y". The other fields are
                        // required, and a missing one throws into the outer catch.
                        if (jobj["response"][0]["allow_rdp"] != null)
                        {
                            gv.allowRdp = decodeString(jobj["response"][0]["allow_rdp"].ToString());
                        }
                        else
                        {
                            gv.allowRdp = "Y";
                        }

                        try
                        {
                            // timer_setting is JSON nested inside a string. A failure anywhere in
                            // it is logged, but the remaining fields still load.
                            string timer_setting = decodeString(jobj["response"][0]["timer_setting"].ToString());
                            if (!timer_setting.Equals(""))
                            {
                                JObject jobj_timer_setting = JObject.Parse(timer_setting);
                                // Each flag changes gv only when it differs from its default. The
                                // other value of a flag is never written back, so a flag turned
                                // off earlier stays off across calls.
                                if (getJsonObjectValue(jobj_timer_setting, "js_emr_custom_queries").ToUpper().Equals("FALSE"))
                                {
                                    gv.t_js_emr_custom_queries = false;
                                }
                                if (getJsonObjectValue(jobj_timer_setting, "ja_feed_queries").ToUpper().Equals("FALSE"))
                                {
                                    gv.t_ja_feed_queries = false;
                                }
                                if (getJsonObjectValue(jobj_timer_setting, "cda_upload").ToUpper().Equals("TRUE"))
                                {
                                    gv.t_cda_upload = true;
                                }
                                if (getJsonObjectValue(jobj_timer_setting, "ja_commands").ToUpper().Equals("FALSE"))
                                {
                                    gv.t_ja_commands = false;
                                }
                                if (getJsonObjectValue(jobj_timer_setting, "ja_upload_queries").ToUpper().Equals("TRUE"))
                                {
                                    gv.t_ja_upload_queries = true;
                                }
                                if (getJsonObjectValue(jobj_timer_setting, "ja_receive_doc").ToUpper().Equals("TRUE"))
                                {
                                    gv.t_ja_receive_doc = true;
                                }
                                if (getJsonObjectValue(jobj_timer_setting, "agent_document_queue").ToUpper().Equals("TRUE"))
                                {
                                    gv.t_agent_document_queue = true;
                                }
                                if (!getJsonObjectValue(jobj_timer_setting, "timeout_lifted_start_hhmm").Trim().Equals(""))
                                {
                                    // The value is read as a plain integer, for example "0630"
                                    // gives 630. A non-numeric value throws and skips every
                                    // setting after it in this block.
                                    gv.timeout_lifted_start_h = Convert.ToInt32(getJsonObjectValue(jobj_timer_setting, "timeout_lifted_start_hhmm"));
                                }
                                if (!getJsonObjectValue(jobj_timer_setting, "timeout_lifted_end_hhmm").Trim().Equals(""))
                                {
                                    gv.timeout_lifted_end_h = Convert.ToInt32(getJsonObjectValue(jobj_timer_setting, "timeout_lifted_end_hhmm"));
                                }
                                if (!getJsonObjectValue(jobj_timer_setting, "blackout_block").Trim().Equals(""))
                                {
                                    gv.blackout_block = Convert.ToBoolean(getJsonObjectValue(jobj_timer_setting, "blackout_block"));
                                }

                                if (getJsonObjectValue(jobj_timer_setting, "gmt_extract").ToUpper().Equals("TRUE"))
                                {
                                    gv.t_gmt_extract = true;
                                }

                                gv.s3_sftp = getJsonObjectValue(jobj_timer_setting, "s3_sftp");
                                gv.s3_sftp_host = getJsonObjectValue(jobj_timer_setting, "s3_sftp_host");
                                string sPort = getJsonObjectValue(jobj_timer_setting, "s3_sftp_port");
                                // An empty port defaults to 22.
                                if (sPort.Equals(""))
                                {
                                    sPort = "22";
                                }
                                gv.s3_sftp_port = Convert.ToInt32(sPort);
                                gv.s3_sftp_user = getJsonObjectValue(jobj_timer_setting, "s3_sftp_user");
                                gv.s3_sftp_pass = getJsonObjectValue(jobj_timer_setting, "s3_sftp_pass");
                                gv.s3_sftp_remote_path = getJsonObjectValue(jobj_timer_setting, "s3_sftp_remote_path");

                                // worker_settings
                                try
                                {
                                    // worker_settings has its own try block, so a bad is_active
                                    // value only skips the worker fields.
                                    JObject jobj_worker_settings = getJsonObject(jobj_timer_setting, "worker_settings");
                                    if (jobj_worker_settings != null)
                                    {
                                        gv.worker_active_ind = Convert.ToBoolean(getJsonObjectValue(jobj_worker_settings, "is_active"));
                                        gv.worker_setting_s3_bucket = getJsonObjectValue(jobj_worker_settings, "setting_s3_bucket");
                                        gv.worker_setting_s3_region = getJsonObjectValue(jobj_worker_settings, "setting_s3_region");
                                        gv.worker_setting_s3_key = getJsonObjectValue(jobj_worker_settings, "setting_s3_key");
                                    }
                                }
                                catch (Exception exc)
                                {
                                    logging.UpdateLogError("worker_obj - " + exc.ToString());
                                }
                            }
                        }
                        catch (Exception exc)
                        {
                            logging.UpdateLogError("Set timer setting - " + exc.ToString());
                        }

                        // the agent's own bucket, sub-bucket and region
                        JObject ja_settings = JObject.Parse(callApi(gv, "get_ja_settings", gv.apiSecretKey, ""));
                        gv.AWS_BUCKET = decodeString(ja_settings["response"][0]["aws_bucket"].ToString());
                        gv.AWS_SUB_BUCKET = decodeString(ja_settings["response"][0]["aws_sub_bucket"].ToString());
                        gv.AWS_region_name = decodeString(ja_settings["response"][0]["aws_region_name"].ToString());
                        gv.AWS_REGION = Amazon.RegionEndpoint.GetBySystemName(gv.AWS_region_name);

                        gv.SFTPHost = decodeString(jobj["response"][0]["feed_sftp_host"].ToString());
                        gv.SFTPPort = decodeString(jobj["response"][0]["feed_sftp_port"].ToString());
                        gv.SFTPUsername = decodeString(jobj["response"][0]["feed_sftp_username"].ToString());
                        gv.SFTPPassword = decodeString(jobj["response"][0]["feed_sftp_password"].ToString());
                        gv.SFTPRemoteFolder = decodeString(jobj["response"][0]["feed_sftp_remote_folder"].ToString());
                        gv.SFTPDateFormat = decodeString(jobj["response"][0]["feed_sftp_dateformat"].ToString());

                        // Removes a named instance, so "db01\SQLEXPRESS" becomes "db01". An index
                        // of 0 (a leading backslash) leaves the value unchanged.
                        if (gv.DataSource.IndexOf(@"\") > 0)
                        {
                            gv.DataSourceNoInstance = gv.DataSource.Substring(0, gv.DataSource.IndexOf(@"\"));
                        }
                        else
                        {
                            gv.DataSourceNoInstance = gv.DataSource;
                        }
                    }
                }
                return true;
            }
            catch (Exception exc)
            {
                if (show_errorlog)
                {
                    logging.UpdateLogError("getInfo - " + exc.ToString());
                }
                return false;
            }
        }

        /// <summary>
        /// Returns true only when all three credential fields are parsed. An empty key returns
        /// false without calling the service.
        /// </summary>
        public bool getTempCred(GVariables gv)
        {
            try
            {
                if (!gv.apiSecretKey.Equals(""))
                {
                    string response = callApi(gv, "getTemporaryCredentials", gv.apiSecretKey, "");
                    JObject jobj = JObject.Parse(response);
                    gv.AWS_ACCESS_KEY = decodeString(jobj["AccessKeyId"].ToString());
                    gv.AWS_SECRET_KEY = decodeString(jobj["SecretAccessKey"].ToString());
                    gv.AWS_SESSION_TOKEN = decodeString(jobj["SessionToken"].ToString());
                    return true;
                }
            }
            catch (Exception exc)
            {
                logging.UpdateLogError("getTempCred - " + exc.ToString());
            }
            return false;
        }

        /// <summary>
        /// Returns an empty string when the object or the property is missing, so callers can
        /// compare it without a null check.
        /// </summary>
        public string getJsonObjectValue(JObject jobj, string obj_name)
        {
            string rtn_val = "";
            try
            {
                if (jobj != null)
                {
                    if (jobj[obj_name] != null)
                    {
                        rtn_val = jobj[obj_name].ToString();
                    }
                }
            }
            catch (Exception exc)
            {
                logging.UpdateLogError("getJsonObjectValue - " + exc.ToString());
            }
            return rtn_val;
        }

        /// <summary>
        /// Re-parses the property's text, so a property that is not an object throws, is logged,
        /// and returns null.
        /// </summary>
        public JObject getJsonObject(JObject jobj, string obj_name)
        {
            JObject rtn_obj = null;
            try
            {
                if (jobj != null)
                {
                    if (jobj[obj_name] != null)
                    {
                        rtn_obj = JObject.Parse(jobj[obj_name].ToString());
                    }
                }
            }
            catch (Exception exc)
            {
                logging.UpdateLogError("getJsonObjectValue - " + exc.ToString());
            }
            return rtn_obj;
        }

        /// <summary>
        /// This and the two methods below post the same single "hj_data" form field to
        /// jumpConnectAddress. They return true whenever the request does not throw, whatever the
        /// body says. The data is logged in full in debug mode.
        /// </summary>
        public bool addDoctorSuggestion(GVariables gv, string hj_data)
        {
            bool retVal;
            try
            {
                using (var client = new WebClient())
                {
                    logging.UpdateLog("Calling addNewPatients api with data: " + hj_data, gv.debugMode);
                    var values = new NameValueCollection();
                    values.Add("hj_data", hj_data);
                    var response = client.UploadValues(gv.jumpConnectAddress, "POST", values);
                    var responseString = Encoding.UTF8.GetString(response);
                    logging.UpdateLog("GalneTix AddNewPatients API Response: " + responseString, gv.debugMode);
                    retVal = true;
                }
            }
            catch (Exception exc)
            {
                retVal = false;
                logging.UpdateLogError("addDoctorSuggestion");
                logging.UpdateLogError(exc.ToString());
            }
            return retVal;
        }

        public bool messageReply(GVariables gv, string hj_data)
        {
            bool retVal;
            try
            {
                using (var client = new WebClient())
                {
                    logging.UpdateLog("Calling ReceiveMessage api with data: " + hj_data, gv.debugMode);
                    var values = new NameValueCollection();
                    values.Add("hj_data", hj_data);
                    var response = client.UploadValues(gv.jumpConnectAddress, "POST", values);
                    var responseString = Encoding.UTF8.GetString(response);
                    logging.UpdateLog("GalneTix ReceiveMessage API Response: " + responseString, gv.debugMode);
                    retVal = true;
                }
            }
            catch (Exception exc)
            {
                retVal = false;
                logging.UpdateLogError("messageReply - " + exc.ToString());
            }
            return retVal;
        }
        public bool addNGDocuments(GVariables gv, string hj_data)
        {
            bool retVal;
            try
            {
                using (var client = new WebClient())
                {
                    logging.UpdateLog("Calling addNGDocuments api with data: " + hj_data, gv.debugMode);
                    var values = new NameValueCollection();
                    values.Add("hj_data", hj_data);
                    var response = client.UploadValues(gv.jumpConnectAddress, "POST", values);
                    var responseString = Encoding.UTF8.GetString(response);
                    logging.UpdateLog("GalneTix addNGDocuments API Response: " + responseString, gv.debugMode);
                    retVal = true;
                }
            }
            catch (Exception exc)
            {
                retVal = false;
                logging.UpdateLogError("addNGDocuments - " + exc.ToString());
            }
            return retVal;
        }
    }
}
