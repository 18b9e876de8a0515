/*
 * Fetches connection settings from a remote API and packs them into a ConnInfo. jumpstartapi POSTs
 * a form-encoded request and returns the raw response body, or "" after logging any failure.
 * get_conn_info makes three calls in a fixed order (agent settings, database info, temporary
 * credentials) and passes each field through decodeString to undo the API's bracketed escapes. It
 * marks the result valid only when both a client id and an S3 access key came back.
 * getJsonObjectValue and getJsonObject read one property, returning "" or null instead of
 * throwing.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ROI_Helper
{

    class JumpStartClient
    {
        /// <summary>
        /// A value type, so every assignment copies all fields. get_conn_info fills it field by
        /// field and leaves any field it does not reach at its default: null strings, 0, and false.
        /// </summary>
        internal struct ConnInfo
        {
            internal string js_emr_settings_id;
            internal string client_id;
            internal string emr_name;
            internal string emr_version;
            internal string db_type;
            internal string data_source;
            internal string data_source_port;
            internal string db_name;
            internal string db_username;
            internal string db_password;
            internal string use_windows_auth;
            internal string windows_username;
            internal string windows_password;
            /// <summary>
            /// Holds the integer value of timeout_lifted_start_hhmm as sent, so "0630" is stored as
            /// 630, not 6.
            /// </summary>
            internal int timeout_lifted_start_h;
            internal int timeout_lifted_end_h;
            internal bool blackout_block;
            internal string s3_access_key;
            internal string s3_secret_key;
            internal string s3_session_token;
            internal string s3_bucket;
            internal string s3_sub_bucket;
            internal string s3_region;
            internal bool is_valid;

            /// <summary>
            /// Assigns every field one to one; get_conn_info starts from the default value instead
            /// of calling this.
            /// </summary>
            internal ConnInfo(string js_emr_settings_id, string client_id, string emr_name, string emr_version, string db_type
                , string data_source, string data_source_port, string db_name, string db_username, string db_password
                , string use_windows_auth, string windows_username, string windows_password
                , int timeout_lifted_start_h, int timeout_lifted_end_h, bool blackout_block
                , string s3_access_key, string s3_secret_key, string s3_session_token
                , string s3_bucket, string s3_sub_bucket, string s3_region, bool is_valid)
            {
                this.js_emr_settings_id = js_emr_settings_id;
                this.client_id = client_id;
                this.emr_name = emr_name;
                this.emr_version = emr_version;
                this.db_type = db_type;
                this.data_source = data_source;
                this.data_source_port = data_source_port;
                this.db_name = db_name;
                this.db_username = db_username;
                this.db_password = db_password;
                this.use_windows_auth = use_windows_auth;
                this.windows_username = windows_username;
                this.windows_password = windows_password;
                this.timeout_lifted_start_h = timeout_lifted_start_h;
                this.timeout_lifted_end_h = timeout_lifted_end_h;
                this.blackout_block = blackout_block;
                this.s3_access_key = s3_access_key;
                this.s3_secret_key = s3_secret_key;
                this.s3_session_token = s3_session_token;
                this.s3_bucket = s3_bucket;
                this.s3_sub_bucket = s3_sub_bucket;
                this.s3_region = s3_region;
                this.is_valid = is_valid;
            }
        }

        internal static string jumpstartapi(string method_name, string auth_token, string additional_parm)
        {
            string url = "https://jumpstartapi.example/jumpagent";
            string version = "1.0";
            // When JumpAgent.exe sits in the same directory, the host and version from its config
            // file replace the defaults. This lookup runs outside the try, so an exception raised
            // here reaches the caller instead of the log.
            if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "JumpAgent.exe"))
            {
                Configuration configuration = ConfigurationManager.OpenExeConfiguration(AppDomain.CurrentDomain.BaseDirectory + "JumpAgent.exe");
                url = configuration.AppSettings.Settings["host"].Value;
                version = configuration.AppSettings.Settings["version"].Value;
            }

            string responseFromServer = "";
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                // The token travels twice, once as the SecretKey header and once as the auth_token
                // form field.
                request.Headers["SecretKey"] = auth_token;
                request.Headers["Version"] = version;

                ASCIIEncoding encoding = new ASCIIEncoding();
                string postData = "method_name=" + method_name;
                postData += "&auth_token=" + auth_token;
                // additional_parm is appended verbatim, so callers pass it already encoded and
                // beginning with "&", e.g. "&id=5"; "" adds nothing.
                postData += additional_parm;

                // ASCII encoding turns any non-ASCII character in the form body into '?'.
                byte[] data = encoding.GetBytes(postData);
                request.Method = "POST";
                request.Accept = "application/json"; // iff you want to return a JSON response from your API
                request.ContentType = "application/x-www-form-urlencoded";
                // ContentLength must be set before GetRequestStream opens the body stream.
                request.ContentLength = data.Length;

                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    responseFromServer = reader.ReadToEnd();
                }
            }
            catch (Exception err)
            {
                ErrorLog.UpdateLogError(err.ToString());
            }
            return responseFromServer;
        }

        internal static ConnInfo get_conn_info(string secret_key)
        {
            ConnInfo conn_info = new ConnInfo();
            conn_info.is_valid = false;

            // The settings response is parsed and indexed without checking its status. An empty
            // response from a failed call makes JObject.Parse throw, and that exception propagates
            // to the caller.
            string response = jumpstartapi("get_ja_settings", secret_key, "");
            JObject jobj = JObject.Parse(response);
            conn_info.s3_bucket = decodeString(jobj["response"][0]["aws_bucket"].ToString());
            conn_info.s3_sub_bucket = decodeString(jobj["response"][0]["aws_sub_bucket"].ToString());
            conn_info.s3_region = decodeString(jobj["response"][0]["aws_region_name"].ToString());

            string response_db = jumpstartapi("getDbInfo", secret_key, "");
            JObject jobj_db = JObject.Parse(response_db);

            // The credentials call is made even when the database call reports an error, but its
            // result is read only inside the branch below.
            string response_temp_cred = jumpstartapi("getTemporaryCredentials", secret_key, "");
            JObject jobj_temp_cred = JObject.Parse(response_temp_cred);

            // Compared case-insensitively, so "error" or "Error" also skips every database and
            // credential field.
            if (!jobj_db["status"].ToString().ToUpper().Equals("ERROR"))
            { // no error

                conn_info.js_emr_settings_id = decodeString(jobj_db["response"][0]["id"].ToString());
                conn_info.client_id = decodeString(jobj_db["response"][0]["client_id"].ToString());

                conn_info.emr_name = decodeString(jobj_db["response"][0]["emr_name"].ToString());
                conn_info.emr_version = decodeString(jobj_db["response"][0]["emr_version"].ToString());

                conn_info.db_type = decodeString(jobj_db["response"][0]["db_server_version"].ToString());
                conn_info.data_source = decodeString(jobj_db["response"][0]["db_server"].ToString());
                conn_info.data_source_port = decodeString(jobj_db["response"][0]["db_server_port"].ToString());
                conn_info.db_name = decodeString(jobj_db["response"][0]["db_database"].ToString());
                conn_info.db_username = decodeString(jobj_db["response"][0]["db_username"].ToString());
                conn_info.db_password = decodeString(jobj_db["response"][0]["db_password"].ToString());
                conn_info.use_windows_auth = decodeString(jobj_db["response"][0]["windows_auth"].ToString());
                conn_info.windows_username = decodeString(jobj_db["response"][0]["windows_username"].ToString());
                conn_info.windows_password = decodeString(jobj_db["response"][0]["windows_password"].ToString());

                // One try covers all three timer keys, read in order: start, then end, then
                // blackout_block. If start fails to convert, end and blackout_block keep their
                // defaults. Each key is applied only when non-blank, so {"blackout_block":"true"}
                // sets just that field.
                try
                {
                    string timer_setting_string = decodeString(jobj_db["response"][0]["timer_setting"].ToString());
                    if (!timer_setting_string.Equals(""))
                    {
                        JObject timer_setting = JObject.Parse(timer_setting_string);
                        if (!getJsonObjectValue(timer_setting, "timeout_lifted_start_hhmm").Trim().Equals(""))
                        {
                            conn_info.timeout_lifted_start_h = Convert.ToInt32(getJsonObjectValue(timer_setting, "timeout_lifted_start_hhmm"));
                        }
                        if (!getJsonObjectValue(timer_setting, "timeout_lifted_end_hhmm").Trim().Equals(""))
                        {
                            conn_info.timeout_lifted_end_h = Convert.ToInt32(getJsonObjectValue(timer_setting, "timeout_lifted_end_hhmm"));
                        }
                        if (!getJsonObjectValue(timer_setting, "blackout_block").Trim().Equals(""))
                        {
                            // Convert.ToBoolean accepts only "true" or "false" in any letter case;
                            // any other text throws into the catch below.
                            conn_info.blackout_block = Convert.ToBoolean(getJsonObjectValue(timer_setting, "blackout_block"));
                        }
                    }
                }
                catch (Exception err)
                {
                    ErrorLog.UpdateLogError("Set timer setting - " + err.ToString());
                }

                // The credentials do not depend on the timer setting, so a malformed one does
                // not leave them unset.
                try
                {
                    // These properties sit at the top level of the credentials response, not under
                    // "response"[0] as the other fields do.
                    conn_info.s3_access_key = decodeString(jobj_temp_cred["AccessKeyId"].ToString());
                    conn_info.s3_secret_key = decodeString(jobj_temp_cred["SecretAccessKey"].ToString());
                    conn_info.s3_session_token = decodeString(jobj_temp_cred["SessionToken"].ToString());
                }
                catch (Exception err)
                {
                    ErrorLog.UpdateLogError("Set temporary credentials - " + err.ToString());
                }
            } // no error

            // Only the client id and the access key decide validity; the database and bucket
            // fields are not checked.
            if (!string.IsNullOrEmpty(conn_info.client_id) && !string.IsNullOrEmpty(conn_info.s3_access_key))
            {
                conn_info.is_valid = true;
            }

            return conn_info;
        }

        // replace the special characters around parameters
        internal static string decodeString(string input)
        {
            // The replacements run in sequence, so a later one sees the output of earlier ones.
            // For example, "[[pct]][[pct]]lt[[pct]][[pct]]" first becomes "%%lt%%" and then "<" at
            // the last step.
            string result = input.Replace("[[pct]]", "%");
            result = result.Replace("[[plus]]", "+");
            result = result.Replace("[[minus]]", "-");
            result = result.Replace("[[lt]]", "<");
            result = result.Replace("[[gt]]", ">");
            result = result.Replace("[[dollar]]", "$");
            result = result.Replace("[[amp]]", "&");
            result = result.Replace("[[comma]]", ",");
            result = result.Replace("[[slash]]", "/");
            result = result.Replace("[[bslash]]", @"\");
            result = result.Replace("[[colon]]", ":");
            result = result.Replace("[[semi]]", ";");
            result = result.Replace("[[equal]]", "=");
            result = result.Replace("[[question]]", "?");
            result = result.Replace("[[at]]", "@");
            result = result.Replace("[[space]]", " ");
            result = result.Replace("[[quot]]", "\"");
            result = result.Replace("[[pound]]", "#");
            result = result.Replace("[[lcurly]]", "{");
            result = result.Replace("[[rcurly]]", "}");
            result = result.Replace("[[pipe]]", "|");
            result = result.Replace("[[caret]]", "^");
            result = result.Replace("[[tilde]]", "~");
            result = result.Replace("[[accent]]", "`");

            // A second escape form for angle brackets, applied after all bracketed tokens.
            result = result.Replace("%%lt%%", "<").Replace("%%gt%%", ">");

            return result;
        }

        /// <summary>
        /// Returns "" for a null object or a missing key. A nested object or array comes back as
        /// its JSON text.
        /// </summary>
        internal static string getJsonObjectValue(JObject jobj, string obj_name)
        {
            string result = "";
            try
            {
                if (jobj != null)
                {
                    if (jobj[obj_name] != null)
                    {
                        result = jobj[obj_name].ToString();
                    }
                }
            }
            catch (Exception err)
            {
                ErrorLog.UpdateLogError("getJsonObjectValue - " + err.ToString());
            }
            return result;
        }

        internal static JObject getJsonObject(JObject jobj, string obj_name)
        {
            JObject result = null;
            try
            {
                if (jobj != null)
                {
                    if (jobj[obj_name] != null)
                    {
                        // The property's text is parsed into a fresh JObject, so a string or array
                        // value fails to parse; the error is logged and null is returned.
                        result = JObject.Parse(jobj[obj_name].ToString());
                    }
                }
            }
            catch (Exception err)
            {
                ErrorLog.UpdateLogError("getJsonObjectValue - " + err.ToString());
            }
            return result;
        }
    }
}
