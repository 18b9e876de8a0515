/*
 * Wraps the AWS S3 client for three operations. Each one builds a client from the temporary
 * credentials in a ConnInfo and maps a region name to an endpoint. upload sends a file, or text
 * through a temporary file, under sub_bucket/name. download saves an object to a local file, and
 * ReadObject returns an object's text. Every method catches and logs its errors and returns false
 * or "" instead of throwing. Only US-WEST-1 and US-WEST-2 are recognized, in any case; every other
 * region name, such as "us-east-2", falls back to US East 1.
 */
using System;
using System.IO;
using Amazon;
using Amazon.S3;
using Amazon.S3.Transfer;
using Amazon.S3.Model;

namespace ROI_Helper
{
    class S3Storage
    {
        internal static bool upload(JumpStartClient.ConnInfo conn_info, string source_filepath_or_string
            , string remote_filename, string bucket, string sub_bucket, string region)
        {
            bool result = false;
            try
            {
                // allow to send in a string instead of a filepath; then there is no way to delete as the file is always there
                bool temp_made = false;
                string source_filepath = source_filepath_or_string;

                // The GUID in "N" format is 32 hex digits without hyphens, so concurrent uploads
                // get distinct temp files.
                string temp_filepath = AppDomain.CurrentDomain.BaseDirectory + string.Format("temp_{0}.txt", Guid.NewGuid().ToString("N"));
                // Any argument that is not an existing file path is treated as content; a mistyped
                // path is uploaded as the text of the path.
                if (!File.Exists(source_filepath_or_string))
                {
                    File.WriteAllText(temp_filepath, source_filepath_or_string);
                    temp_made = true;
                    source_filepath = temp_filepath;
                }

                // An empty sub bucket puts the file at the bucket's top, under the key that
                // download reads for it.
                string full_key = sub_bucket.Equals("") ? remote_filename : sub_bucket + "/" + remote_filename;
                RegionEndpoint bucketRegion = RegionEndpoint.USEast1;
                if (region.ToUpper().Equals("US-WEST-1"))
                {
                    bucketRegion = RegionEndpoint.USWest1;
                }
                else if (region.ToUpper().Equals("US-WEST-2"))
                {
                    bucketRegion = RegionEndpoint.USWest2;
                }

                try
                {
                    // The session token must accompany the access key pair, since they come from
                    // getTemporaryCredentials.
                    using (AmazonS3Client s3_client = new AmazonS3Client(conn_info.s3_access_key, conn_info.s3_secret_key, conn_info.s3_session_token, bucketRegion))
                    {
                        TransferUtility fileTransferUtility = new TransferUtility(s3_client);
                        TransferUtilityUploadRequest request = new TransferUtilityUploadRequest
                        {
                            BucketName = bucket,
                            Key = full_key,
                            FilePath = source_filepath,
                            PartSize = 6291456 // Part size to 6 MB.
                        };

                        // Blocks until the transfer finishes or throws.
                        fileTransferUtility.Upload(request);
                        s3_client.Dispose();
                    }
                }
                finally
                {
                    // The temp file goes whether or not the transfer succeeded.
                    if (temp_made && File.Exists(source_filepath))
                    {
                        try
                        {
                            // Deletion errors are logged here and do not change the result.
                            File.Delete(source_filepath);
                        }
                        catch (Exception err)
                        {
                            ErrorLog.UpdateLogError("Delete temp - " + err.ToString());
                        }
                    }
                }

                // Reached only when the upload did not throw.
                result = true;
            }
            catch (Exception err)
            {
                ErrorLog.UpdateLogError("uploadS3 - " + err.ToString());
                result = false;
            }
            return result;
        }

        internal static bool download(JumpStartClient.ConnInfo conn_info 
            , string s3_filename, string bucket, string sub_bucket, string local_filename, string region)
        {
            bool result = false;
            try
            {
                RegionEndpoint bucketRegion = RegionEndpoint.USEast1;
                if (region.ToUpper().Equals("US-WEST-1"))
                {
                    bucketRegion = RegionEndpoint.USWest1;
                }
                else if (region.ToUpper().Equals("US-WEST-2"))
                {
                    bucketRegion = RegionEndpoint.USWest2;
                }

                // Builds the key the same way upload does, so a name uploaded with a sub bucket
                // can be read back with the same arguments.
                using (AmazonS3Client s3_client = new AmazonS3Client(conn_info.s3_access_key, conn_info.s3_secret_key, conn_info.s3_session_token, bucketRegion))
                {
                    GetObjectRequest request = new GetObjectRequest();
                    request.BucketName = bucket;
                    if (!sub_bucket.Equals(""))
                    {
                        request.Key = sub_bucket + "/" + s3_filename;
                    }
                    else
                    {
                        request.Key = s3_filename;
                    }
                    using (GetObjectResponse response = s3_client.GetObject(request))
                    {
                        response.WriteResponseStreamToFile(local_filename);
                    }
                }

                result = true;
            }
            catch (Exception err)
            {
                result = false;
                // Logged without a prefix, unlike the upload errors.
                ErrorLog.UpdateLogError(err.ToString());
            }
            return result;
        }

        /// <summary>
        /// Uses s3_key as the full object key, with no sub bucket joined on.
        /// </summary>
        internal static string ReadObject(JumpStartClient.ConnInfo conn_info, string bucket, string s3_key, string region)
        {
            try
            {
                RegionEndpoint bucketRegion = RegionEndpoint.USEast1;
                if (region.ToUpper().Equals("US-WEST-1"))
                {
                    bucketRegion = RegionEndpoint.USWest1;
                }
                else if (region.ToUpper().Equals("US-WEST-2"))
                {
                    bucketRegion = RegionEndpoint.USWest2;
                }
                using (AmazonS3Client s3_client = new AmazonS3Client(conn_info.s3_access_key, conn_info.s3_secret_key, conn_info.s3_session_token, bucketRegion))
                {
                    GetObjectRequest request = new GetObjectRequest();
                    request.BucketName = bucket;
                    request.Key = s3_key;

                    using (GetObjectResponse response = s3_client.GetObject(request))
                    {
                        using (StreamReader reader = new StreamReader(response.ResponseStream))
                        {
                            string contents = reader.ReadToEnd();
                            // Returning here disposes the reader, the response and the client in
                            // turn.
                            return contents;
                        }
                    }
                }
            }
            catch (Exception err)
            {
                ErrorLog.UpdateLogError(err.ToString());
            }
            // Reached only after an error, so an empty object and a failed read both return "".
            return "";
        }
    }
}
