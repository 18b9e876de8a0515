/*
 * Moves files between local disk, Amazon S3 buckets and SFTP servers with the AWS SDK and SSH.NET.
 * Most methods report the outcome as a bool or as an empty result, and log caught exceptions
 * through logging.UpdateLogError. Credentials, the default bucket and sub bucket, the region and
 * the failover targets come from the GVariables passed into most calls. Each client is created and
 * disposed inside the call that uses it, so nothing is shared between calls. Object keys are built
 * as "sub_bucket/name". The uploadS3 overloads skip empty files, and after a first failure they
 * make one retry against the failover bucket, with the original bucket and path nested in the key.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Windows.Forms;
using QualeRo;
using Amazon.S3;
using Amazon.S3.Transfer;
using Renci.SshNet;
using Renci.SshNet.Sftp;
using Renci.SshNet.Common;
using Amazon;
using Amazon.S3.IO;
using Amazon.S3.Model;
using Amazon.Runtime;

namespace CalreLio
{
    /// <summary>
    /// Holds no fields; every method works only from its arguments and the GVariables it receives,
    /// so one instance can serve any number of calls in any order.
    /// </summary>
    public class s3Function
    {
        public bool uploadS3(GVariables gv, string filename)
        {
            bool b = false;
            FileInfo fi;
            // If the file cannot be inspected, for example because it does not exist, the
            // exception is only logged and the method still goes on to the delegated upload, whose
            // own checks then decide the result.
            try
            {
                FileInfo psqlFile = new FileInfo(filename);

                /** 
                 * Treat an empty file as nothing to upload
                 */
                if (psqlFile.Length == 0)
                {
                    logging.UpdateLogError("Empty file - " + filename);
                    // Returning here skips the delegate and its failover, so an empty file gives
                    // false without any transfer or failover attempt.
                    return b;
                }
            }
            catch (Exception e1)
            {
                logging.UpdateLogError(e1.ToString());
            }

            fi = new FileInfo(filename);

            // The arguments map to remote_filename, bucket, sub_bucket and a RegionEndpoint; the
            // two false values are no_log and retry_failover, so errors are logged and one
            // failover attempt is allowed.
            b = uploadS3(gv, filename, fi.Name, gv.AWS_BUCKET, gv.AWS_SUB_BUCKET, gv.AWS_REGION, false, false);

            return b;
        }

        public bool uploadS3(GVariables gv, string source_filepath, string bucket, string key, bool retry_failover = false)
        {
            // Uploads to an exact bucket and key with no sub bucket joining, in gv.AWS_REGION. On
            // failure it calls itself once with retry_failover set, and that flag stops any
            // further recursion.
            bool b = false;

            try
            {
                FileInfo psqlFile = new FileInfo(source_filepath);

                /** 
                 * Treat an empty file as nothing to upload
                 */
                if (psqlFile.Length == 0)
                {
                    logging.UpdateLogError("Empty file - " + source_filepath);
                    return b;
                }
            }
            catch (Exception e1)
            {
                logging.UpdateLogError(e1.ToString());
            }

            try
            {
                // The using blocks dispose the TransferUtility and the client whether Upload
                // returns or throws.
                using (AmazonS3Client client = new AmazonS3Client(gv.AWS_ACCESS_KEY, gv.AWS_SECRET_KEY, gv.AWS_SESSION_TOKEN, gv.AWS_REGION))
                using (TransferUtility fileTransferUtility = new TransferUtility(client))
                {
                    TransferUtilityUploadRequest fileTransferUtilityRequest = new TransferUtilityUploadRequest
                    {
                        BucketName = bucket,
                        Key = key,
                        FilePath = source_filepath,
                        PartSize = 6291456 // 6 MB
                    };
                    // Upload blocks until the transfer ends and throws on failure, so b is set to
                    // true only after the object has been stored.
                    fileTransferUtility.Upload(fileTransferUtilityRequest);
                }

                b = true;
            }
            catch (Exception e)
            {
                // Only the failover attempt is tagged in the log, so a first failure followed by a
                // failover failure writes two stack traces, and the second is preceded by the tag.
                if (retry_failover)
                {
                    logging.UpdateLogError("Failover retry");
                }

                logging.UpdateLogError(e.ToString());
                b = false;
            }

            // The empty-file return above never reaches this step, so only a failed transfer
            // triggers failover. Example: bucket "data" and key "in/a.csv" are retried as key
            // "data/in/a.csv" in gv.FAILOVER_BUCKET.
            if (!b && !retry_failover)
            {             
                string new_key = bucket + "/" + key;

                b = uploadS3(gv, source_filepath, gv.FAILOVER_BUCKET, new_key, true);
            }

            return b;
        }

        /**
         * uploadS3 variant that accepts a region name
         */
        public bool uploadS3(GVariables gv, string source_filepath, string remote_filename, string bucket, string sub_bucket, string region, bool retry_failover = false)
        {
            // Same flow as the exact-key overload, but the key is built from sub_bucket and
            // remote_filename, and the region arrives as a name that is mapped to an endpoint.
            bool b = false;

            try
            {
                FileInfo psqlFile = new FileInfo(source_filepath);

                /** 
                 * Treat an empty file as nothing to upload
                 */
                if (psqlFile.Length == 0)
                {
                    logging.UpdateLogError("Empty file - " + source_filepath);
                    return b;
                }
            }
            catch (Exception e1)
            {
                logging.UpdateLogError(e1.ToString());
            }

            try
            {
                // sub_bucket is joined as given: "in" and "a.csv" give key "in/a.csv".
                string S3_filename = sub_bucket + "/" + remote_filename;

                // Matching is exact after upper-casing, so "us-west-2" maps to USWest2, while any
                // other text, "us-east-2" included, stays on USEast1.
                Amazon.RegionEndpoint regionEndpoint = Amazon.RegionEndpoint.USEast1;

                if (region.ToUpper().Equals("US-WEST-1"))
                {
                    regionEndpoint = Amazon.RegionEndpoint.USWest1;
                }
                else if (region.ToUpper().Equals("US-WEST-2"))
                {
                    regionEndpoint = Amazon.RegionEndpoint.USWest2;
                }

                using (AmazonS3Client client = new AmazonS3Client(gv.AWS_ACCESS_KEY, gv.AWS_SECRET_KEY, gv.AWS_SESSION_TOKEN, regionEndpoint))
                using (TransferUtility fileTransferUtility = new TransferUtility(client))
                {
                    TransferUtilityUploadRequest fileTransferUtilityRequest = new TransferUtilityUploadRequest
                    {
                        BucketName = bucket,
                        Key = S3_filename,
                        FilePath = source_filepath, 
                        PartSize = 6291456 // 6 MB
                    };
                    fileTransferUtility.Upload(fileTransferUtilityRequest);
                }

                b = true;
            }
            catch (Exception e)
            {
                if (retry_failover)
                {
                    logging.UpdateLogError("Failover retry");
                }

                logging.UpdateLogError(e.ToString());
                b = false;
            }

            if (!b && !retry_failover)
            {
                // The original bucket becomes the first folder under the failover bucket. Bucket
                // "data" with sub_bucket "in" turns into sub_bucket "data/in", so the retry key is
                // "data/in/a.csv", sent in the region named by gv.failover_region_name.
                string new_bucket = bucket + "/" + sub_bucket;

                b = uploadS3(gv, source_filepath, remote_filename, gv.FAILOVER_BUCKET, new_bucket, gv.failover_region_name, true);
            }

            return b;
        }

        /**
         * uploadS3 variant that accepts a region endpoint
         */
        public bool uploadS3(GVariables gv, string source_filepath, string remote_filename, string bucket, string sub_bucket, RegionEndpoint region_endpoint, bool no_log = false, bool retry_failover = false)
        {
            // Main upload path, also used by the single-file overload. no_log silences only the
            // transfer-failure messages; empty-file and length-read errors are logged regardless
            // of it.
            bool b = false;

            try
            {
                FileInfo psqlFile = new FileInfo(source_filepath);

                /** 
                 * Treat an empty file as nothing to upload
                 */
                if (psqlFile.Length == 0)
                {
                    logging.UpdateLogError("Empty file - " + source_filepath);
                    return b;
                }
            }
            catch (Exception e1)
            {
                logging.UpdateLogError(e1.ToString());
            }

            try
            {
                string S3_filename = sub_bucket + "/" + remote_filename;

                using (AmazonS3Client client = new AmazonS3Client(gv.AWS_ACCESS_KEY, gv.AWS_SECRET_KEY, gv.AWS_SESSION_TOKEN, region_endpoint))
                using (TransferUtility fileTransferUtility = new TransferUtility(client))
                {
                    TransferUtilityUploadRequest fileTransferUtilityRequest = new TransferUtilityUploadRequest
                    {
                        BucketName = bucket,
                        Key = S3_filename,
                        FilePath = source_filepath,
                        PartSize = 6291456 // 6 MB
                    };
                    fileTransferUtility.Upload(fileTransferUtilityRequest);
                }

                b = true;
            }
            catch (Exception e)
            {
                // With no_log set, neither the "Failover retry" tag nor the stack trace is
                // written, for the first attempt and the failover alike.
                if (!no_log)
                {
                    if (retry_failover)
                    {
                        logging.UpdateLogError("Failover retry");
                    }

                    logging.UpdateLogError("uploadS3 - " + e.ToString());
                }
                b = false;
            }

            if (!b && !retry_failover)
            {
                string new_bucket = bucket + "/" + sub_bucket;

                // Same nesting as the region-name overload: bucket "data", sub_bucket "in" and
                // file "a.csv" end up as key "data/in/a.csv" in gv.FAILOVER_BUCKET, now in
                // gv.FAILOVER_REGION. no_log is passed through unchanged.
                b = uploadS3(gv, source_filepath, remote_filename, gv.FAILOVER_BUCKET, new_bucket, gv.FAILOVER_REGION, no_log, true);
            }

            return b;
        }

        /// <summary>
        /// Deletes "AWS_SUB_BUCKET/&lt;S3_filename&gt;" from gv.AWS_BUCKET in gv.AWS_REGION. S3
        /// also answers a delete of a key that does not exist with success, so true means the
        /// request was accepted, not that an object was removed.
        /// </summary>
        public bool deleteS3(GVariables gv, string S3_filename)
        {
            bool b = false;

            try
            {
                using (AmazonS3Client client = new AmazonS3Client(gv.AWS_ACCESS_KEY, gv.AWS_SECRET_KEY, gv.AWS_SESSION_TOKEN, gv.AWS_REGION))
                {
                    DeleteObjectRequest request = new DeleteObjectRequest();
                    request.BucketName = gv.AWS_BUCKET;
                    request.Key = gv.AWS_SUB_BUCKET + "/" + S3_filename;
                    client.DeleteObject(request);
                }
                b = true;
            }
            catch (Exception e)
            {
                logging.UpdateLogError(e.ToString());
                b = false;
            }
            
            return b;
        }

        /// <summary>
        /// Like the default delete, but bucket and sub_bucket can be overridden. An empty string
        /// for either falls back to gv.AWS_BUCKET or gv.AWS_SUB_BUCKET, and the endpoint is used as
        /// passed.
        /// </summary>
        public bool deleteS3(GVariables gv, string S3_filename, string bucket, string sub_bucket, RegionEndpoint region_endpoint)
        {
            bool b = false;

            /**
             * Get the default sub_bucket if the passed sub_bucket is empty string
             */
            if (sub_bucket.Equals(""))
            {
                sub_bucket = gv.AWS_SUB_BUCKET;
            }

            /**
             * Get the default bucket if the passed bucket is empty string
             */
            if (bucket.Equals(""))
            {
                bucket = gv.AWS_BUCKET;
            }

            try
            {
                using (AmazonS3Client client = new AmazonS3Client(gv.AWS_ACCESS_KEY, gv.AWS_SECRET_KEY, gv.AWS_SESSION_TOKEN, region_endpoint))
                {
                    DeleteObjectRequest request = new DeleteObjectRequest();
                    request.BucketName = bucket;
                    request.Key = sub_bucket + "/" + S3_filename;
                    client.DeleteObject(request);
                }
                b = true;
            }
            catch (Exception e)
            {
                logging.UpdateLogError(e.ToString());
                b = false;
            }

            return b;
        }

        /// <summary>
        /// Region-name form of the previous delete. The name is mapped as in the uploads: anything
        /// other than US-WEST-1 or US-WEST-2 goes to USEast1.
        /// </summary>
        public bool deleteS3(GVariables gv, string S3_filename, string bucket, string sub_bucket, string region)
        {
            bool b = false;

            /**
             * Get the default sub_bucket if the passed sub_bucket is empty string
             */
            if (sub_bucket.Equals(""))
            {
                sub_bucket = gv.AWS_SUB_BUCKET;
            }

            /**
             * Get the default bucket if the passed bucket is empty string
             */
            if (bucket.Equals(""))
            {
                bucket = gv.AWS_BUCKET;
            }

            try
            {
                Amazon.RegionEndpoint regionEndpoint = Amazon.RegionEndpoint.USEast1;

                if (region.ToUpper().Equals("US-WEST-1"))
                {
                    regionEndpoint = Amazon.RegionEndpoint.USWest1;
                }
                else if (region.ToUpper().Equals("US-WEST-2"))
                {
                    regionEndpoint = Amazon.RegionEndpoint.USWest2;
                }

                using (AmazonS3Client client = new AmazonS3Client(gv.AWS_ACCESS_KEY, gv.AWS_SECRET_KEY, gv.AWS_SESSION_TOKEN, regionEndpoint))
                {
                    DeleteObjectRequest request = new DeleteObjectRequest();
                    request.BucketName = bucket;
                    request.Key = sub_bucket + "/" + S3_filename;
                    client.DeleteObject(request);
                }
                b = true;
            }
            catch (Exception e)
            {
                logging.UpdateLogError(e.ToString());
                b = false;
            }

            return b;
        }

        /// <summary>
        /// Uploads one local file over SFTP with the host, user and password taken from gv. It
        /// returns false when the file is missing or when connecting or uploading throws.
        /// </summary>
        public bool uploadSftp(GVariables gv, string remoteFolder, string filePath)
        {
            string host = gv.SFTPHost;
            string username = gv.SFTPUsername;
            string password = gv.SFTPPassword;

            int port = 22;
            // An empty SFTPPort keeps port 22. Any other value goes through Convert.ToInt32
            // outside any try, so a non-numeric value throws to the caller.
            if (!gv.SFTPPort.Equals(""))
            {
                port = Convert.ToInt32(gv.SFTPPort);
            }

            // The existence check comes first, so no connection is opened for a missing file.
            if (File.Exists(filePath))
            {
                using (SftpClient client = new SftpClient(host, port, username, password))
                {
                    try
                    {
                        client.Connect();

                        using (var fileStream = File.OpenRead(filePath))
                        {
                            FileInfo fi = new FileInfo(filePath);
                            // remoteFolder is used as a plain prefix, so it has to end with "/":
                            // "/in/" and "a.csv" give "/in/a.csv". Only the file's name is sent,
                            // not its local folders.
                            client.UploadFile(fileStream, remoteFolder + fi.Name);
                        }
                    }
                    catch (Exception e)
                    {
                        logging.UpdateLogError("Not Connected / Upload failed");
                        logging.UpdateLogError(e.ToString());
                        return false;
                    }
                    // Disconnect runs after a successful upload; on every path the client is
                    // disposed, which also closes a connection left open by a failure.
                    client.Disconnect();

                    return true;
                }
            }
            else
            {
                logging.UpdateLogError(filePath + " -- Doesn't exists");
                return false;
            }
        }

        /// <summary>
        /// The same upload as the gv-based version, but with explicit connection values, and
        /// remoteFolder is given a trailing "/" first.
        /// </summary>
        public bool uploadSftp(string host, int port, string username, string password, string remoteFolder, string filePath)
        {
            // Adds a trailing "/" when it is missing, so "/in" becomes "/in/". remoteFolder has to
            // be non-empty: Substring at index -1 would throw, and this runs outside the try.
            if (!remoteFolder.Substring(remoteFolder.Length-1, 1).Equals(@"/"))
            {
                remoteFolder += @"/";
            }

            if (File.Exists(filePath))
            {
                using (SftpClient client = new SftpClient(host, port, username, password))
                {
                    try
                    {
                        client.Connect();

                        using (var fileStream = File.OpenRead(filePath))
                        {
                            FileInfo fi = new FileInfo(filePath);
                            client.UploadFile(fileStream, remoteFolder + fi.Name);
                        }
                    }
                    catch (Exception e)
                    {
                        logging.UpdateLogError("Not Connected / Upload failed");
                        logging.UpdateLogError(e.ToString());
                        return false;
                    }
                    client.Disconnect();

                    return true;
                }
            }
            else
            {
                logging.UpdateLogError(filePath + " -- Doesn't exists");
                return false;
            }
        }

        /// <summary>
        /// Downloads the object at "[sub_bucket/]S3_filename" to local_filename. An empty bucket
        /// falls back to gv.AWS_BUCKET, and an empty sub_bucket makes the file name the whole key.
        /// </summary>
        public bool downloadS3(GVariables gv, string S3_filename, string bucket, string sub_bucket, string local_filename, string region = "DEFAULT")
        {
            bool b = false;

            if (bucket.Equals(""))
            {
                bucket = gv.AWS_BUCKET;
            }

            try
            {
                // Unlike the other region-name methods, any name other than US-WEST-1, US-WEST-2
                // or US-EAST-1, including the default "DEFAULT", selects gv.AWS_REGION instead of
                // USEast1.
                RegionEndpoint regionEndpoint = RegionEndpoint.USEast1;

                if (region.ToUpper().Equals("US-WEST-1"))
                {
                    regionEndpoint = RegionEndpoint.USWest1;
                }
                else if (region.ToUpper().Equals("US-WEST-2"))
                {
                    regionEndpoint = RegionEndpoint.USWest2;
                }
                else if (region.ToUpper().Equals("US-EAST-1"))
                {
                    regionEndpoint = RegionEndpoint.USEast1;
                }
                else
                {
                    // Use the default
                    regionEndpoint = gv.AWS_REGION;
                }

                using (AmazonS3Client client = new AmazonS3Client(gv.AWS_ACCESS_KEY, gv.AWS_SECRET_KEY, gv.AWS_SESSION_TOKEN, regionEndpoint))
                {
                    GetObjectRequest getObjectRequest = new GetObjectRequest();
                    getObjectRequest.BucketName = bucket;
                    if (!sub_bucket.Equals(""))
                    {
                        getObjectRequest.Key = sub_bucket + "/" + S3_filename;
                    }
                    else
                    {
                        getObjectRequest.Key = S3_filename;
                    }
                    using (GetObjectResponse response = client.GetObject(getObjectRequest))
                    {
                        // The object body is written to local_filename, and disposing the response
                        // afterwards closes its stream. A missing key or a write error lands in
                        // the catch and gives false.
                        response.WriteResponseStreamToFile(local_filename);
                    }
                }
                b = true;
            }
            catch (Exception e)
            {
                b = false;
                logging.UpdateLogError(e.ToString());
            }

            return b;
        }

        /// <summary>
        /// RegionEndpoint form of the download, with the same bucket fallback and key rule but no
        /// region-name mapping.
        /// </summary>
        public bool downloadS3(GVariables gv, string S3_filename, string bucket, string sub_bucket, string local_filename, RegionEndpoint region_endpoint)
        {
            bool b = false;

            if (bucket.Equals(""))
            {
                bucket = gv.AWS_BUCKET;
            }

            try
            {
                using (AmazonS3Client client = new AmazonS3Client(gv.AWS_ACCESS_KEY, gv.AWS_SECRET_KEY, gv.AWS_SESSION_TOKEN, region_endpoint))
                {
                    GetObjectRequest getObjectRequest = new GetObjectRequest();
                    getObjectRequest.BucketName = bucket;
                    if (!sub_bucket.Equals(""))
                    {
                        getObjectRequest.Key = sub_bucket + "/" + S3_filename;
                    }
                    else
                    {
                        getObjectRequest.Key = S3_filename;
                    }
                    using (GetObjectResponse response = client.GetObject(getObjectRequest))
                    {
                        response.WriteResponseStreamToFile(local_filename);
                    }
                }
                b = true;
            }
            catch (Exception e)
            {
                b = false;
                logging.UpdateLogError(e.ToString());
            }

            return b;
        }

        /// <summary>
        /// SFTP upload to a second server whose settings are the pg-prefixed fields of gv. Port
        /// handling and path joining match the gv-based uploadSftp.
        /// </summary>
        public bool uploadPostgresSftp(GVariables gv, string remoteFolder, string filePath)
        {
            string host = gv.pgSFTPHost;
            string username = gv.pgSFTPUsername;
            string password = gv.pgSFTPPassword;

            int port = 22;
            if (!gv.pgSFTPPort.Equals(""))
            {
                port = Convert.ToInt32(gv.pgSFTPPort);
            }

            if (File.Exists(filePath))
            {
                using (SftpClient client = new SftpClient(host, port, username, password))
                {
                    try
                    {
                        client.Connect();

                        using (var fileStream = File.OpenRead(filePath))
                        {
                            FileInfo fi = new FileInfo(filePath);
                            // The third argument allows SSH.NET to overwrite a file that already
                            // exists at the remote path.
                            client.UploadFile(fileStream, remoteFolder + fi.Name, true);
                        }
                    }
                    catch (Exception e)
                    {
                        logging.UpdateLogError("Not Connected / Upload failed");
                        logging.UpdateLogError(e.ToString());
                        return false;
                    }
                    client.Disconnect();

                    return true;
                }
            }
            else
            {
                logging.UpdateLogError(filePath + " -- Doesn't exists");
                return false;
            }
        }

        /// <summary>
        /// Lists the keys under bucket/sub_bucket and returns them relative to that folder. An
        /// empty bucket returns an empty list without contacting S3, and an exception returns
        /// whatever was gathered before it.
        /// </summary>
        public List<string> listFilesInBucket(GVariables gv, string bucket, string sub_bucket, string region)
        {
            List<string> files = new List<string>();

            try
            {
                if (!bucket.Equals(""))
                {
                    // The prefix is made to end with "/", so "reports" lists only keys under
                    // "reports/" and does not match a sibling such as "reports2/x".
                    if (!sub_bucket.Equals("") && !sub_bucket.Substring(sub_bucket.Length - 1, 1).Equals("/"))
                    {
                        sub_bucket += "/";
                    }

                    Amazon.RegionEndpoint regionEndpoint = Amazon.RegionEndpoint.USEast1;

                    if (region.ToUpper().Equals("US-WEST-1"))
                    {
                        regionEndpoint = Amazon.RegionEndpoint.USWest1;
                    }
                    else if (region.ToUpper().Equals("US-WEST-2"))
                    {
                        regionEndpoint = Amazon.RegionEndpoint.USWest2;
                    }
                    
                    using (AmazonS3Client client = new AmazonS3Client(gv.AWS_ACCESS_KEY, gv.AWS_SECRET_KEY, gv.AWS_SESSION_TOKEN, regionEndpoint))
                    {
                        ListObjectsRequest request = new ListObjectsRequest();
                        request.BucketName = bucket;
                        request.Prefix = sub_bucket;

                        ListObjectsResponse response;
                        do
                        {
                            response = client.ListObjects(request);
                            foreach (S3Object o in response.S3Objects)
                            {
                                // Only the leading prefix is removed. The folder's own marker object,
                                // whose key equals the prefix, becomes empty and is skipped.
                                if (!sub_bucket.Equals("") && !o.Key.Substring(sub_bucket.Length).Equals(""))
                                {
                                    // Example: prefix "reports/" and key "reports/x/b.csv" give
                                    // "x/b.csv"; keys in deeper folders keep their inner path.
                                    files.Add(o.Key.Substring(sub_bucket.Length));
                                }
                                else
                                {
                                    // Reached with an empty prefix, or for a folder marker under
                                    // the prefix. Keys ending in "/" are folder markers and are
                                    // left out; every other key is added whole.
                                    if (!o.Key.Substring(o.Key.Length - 1).Equals("/"))
                                    {
                                        files.Add(o.Key);
                                    }
                                }
                            }

                            // Each request resumes after the marker returned with the previous
                            // page, and the loop stops when S3 reports that the listing is no
                            // longer truncated.
                            request.Marker = response.NextMarker;
                        } while (response.IsTruncated);
                    }
                }
            }
            catch (Exception e)
            {
                logging.UpdateLogError("listFilesInBucket - " + e.ToString());
            }

            return files;
        }

        /// <summary>
        /// Returns the object's ETag without its surrounding quotes. It returns an empty string
        /// when the object does not exist or any call fails, and callers cannot tell those cases
        /// apart.
        /// </summary>
        public string getEtag(GVariables gv, string S3_filename, string bucket, string sub_bucket, string region)
        {
            string result = "";

            try
            {
                Amazon.RegionEndpoint regionEndpoint = Amazon.RegionEndpoint.USEast1;

                if (region.ToUpper().Equals("US-WEST-1"))
                {
                    regionEndpoint = Amazon.RegionEndpoint.USWest1;
                }
                else if (region.ToUpper().Equals("US-WEST-2"))
                {
                    regionEndpoint = Amazon.RegionEndpoint.USWest2;
                }

                using (AmazonS3Client client = new AmazonS3Client(gv.AWS_ACCESS_KEY, gv.AWS_SECRET_KEY, gv.AWS_SESSION_TOKEN, regionEndpoint))
                {
                    string key = S3_filename;
                    if (!sub_bucket.Equals(""))
                    {
                        key = sub_bucket + "/" + S3_filename;
                    }

                    // S3FileInfo.Exists makes its own request to S3, so an object that is found
                    // costs two round trips: the existence check and the metadata call.
                    S3FileInfo s3Info = new S3FileInfo(client, bucket, key);

                    if (s3Info.Exists)
                    {                    
                        GetObjectMetadataRequest getObjectMetadataRequest = new GetObjectMetadataRequest
                        {
                            BucketName = bucket,
                            Key = key
                        };

                        GetObjectMetadataResponse getObjectMetadataResponse = client.GetObjectMetadata(getObjectMetadataRequest);

                        string Etag = getObjectMetadataResponse.ETag;
                        // S3 returns the ETag wrapped in double quotes. Trim removes them from
                        // both ends, so "\"abc\"" becomes "abc".
                        Etag = Etag.Trim(new Char[] { '"' });
                        result = Etag;
                    }
                }
            }
            catch (Exception e)
            {
                logging.UpdateLogError("getEtag - " + e.ToString());
            }

            return result;
        }

        /// <summary>
        /// Reads the text object at an exact key and returns its content. A missing object, a read
        /// failure and an empty object all give an empty string.
        /// </summary>
        public string read_s3_file(GVariables gv, string s3_bucket, string s3_key, string region)
        {
            StringBuilder content = new StringBuilder();

            try
            {
                Amazon.RegionEndpoint regionEndpoint = Amazon.RegionEndpoint.USEast1;

                if (region.ToUpper().Equals("US-WEST-1"))
                {
                    regionEndpoint = Amazon.RegionEndpoint.USWest1;
                }
                else if (region.ToUpper().Equals("US-WEST-2"))
                {
                    regionEndpoint = Amazon.RegionEndpoint.USWest2;
                }

                using (AmazonS3Client client = new AmazonS3Client(gv.AWS_ACCESS_KEY, gv.AWS_SECRET_KEY, gv.AWS_SESSION_TOKEN, regionEndpoint))
                {
                    S3FileInfo s3Info = new S3FileInfo(client, s3_bucket, s3_key);

                    if (s3Info.Exists)
                    {
                        using (StreamReader configFile = s3Info.OpenText())
                        {
                            string line = "";

                            // Rebuilding line by line ends every line with Environment.NewLine,
                            // the last one included, so "a\nb" comes back as "a", newline, "b",
                            // newline, whatever the original line endings were.
                            while ((line = configFile.ReadLine()) != null)
                            {
                                content.AppendLine(line);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logging.UpdateLogError("read_s3_file - " + e.ToString());
            }

            return content.ToString();
        }

        /// <summary>
        /// The same read as the exact-key version, but the key is "sub_bucket/s3_filename", or
        /// s3_filename alone when sub_bucket is empty.
        /// </summary>
        public string read_s3_file(GVariables gv, string s3_filename, string bucket, string sub_bucket, string region)
        {
            StringBuilder content = new StringBuilder();

            try
            {
                Amazon.RegionEndpoint regionEndpoint = Amazon.RegionEndpoint.USEast1;

                if (region.ToUpper().Equals("US-WEST-1"))
                {
                    regionEndpoint = Amazon.RegionEndpoint.USWest1;
                }
                else if (region.ToUpper().Equals("US-WEST-2"))
                {
                    regionEndpoint = Amazon.RegionEndpoint.USWest2;
                }

                using (AmazonS3Client client = new AmazonS3Client(gv.AWS_ACCESS_KEY, gv.AWS_SECRET_KEY, gv.AWS_SESSION_TOKEN, regionEndpoint))
                {
                    string s3_key = s3_filename;
                    if (!sub_bucket.Equals(""))
                    {
                        s3_key = sub_bucket + "/" + s3_filename;
                    }

                    S3FileInfo s3Info = new S3FileInfo(client, bucket, s3_key);

                    if (s3Info.Exists)
                    {
                        using (StreamReader configFile = s3Info.OpenText())
                        {
                            string line = "";

                            while ((line = configFile.ReadLine()) != null)
                            {
                                content.AppendLine(line);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logging.UpdateLogError("read_s3_file - " + e.ToString());
            }

            return content.ToString();
        }

        /// <summary>
        /// Copies the objects found under bucket/sub_bucket into local_folder, using credentials
        /// passed in rather than taken from gv. It returns true only when the listing and every
        /// download succeed; files written before a failure stay on disk.
        /// </summary>
        public bool downloadUpdatesS3(string S3_access_key, string S3_secret_key, string S3_session_token, string region, string bucket, string sub_bucket, string local_folder)
        {
            bool b = false;

            if (!local_folder.Substring(local_folder.Length - 1, 1).Equals(@"\"))
            {
                local_folder += @"\";
            }

            try
            {
                Amazon.RegionEndpoint regionEndpoint = Amazon.RegionEndpoint.USEast1;

                if (region.ToUpper().Equals("US-WEST-1"))
                {
                    regionEndpoint = Amazon.RegionEndpoint.USWest1;
                }
                else if (region.ToUpper().Equals("US-WEST-2"))
                {
                    regionEndpoint = Amazon.RegionEndpoint.USWest2;
                }

                using (AmazonS3Client client = new AmazonS3Client(S3_access_key, S3_secret_key, S3_session_token, regionEndpoint))
                {
                    var listRequest = new ListObjectsRequest();
                    listRequest.BucketName = bucket;

                    // With a sub bucket, the "/" delimiter limits the listing to immediate
                    // children. Keys in deeper folders are grouped as common prefixes and never
                    // appear in S3Objects, so they are not downloaded.
                    if (!sub_bucket.Equals(""))
                    {
                        listRequest.Prefix = sub_bucket + "/";
                        listRequest.Delimiter = "/";
                    }                    

                    List<string> files = new List<string>();

                    // Only one ListObjects call is made, with no Marker loop as in
                    // listFilesInBucket, so only the first page of keys is processed.
                    ListObjectsResponse response = client.ListObjects(listRequest);
                    foreach (S3Object o in response.S3Objects)
                    {
                        // Only the leading "sub_bucket/" is removed. With an empty sub bucket the
                        // key is kept whole, so a nested key such as "a/b.txt" is fetched as it is.
                        string name = sub_bucket.Equals("") ? o.Key : o.Key.Substring(sub_bucket.Length + 1);
                        // The folder marker "sub_bucket/" becomes an empty name and is skipped, so
                        // no download is attempted for the folder itself.
                        if (!name.Equals(""))
                        {
                            files.Add(name);
                        }
                    }

                    foreach (string f in files)
                    {
                        var request = new GetObjectRequest();
                        request.BucketName = bucket;

                        if (!sub_bucket.Equals(""))
                        {
                            // Rebuilds the full key from the trimmed name: sub_bucket "upd" and
                            // name "app.exe" fetch "upd/app.exe" into local_folder + "app.exe".
                            request.Key = sub_bucket + "/" + f;
                        }
                        else
                        {
                            request.Key = f;
                        }

                        using (GetObjectResponse r = client.GetObject(request))
                        {
                            r.WriteResponseStreamToFile(local_folder + f);
                        }
                    }                
                }

                b = true;
            }
            catch (Exception e)
            {
                b = false;
                logging.UpdateLogError("downloadUpdatesS3 - " + e.ToString());
            }
            return b;
        }
    }
}
