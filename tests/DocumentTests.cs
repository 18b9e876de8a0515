using System;
using System.IO;
using System.Linq;
using CalreLio;
using Xunit;

namespace Enterprise.Tests
{
    public class DocumentTests
    {
        [Fact]
        public void NextGen_documents_go_to_S3_and_are_reported_to_JumpConnect()
        {
            var gv = Env.gv();
            string run = Guid.NewGuid().ToString("N");
            gv.s3_doc_sub_bucket = run;
            gv.jumpConnectAddress = Env.api.Replace("jumpagent", "jumpconnect");
            string doc = gv.processFolder + "scan.pdf";
            File.WriteAllText(doc, "document body");
            // the last row's document is missing, so its upload fails
            Env.mariadb("CREATE TABLE IF NOT EXISTS ng_docs (client_id INT, person_id VARCHAR(40), document_path VARCHAR(200), new_filename VARCHAR(80), doc_desc VARCHAR(40));"
                + "INSERT INTO ng_docs VALUES (21, 'P-1', '" + doc + "', '" + run + ".pdf', 'Lab'), (21, 'P-2', '" + doc + ".missing', '" + run + "_missing.pdf', 'Lab');");

            bool reported = new documentFunctions().getDocuments(gv, new sqlFunctions(), new webFunctions(), new s3Function(), "NextGen", "SELECT * FROM ng_docs WHERE doc_desc = '%%document_desc%%' %%custom_filter%%", "", "Lab", "AND new_filename LIKE '" + run + "%' ORDER BY new_filename");

            Assert.True(reported);
            Assert.Equal(new[] { run + "/" + run + ".pdf" }, Env.s3_keys(gv.s3_doc_bucket, run));
            Assert.Contains(Env.api_calls(), c => c["path"].ToString() == "/jumpconnect" && c["fields"]["hj_data"].ToString() == "{\"method_name\":\"addNGDocuments\",\"data\":[{\"client_id\":\"21\", \"person_id\":\"P-1\", \"s3_ngdocument_url\":\"https://galnetix.s3.amazonaws.com/" + run + "/" + run + ".pdf\"}]}");
        }

        [Fact]
        public void An_unknown_EMR_has_no_documents()
        {
            Assert.False(new documentFunctions().getDocuments(Env.gv(), new sqlFunctions(), new webFunctions(), new s3Function(), "ECW", "SELECT 1", "", "Lab", ""));
        }

        [Fact]
        public void GMT_documents_are_decompressed_and_uploaded_with_a_metadata_file()
        {
            byte[] stored;
            using (var ms = new MemoryStream())
            {
                using (var z = new ICSharpCode.SharpZipLib.Zip.Compression.Streams.DeflaterOutputStream(ms)) { z.Write(new byte[] { 60, 103, 62, 0 }, 0, 4); }
                stored = ms.ToArray();
            }
            Assert.Equal(new byte[] { 60, 103, 62, 0 }, documentFunctions.Decompress(stored));

            var gv = Env.gv();
            string run = Guid.NewGuid().ToString("N");
            gv.client_id = run;
            Directory.CreateDirectory(gv.processFolder + "gmt");
            File.WriteAllText(gv.processFolder + "gmt/" + run + ".gmt", "<?xml version=\"1.0\" ?>\n<letter/>");
            Env.mariadb("CREATE TABLE IF NOT EXISTS gmt_docs (patient_id INT, patient_name VARCHAR(40), dob DATE, document_date DATE, document_type VARCHAR(20), filename VARCHAR(80), document_id INT, seq_no INT, signed_by VARCHAR(20), signed_date DATE, enc_id INT, unique_id VARCHAR(40));"
                + "INSERT INTO gmt_docs VALUES (5, 'Ann', '1970-01-02', '2026-01-03', 'Letter', '" + run + ".gmt', 9, 1, 'Dr', '2026-01-03', 77, 'u-" + run + "');");

            Assert.True(new documentFunctions().gmt_extract(gv, new sqlFunctions(), new s3Function(), "SELECT * FROM gmt_docs WHERE filename = '" + run + ".gmt'"));

            Assert.Equal(new[] { "gmt_document/files/" + run + "/" + run + ".gmt" }, Env.s3_keys(gv.AWS_BUCKET, "gmt_document/files/" + run + "/"));
            string metadata_key = Env.s3_keys(gv.AWS_BUCKET, "gmt_document/metadata/" + run + "/").Single();
            string local = gv.processFolder + "metadata.txt";
            new s3Function().downloadS3(gv, metadata_key, gv.AWS_BUCKET, "", local);
            Assert.Equal(run + "|u-" + run + "|5|77|9|" + new DateTime(2026, 1, 3) + "|Letter|" + run + ".gmt", File.ReadAllText(local).Trim());
            Assert.False(File.Exists(gv.processFolder + "gmt/" + run + ".gmt"));
        }

        [Fact]
        public void RTF_chunks_become_text_with_their_markup()
        {
            Assert.Equal("Plain text", documentFunctions.ConvertToText(@"{\rtf1\ansi Plain text}").Trim());
            Assert.Equal("not rtf", documentFunctions.ConvertToText("not rtf"));
            Assert.Equal("Pain <b> sharp</b></b></i><br>", documentFunctions.stripRtf(@"{\rtf1\ansi\fs20 Pain \b sharp\b0\par}").Trim());
        }
    }
}
