/*
 * Command-line tool that exports the rows of a stored SQL query and masks selected columns. It
 * takes 10 or 11 arguments and loads connection settings through JumpStartClient. It reads the
 * query text from S3 and fills two placeholders with filtered values. It runs the query through
 * sql.sqlExport into a ".temp" file, then rewrites each pipe-delimited row into the output file.
 * One column is wrapped in random padding, one list of columns is replaced by salted SHA-1 hashes,
 * and a second list by SHA-1 hashes keyed on the padded column. The raw ".temp" file is deleted
 * afterward, and errors are logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ROI_Helper
{
    class Program
    {
        /// <summary>
        /// Holds the credentials from get_conn_info that the S3 read uses.
        /// </summary>
        static JumpStartClient.ConnInfo conn_info = new JumpStartClient.ConnInfo();
        static string secret_key = "";

        /// <summary>
        /// Prefixed, with a "-", to every value in the first hash list before hashing.
        /// </summary>
        static string salt = "SALT_PLACEHOLDER";
        /// <summary>
        /// One instance for the whole run, so each create_padding call draws the next values from a
        /// single sequence.
        /// </summary>
        static Random random = new Random();

        static void Main(string[] args)
        {
            try
            {
                // Sets TLS 1.2 for every later HTTPS call in the process, both the API requests
                // and the S3 requests.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                // Argument order: key, ar_or_ph, backload, padding type, padded column, two hash
                // column lists, output path, bucket, key, and an optional region.
                if (args.Length == 10 || args.Length == 11)
                {
                    secret_key = args[0].ToString();
                    string ar_or_ph = args[1].ToString().ToUpper();
                    string backload = args[2].ToString().ToUpper();
                    string type_of_data = args[3].ToString();
                    // Column numbers arrive 1-based, so "3" selects temp[2].
                    int index_position = Convert.ToInt32(args[4].ToString()) - 1;    // start at 0
                    // Splitting "" yields one empty entry, which the loop skips, so an empty
                    // argument hashes no column.
                    List<string> fields_to_sha = args[5].ToString().Split(',').ToList();    // start from 1
                    List<string> fields_to_sha2 = args[6].ToString().Split(',').ToList(); // start from 1
                    string temp_local_filename = args[7].ToString();
                    // The raw export goes to the output path plus ".temp"; only the masked rows
                    // reach the output path itself.
                    string csv_filename = temp_local_filename + ".temp";
                    string s3_bucket = args[8].ToString();
                    string s3_key = args[9].ToString();
                    string s3_region = "us-west-2";
                    if (args.Length == 11)
                    {
                        s3_region = args[10].ToString();
                    }

                    conn_info = JumpStartClient.get_conn_info(secret_key);

                    // --- Read the SQL query from S3
                    string query_temp = S3Storage.ReadObject(conn_info, s3_bucket, s3_key, s3_region);

                    // minor modifications per official client
                    query_temp = query_temp.Replace("%%client_id%%", sql_safe_value(conn_info.client_id));
                    // Both placeholders pass through sql_safe_value, so a backload of "Y'; DROP"
                    // is inserted as "YDROP".
                    query_temp = query_temp.Replace("%%backload%%", sql_safe_value(backload));

                    // The raw export is removed in the finally block, also when a row fails.
                    try
                    {
                        // On false nothing is written and the output file is not created.
                        if (sql.sqlExport(conn_info, query_temp, null, null, csv_filename, false, null))
                        {
                            if (File.Exists(csv_filename))
                            {
                                using (StreamReader reader = new StreamReader(csv_filename))
                                {
                                    using (StreamWriter writter = new StreamWriter(temp_local_filename))
                                    {
                                        while (!reader.EndOfStream)
                                        {
                                            string row = reader.ReadLine();
                                            // Blank lines are dropped, not copied to the output.
                                            if (row != null && !row.Equals(""))
                                            {
                                                string actual_padding = create_padding(type_of_data);
                                                // Two independent 19-character paddings. For
                                                // example, numeric padding around "123" gives 19
                                                // digits, then "123", then 19 more digits, 41
                                                // characters in all, different on every row.
                                                string actual_padding1 = create_padding(type_of_data);
                                                // The row is trimmed before splitting, so fields
                                                // cannot contain '|'. A column number past the row's
                                                // field count throws, which ends the run through the
                                                // outer catch.
                                                string[] temp = row.Trim().Split('|');
                                                temp[index_position] = actual_padding + temp[index_position] + actual_padding1;
                                                foreach (string fields_to_sha_temp in fields_to_sha)
                                                {
                                                    if (!fields_to_sha_temp.Trim().Equals(""))
                                                    {
                                                        int index_position_temp = Convert.ToInt32(fields_to_sha_temp.Trim()) - 1;
                                                        temp[index_position_temp] = get_sha1(salt + "-" + temp[index_position_temp]);
                                                    }
                                                }
                                                foreach (string fields_to_sha2_temp in fields_to_sha2)
                                                {
                                                    if (!fields_to_sha2_temp.Trim().Equals(""))
                                                    {
                                                        int index_position_temp = Convert.ToInt32(fields_to_sha2_temp.Trim()) - 1;
                                                        // The key is the padded column as it stands after
                                                        // the first loop, so the hash changes from row to
                                                        // row with the random padding. A column listed in
                                                        // both lists gets its first-loop hash hashed again.
                                                        temp[index_position_temp] = get_sha1(temp[index_position] + "-" + remove_special_char(temp[index_position_temp]));
                                                    }
                                                }
                                                // Rows are rejoined with '|', keeping the trim
                                                // applied at the split.
                                                writter.WriteLine(string.Join("|", temp));
                                            }
                                        } // while
                                    }
                                }
                            }
                        } // query ran
                    }
                    finally
                    {
                        // Cleanup
                        try
                        {
                            // Runs whether the export and the rewrite succeeded or threw.
                            if (File.Exists(csv_filename))
                            {
                                File.Delete(csv_filename);
                            }
                        }
                        catch (Exception err)
                        {
                            ErrorLog.UpdateLogError("ROI_Helper cleanup temp - " + err.ToString());
                        }
                    }
                }
                else
                {
                    // Only logged; the exit code is left unchanged.
                    ErrorLog.UpdateLogError("ROI_Helper - Invalid arguments");
                }
            }
            catch (Exception err)
            {
                ErrorLog.UpdateLogError("ROI_Helper - " + err.ToString());
                // A failed run ends with a non-zero exit code, so the caller does not take it
                // for a finished output file.
                Environment.ExitCode = 1;
            }
        }

        private static string sql_safe_value(string input)
        {
            // Keeps only ASCII letters, digits, '_', '.' and '-'; null becomes "". For example,
            // "ab c'1" gives "abc1".
            return Regex.Replace(input ?? "", "[^A-Za-z0-9_.-]", "");
        }

        private static string create_padding(string type_of_padding)
        {
            int length = 19; // How many character or number of digit you want in Padding data 
            string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            // Only "number" or "numeric", in any letter case, selects digits. Any other value, ""
            // included, gives uppercase letters and digits.
            if (type_of_padding.Equals("number", StringComparison.OrdinalIgnoreCase) || type_of_padding.Equals("numeric", StringComparison.OrdinalIgnoreCase))
            {
                chars = "0123456789";
            }

            // Repeats the character set 19 times and picks one random character from each copy.
            var padding_char = new string(Enumerable.Repeat(chars, length).Select(s => s[random.Next(s.Length)]).ToArray());
            return padding_char;
        }

        private static string remove_special_char(string input)
        {
            // Strips the listed ASCII punctuation and space. Letters, digits, ':', tabs and
            // non-ASCII characters stay, so "12:30 pm" becomes "12:30pm".
            string result = input;
            result = result.Replace("~", "");
            result = result.Replace("!", "");
            result = result.Replace("@", "");
            result = result.Replace("#", "");
            result = result.Replace("$", "");
            result = result.Replace("%", "");
            result = result.Replace("^", "");
            result = result.Replace("&", "");
            result = result.Replace("*", "");
            result = result.Replace("(", "");
            result = result.Replace(")", "");
            result = result.Replace("_", "");
            result = result.Replace("+", "");

            result = result.Replace("`", "");
            result = result.Replace("-", "");
            result = result.Replace("=", "");
            result = result.Replace("[", "");
            result = result.Replace("]", "");
            result = result.Replace("{", "");
            result = result.Replace("}", "");
            result = result.Replace(";", "");
            result = result.Replace("'", "");
            result = result.Replace("\"", "");
            result = result.Replace(",", "");
            result = result.Replace(".", "");
            result = result.Replace("/", "");
            result = result.Replace("<", "");
            result = result.Replace(">", "");
            result = result.Replace("?", "");
            result = result.Replace(@"\", "");
            result = result.Replace("|", "");
            result = result.Replace(" ", "");

            return result;
        }

        private static string get_sha1(string input)
        {
            using (System.Security.Cryptography.SHA1 sha1Hash = System.Security.Cryptography.SHA1.Create())
            {

                byte[] sourceBytes = System.Text.Encoding.UTF8.GetBytes(input);
                byte[] hashBytes = sha1Hash.ComputeHash(sourceBytes);
                StringBuilder sb = new StringBuilder();
                foreach (byte b in hashBytes)
                {
                    // Each byte becomes two lowercase hex digits, so every result is 40
                    // characters.
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

    }
}
