using System;
using System.IO;
using System.Linq;
using CalreLio;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Enterprise.Tests
{
    public class TransferTests
    {
        static TransferTests()
        {
            Env.mariadb("CREATE TABLE IF NOT EXISTS xfer_rows (id INT PRIMARY KEY); DELETE FROM xfer_rows; INSERT INTO xfer_rows VALUES (1),(2),(3),(4),(5),(6),(7);");
        }

        static string file(QualeRo.GVariables gv, string name, string text)
        {
            string path = gv.processFolder + name;
            File.WriteAllText(path, text);
            return path;
        }

        static JObject limit(QualeRo.GVariables gv, string sub_bucket, string upload_type = "s3")
        {
            return new JObject { ["result_limit"] = "3", ["upload_type"] = upload_type, ["s3_bucket"] = "exports", ["s3_sub_bucket"] = sub_bucket, ["s3_region"] = "us-east-1", ["uploaded_log"] = gv.processFolder + "uploaded.log" };
        }

        [Theory]
        [InlineData("MYSQL")]
        [InlineData("ADVANTAGEDB0800")]
        public void An_export_with_a_row_limit_uploads_each_part_to_S3_and_logs_it(string db_type)
        {
            var gv = Env.gv(db_type);
            string sub_bucket = Guid.NewGuid().ToString("N");

            bool exported = new sqlFunctions().sqlExportTimeout(gv, "SELECT id FROM xfer_rows ORDER BY id", null, null, gv.processFolder + "rows.txt", false, limit(gv, sub_bucket));

            Assert.True(exported);
            Assert.Equal(new[] { "rows.txt", "rows_1.txt", "rows_2.txt" }, File.ReadAllLines(gv.processFolder + "uploaded.log"));
            Assert.Equal(new[] { sub_bucket + "/rows.txt", sub_bucket + "/rows_1.txt", sub_bucket + "/rows_2.txt" }, Env.s3_keys("exports", sub_bucket).OrderBy(k => k));
            string part = gv.processFolder + "part.txt";
            new s3Function().downloadS3(gv, "rows_2.txt", "exports", sub_bucket, part);
            Assert.Equal(new[] { "7" }, File.ReadAllLines(part));
        }

        [Theory]
        [InlineData("MYSQL")]
        [InlineData("ADVANTAGEDB0800")]
        public void Parts_whose_upload_fails_stay_beside_the_export(string db_type)
        {
            var gv = Env.gv(db_type);
            gv.FAILOVER_BUCKET = "no-such-failover-bucket";
            JObject failing = limit(gv, "parts");
            failing["s3_bucket"] = "no-such-bucket";

            new sqlFunctions().sqlExportTimeout(gv, "SELECT id FROM xfer_rows ORDER BY id", null, null, gv.processFolder + "rows.txt", false, failing);

            Assert.Equal(new[] { "1\n2\n3\n", "4\n5\n6\n", "7\n" }, new[] { "rows.txt", "rows_1.txt", "rows_2.txt" }.Select(n => Env.read(gv.processFolder + n)));
            Assert.False(File.Exists(gv.processFolder + "uploaded.log"));
        }

        [Fact]
        public void ROI_Helpers_own_export_with_a_row_limit_uploads_each_part_to_S3()
        {
            var gv = Env.gv();
            string sub_bucket = Guid.NewGuid().ToString("N");
            var roi = System.Reflection.Assembly.LoadFrom(Path.Combine(Env.bin, "ROI_Helper.exe"));
            var flags = System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic;
            object conn_info = roi.GetType("ROI_Helper.JumpStartClient").GetMethod("get_conn_info", flags).Invoke(null, new object[] { "agent-key-1" });

            object exported = roi.GetType("ROI_Helper.sql").GetMethod("sqlExport", flags).Invoke(null, new object[] { conn_info, "SELECT id FROM xfer_rows ORDER BY id", null, null, gv.processFolder + "roi.txt", false, limit(gv, sub_bucket) });

            Assert.Equal(true, exported);
            Assert.Equal(new[] { "roi.txt", "roi_1.txt", "roi_2.txt" }, File.ReadAllLines(gv.processFolder + "uploaded.log"));
            Assert.Equal(3, Env.s3_keys("exports", sub_bucket).Count);

            // with no sub bucket the parts go to the bucket's top
            roi.GetType("ROI_Helper.sql").GetMethod("sqlExport", flags).Invoke(null, new object[] { conn_info, "SELECT id FROM xfer_rows ORDER BY id", null, null, gv.processFolder + sub_bucket + ".txt", false, limit(gv, "") });
            Assert.Equal(new[] { sub_bucket + ".txt", sub_bucket + "_1.txt", sub_bucket + "_2.txt" }, Env.s3_keys("exports", sub_bucket + ".").Concat(Env.s3_keys("exports", sub_bucket + "_")).OrderBy(k => k));

            // a failed upload keeps its part beside the export and fails the export
            JObject failing = limit(gv, sub_bucket);
            failing["s3_bucket"] = "no-such-bucket";
            exported = roi.GetType("ROI_Helper.sql").GetMethod("sqlExport", flags).Invoke(null, new object[] { conn_info, "SELECT id FROM xfer_rows ORDER BY id", null, null, gv.processFolder + "kept.txt", false, failing });
            Assert.Equal(false, exported);
            Assert.Equal(new[] { "1\n2\n3\n", "4\n5\n6\n", "7\n" }, new[] { "kept.txt", "kept_1.txt", "kept_2.txt" }.Select(n => Env.read(gv.processFolder + n)));
        }

        [Fact]
        public void Updates_download_whole_keys_when_there_is_no_sub_bucket()
        {
            var gv = Env.gv();
            string bucket = "updates-" + Guid.NewGuid().ToString("N");
            using (var client = Env.s3()) { client.PutBucket(bucket); }
            Env.s3_put(bucket, "JumpAgent.exe.config", "top");
            Env.s3_put(bucket, "lib/x.dll", "nested");

            Assert.True(new s3Function().downloadUpdatesS3("testing", "testing", "testing", "us-east-1", bucket, "", gv.processFolder));

            Assert.Equal("top", File.ReadAllText(gv.processFolder + "JumpAgent.exe.config"));
            Assert.Equal("nested", File.ReadAllText(gv.processFolder + "lib/x.dll"));
        }

        [Fact]
        public void S3_calls_upload_list_read_download_tag_and_delete_under_the_agents_bucket()
        {
            var gv = Env.gv();
            var s3f = new s3Function();
            gv.AWS_SUB_BUCKET = Guid.NewGuid().ToString("N");
            string path = file(gv, "report.txt", "line one\nline two\n");

            Assert.True(s3f.uploadS3(gv, path));
            Assert.Equal(new[] { "report.txt" }, s3f.listFilesInBucket(gv, gv.AWS_BUCKET, gv.AWS_SUB_BUCKET, "us-east-1"));
            Assert.Equal("line one" + Environment.NewLine + "line two" + Environment.NewLine, s3f.read_s3_file(gv, gv.AWS_BUCKET, gv.AWS_SUB_BUCKET + "/report.txt", "us-east-1"));
            Assert.Equal(s3f.read_s3_file(gv, gv.AWS_BUCKET, gv.AWS_SUB_BUCKET + "/report.txt", "us-east-1"), s3f.read_s3_file(gv, "report.txt", gv.AWS_BUCKET, gv.AWS_SUB_BUCKET, "us-east-1"));
            Assert.Equal(filefunc.CalculateMD5(path).ToLower(), s3f.getEtag(gv, "report.txt", gv.AWS_BUCKET, gv.AWS_SUB_BUCKET, "us-east-1"));
            Assert.True(s3f.downloadS3(gv, "report.txt", "", gv.AWS_SUB_BUCKET, gv.processFolder + "a.txt"));
            Assert.True(s3f.downloadS3(gv, "report.txt", gv.AWS_BUCKET, gv.AWS_SUB_BUCKET, gv.processFolder + "b.txt", Amazon.RegionEndpoint.USEast1));
            Assert.Equal(File.ReadAllText(path), File.ReadAllText(gv.processFolder + "b.txt"));
            Assert.Equal(File.ReadAllText(path), File.ReadAllText(gv.processFolder + "a.txt"));
            Assert.True(s3f.deleteS3(gv, "report.txt"));
            Assert.Empty(s3f.listFilesInBucket(gv, gv.AWS_BUCKET, gv.AWS_SUB_BUCKET, "us-east-1"));
            Assert.Equal("", s3f.getEtag(gv, "report.txt", gv.AWS_BUCKET, gv.AWS_SUB_BUCKET, "us-east-1"));
        }

        [Fact]
        public void Deletes_with_an_empty_bucket_or_sub_bucket_use_the_agents_own()
        {
            var gv = Env.gv();
            var s3f = new s3Function();
            gv.AWS_SUB_BUCKET = Guid.NewGuid().ToString("N");
            string path = file(gv, "d.txt", "x");
            s3f.uploadS3(gv, path);

            Assert.True(s3f.deleteS3(gv, "d.txt", "", "", Amazon.RegionEndpoint.USEast1));
            Assert.Empty(Env.s3_keys(gv.AWS_BUCKET, gv.AWS_SUB_BUCKET));
            s3f.uploadS3(gv, path);
            Assert.True(s3f.deleteS3(gv, "d.txt", "", "", "us-east-1"));
            Assert.Empty(Env.s3_keys(gv.AWS_BUCKET, gv.AWS_SUB_BUCKET));
        }

        [Fact]
        public void A_failed_upload_is_retried_once_in_the_failover_bucket()
        {
            var gv = Env.gv();
            var s3f = new s3Function();
            string run = Guid.NewGuid().ToString("N");
            string path = file(gv, run + ".txt", "x");

            Assert.True(s3f.uploadS3(gv, path, "no-such-bucket", "keyed/" + run + ".txt"));
            Assert.True(s3f.uploadS3(gv, path, run + ".txt", "no-such-bucket", "endpoint", Amazon.RegionEndpoint.USEast1));
            Assert.Contains("no-such-bucket/keyed/" + run + ".txt", Env.s3_keys(gv.FAILOVER_BUCKET, "no-such-bucket/keyed/"));
            Assert.Contains("no-such-bucket/endpoint/" + run + ".txt", Env.s3_keys(gv.FAILOVER_BUCKET, "no-such-bucket/endpoint/"));

            gv.FAILOVER_BUCKET = "no-such-failover-bucket";
            Assert.False(s3f.uploadS3(gv, path, run + ".txt", "no-such-bucket", "sub", "us-east-1"));
        }

        [Fact]
        public void An_empty_file_is_not_uploaded_nor_sent_to_failover()
        {
            var gv = Env.gv();
            var s3f = new s3Function();
            string run = Guid.NewGuid().ToString("N");
            string path = file(gv, run + ".txt", "");

            Assert.False(s3f.uploadS3(gv, path, "exports", run + "/" + run + ".txt"));
            Assert.False(s3f.uploadS3(gv, path, run + ".txt", "exports", run, "us-east-1"));
            Assert.Empty(Env.s3_keys("exports", run));
            Assert.Empty(Env.s3_keys(gv.FAILOVER_BUCKET, "exports/" + run));
        }

        [Fact]
        public void SFTP_uploads_land_in_the_remote_folder_in_each_form()
        {
            var gv = Env.gv();
            var s3f = new s3Function();
            string run = Guid.NewGuid().ToString("N");
            gv.SFTPHost = gv.pgSFTPHost = "127.0.0.1";
            gv.SFTPPort = gv.pgSFTPPort = "2222";
            gv.SFTPUsername = gv.pgSFTPUsername = "sftpuser";
            gv.SFTPPassword = gv.pgSFTPPassword = "sftppw";

            Assert.True(s3f.uploadSftp(gv, "upload/", file(gv, run + "_feed.txt", "feed")));
            Assert.True(s3f.uploadSftp("127.0.0.1", 2222, "sftpuser", "sftppw", "upload", file(gv, run + "_plain.txt", "plain")));
            Assert.True(s3f.uploadPostgresSftp(gv, "upload/", file(gv, run + "_pg.txt", "pg")));
            Assert.False(s3f.uploadSftp(gv, "upload/", gv.processFolder + "missing.txt"));

            Assert.Equal("feed", File.ReadAllText("/home/sftpuser/upload/" + run + "_feed.txt"));
            Assert.Equal("plain", File.ReadAllText("/home/sftpuser/upload/" + run + "_plain.txt"));
            Assert.Equal("pg", File.ReadAllText("/home/sftpuser/upload/" + run + "_pg.txt"));
        }

        [Fact]
        public void An_export_with_a_row_limit_can_send_its_parts_by_SFTP()
        {
            var gv = Env.gv();
            string run = Guid.NewGuid().ToString("N");
            gv.s3_sftp_host = "127.0.0.1";
            gv.s3_sftp_port = 2222;
            gv.s3_sftp_user = "sftpuser";
            gv.s3_sftp_pass = "sftppw";
            gv.s3_sftp_remote_path = "upload";

            Assert.True(new sqlFunctions().sqlExportTimeout(gv, "SELECT id FROM xfer_rows ORDER BY id", null, null, gv.processFolder + run + ".txt", false, limit(gv, "", "sftp")));

            Assert.Equal("1\n2\n3\n", File.ReadAllText("/home/sftpuser/upload/" + run + ".txt"));
            Assert.Equal("7\n", File.ReadAllText("/home/sftpuser/upload/" + run + "_2.txt"));
        }
    }
}
