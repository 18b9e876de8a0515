/*
 * Collects clinical documents from database queries, stores them in S3 and records what was
 * stored. getDocuments picks an exporter by EMR name: ng_documents uploads files whose local paths
 * come straight from the query rows, while allscriptpro_documents first builds an HTML file per
 * encounter from chunked RTF text via stripRtf and ConvertToText. Both exporters build one JSON
 * array of client, person and S3 URL entries and pass it to web.addNGDocuments only when at least
 * one upload succeeded. gmt_extract fetches compressed blobs through getGmtByte, inflates them
 * with Decompress and ReadFullStream, uploads each file, and appends a pipe-delimited line per
 * upload to a metadata file that is uploaded after the loop.
 */
using QualeRo;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace CalreLio
{
    /// <summary>
    /// Has no fields, so each method works only from its arguments and the database, S3, web and
    /// logging calls it makes.
    /// </summary>
    public class documentFunctions
    {
        /// <summary>
        /// Returns false without doing any work when emr_name matches neither literal; otherwise
        /// returns whatever the chosen exporter returns.
        /// </summary>
        public bool getDocuments(GVariables gv, sqlFunctions sql, webFunctions web, s3Function uploader, string emr_name, string sql_statement, string access_id, string document_name, string custom_filter)
        {
            bool flow = false;

            // The name is upper-cased before comparing with an upper-case literal, so any casing
            // of the same name selects this branch.
            if (emr_name.ToUpper().Equals("NEXTGEN"))
            {
                logging.UpdateLog("getDocuments NextGen", gv.debugMode);
                flow = ng_documents(gv, sql, web, uploader, access_id, sql_statement, document_name, custom_filter);
            }
            else if (emr_name.ToUpper().Equals("ALLSCRIPTS PRO"))
            {
                logging.UpdateLog("getDocuments Allscripts Pro", gv.debugMode);
                flow = allscriptpro_documents(gv, sql, web, uploader, access_id, sql_statement, document_name, custom_filter);
            }

            return flow;
        }

        /// <summary>
        /// Returns true only when at least one row's file uploaded and addNGDocuments then reported
        /// success; any exception along the way is logged and yields false.
        /// </summary>
        public bool ng_documents(
            GVariables gv
            , sqlFunctions sql
            , webFunctions web
            , s3Function uploader
            , string access_id
            , string sql_statement
            , string document_name
            , string custom_filter
            )
        {
            bool flow = false;

            try
            {
                // Plain string substitution replaces every occurrence of each token before the
                // statement runs, and no parameter arrays are passed.
                DataSet ds = sql.ConnectToSqlTimeout(gv, "0", sql_statement.Replace("%%document_desc%%", document_name).Replace("%%custom_filter%%", custom_filter), null, null, false);
                StringBuilder sbJson = new StringBuilder();

                if (ds != null)
                {
                    if (ds.Tables.Count > 0 && ds.Tables[0] != null)
                    {
                        // The envelope is opened here and closed after the loop regardless of
                        // outcome, so sbJson is always a complete object, with an empty data array
                        // when nothing uploaded.
                        sbJson.Append("{\"method_name\":\"addNGDocuments\",\"data\":[");

                        // Counts successful uploads; it decides both comma placement and whether
                        // anything is posted at the end.
                        int upload_flow = 0;

                        // Rows come from the last result table, so a statement returning several
                        // result sets contributes only its final one.
                        foreach (DataRow dr in ds.Tables[ds.Tables.Count - 1].Rows)
                        {
                            // Each row must supply document_path (the local source file) and
                            // new_filename (the object name); a missing column throws into the
                            // outer catch, which ends the loop, so later rows are not uploaded.
                            if (uploader.uploadS3(gv, dr["document_path"].ToString(), dr["new_filename"].ToString(), gv.s3_doc_bucket, gv.s3_doc_sub_bucket, gv.s3_doc_region, false, false))
                            {
                                upload_flow++;

                                string uploadLocation = "https://" + gv.s3_doc_bucket + ".s3.amazonaws.com/" + gv.s3_doc_sub_bucket + "/" + dr["new_filename"].ToString();

                                // Each entry after the first is preceded by a comma, so a failed
                                // upload leaves no trailing comma behind.
                                if (upload_flow > 1)
                                {
                                    sbJson.Append(",");
                                }
                                // client_id and person_id are taken from the same row as the
                                // uploaded file, so each entry pairs one file with its owner.
                                sbJson.Append("{\"client_id\":\"" + dr["client_id"].ToString() + "\", \"person_id\":\"" + dr["person_id"].ToString() + "\", \"s3_ngdocument_url\":\"" + uploadLocation + "\"}");
                            }
                        }

                        sbJson.Append("]}");

                        // Logged before the post, including the case where no upload succeeded and
                        // nothing is sent.
                        logging.UpdateLog(sbJson.ToString(), gv.debugMode);

                        if (upload_flow > 0)
                        {
                            // flow reflects the post's result, not the upload count; with zero
                            // uploads it stays false.
                            flow = web.addNGDocuments(gv, sbJson.ToString());
                        }
                    }
                }
            }
            catch (Exception err)
            {
                // The post is the last step in the try, so an exception anywhere before or during
                // it leaves flow false.
                logging.UpdateLogError("ng_documents - " + err.ToString());
            }

            return flow;
        }

        /// <summary>
        /// For each encounter row, writes an HTML document from that encounter's chunks, fetched by
        /// a second parameterised query, uploads it, and records success in the same JSON shape and
        /// method_name that ng_documents uses. Return value and failure handling follow
        /// ng_documents: true only after at least one upload and a successful post.
        /// </summary>
        public bool allscriptpro_documents(
            GVariables gv
            , sqlFunctions sql
            , webFunctions web
            , s3Function uploader
            , string access_id
            , string sql_statement
            , string document_name
            , string custom_filter
            )
        {
            bool flow = false;

            try
            {
                DataSet ds = sql.ConnectToSqlTimeout(gv, "0", sql_statement.Replace("%%document_desc%%", document_name).Replace("%%custom_filter%%", custom_filter), null, null, false);
                StringBuilder sbJson = new StringBuilder();

                if (ds != null)
                {
                    // Unlike ng_documents, the null check here looks at the same last table that
                    // the loop reads.
                    if (ds.Tables.Count > 0 && ds.Tables[ds.Tables.Count - 1] != null)
                    {
                        sbJson.Append("{\"method_name\":\"addNGDocuments\",\"data\":[");

                        int upload_flow = 0;

                        foreach (DataRow dr in ds.Tables[ds.Tables.Count - 1].Rows)
                        {
                            // Each outer row must supply enc_code, provider_name, enc_date,
                            // enc_filed_datetime, person_id and client_id; a missing one throws
                            // into the outer catch and stops further rows.
                            string enc_code = dr["enc_code"].ToString();
                            string provider_name = dr["provider_name"].ToString();
                            string enc_date = dr["enc_date"].ToString();
                            string enc_filed_datetime = dr["enc_filed_datetime"].ToString();
                            string person_id = dr["person_id"].ToString();

                            // file_name is the local path and html_name the same name without the
                            // folder, used as the object key; for example "d1", "P7", "E3",
                            // "Note", "t9" give d1_P7_E3_Note_t9.html. processFolder is
                            // concatenated directly, so it must end with a separator.
                            string file_name = gv.processFolder + enc_date + "_" + person_id + "_" + enc_code + "_" + document_name + "_" + enc_filed_datetime + ".html";
                            string html_name = enc_date + "_" + person_id + "_" + enc_code + "_" + document_name + "_" + enc_filed_datetime + ".html";

                            // Holds the previous chunk's section title so a header is written only
                            // when the section changes; starting empty means the first non-empty
                            // title always gets one.
                            string titlechecker = "";

                            // Removes any leftover file of the same name before the piecewise
                            // writes below start building the document.
                            if (File.Exists(file_name))
                            {
                                File.Delete(file_name);
                            }

                            logging.writeFile(file_name, "<html>");
                            // Defines the three CSS classes used by the spans written below:
                            // subtitleHeader and subtitleTime for section headers, signedBy for
                            // the closing line.
                            logging.writeFile(file_name, "<head>        \r\n\t                                                            <style>\r\n                                                                    .signedBy{\r\n\t\t\t                                                            font-size: 12px;\r\n\t\t                                                            }\r\n                                                                    .subtitleTime{\r\n\t\t\t                                                            font-size: 16px;\r\n\t\t                                                            }\r\n\t\t                                                            .subtitleHeader{\r\n\t\t\t                                                            font-size: 18px;\r\n\t\t\t                                                            color:#6C0;\r\n\t\t                                                            }\r\n\t                                                            </style>  \r\n                                                            </head>");
                            logging.writeFile(file_name, "<body>");

                            // Returns rows only for signed encounters, so an unsigned encounter
                            // still produces an HTML file holding just the signature line. The
                            // section title falls back from the history category title to the
                            // dictionary description, with two titles renamed. Ordering by
                            // CHUNK_TYPE first keeps each section's chunks together, which the
                            // titlechecker logic depends on, and a sequence of 0 is output and
                            // sorted as 100 rather than first. A special character is replaced
                            // with a ^2^ marker that stripRtf later turns into superscript markup.
                            string sql_statement2 = @"SELECT 'sub_title' = 
                                                    CASE ISNULL(hc.TITLE, dm.DICT_DESCRIPTION)
                                                        WHEN 'Chief Complaint' THEN 'History of Present Illness'
                                                        WHEN 'A&P' THEN 'Assessment & Plan'
                                                        ELSE ISNULL(hc.TITLE, dm.DICT_DESCRIPTION)
                                                    END
                                                    , REPLACE(cc.CHUNK_TEXT, NCHAR(178) COLLATE SQL_Latin1_General_CP1_CS_AS, '^2^') AS 'text'
                                                    , CONVERT(VARCHAR(10), cc.CHUNK_DATE, 101) + ' ' + CAST(CAST(cc.CHUNK_DATE AS TIME)AS VARCHAR(5)) + ' ' + SUBSTRING(CONVERT(VARCHAR(30), GETDATE(), 9), 25, 2) AS 'date'
                                                    , 'chunk_seq' = 
                                                    CASE cc.CHUNK_SEQ
                                                        WHEN '0' THEN '100'
                                                        ELSE cc.CHUNK_SEQ
                                                    END
                                                    , HPSITE.CAREGIVER_GetName(e.IMREPROV_CODE) AS 'provider_name'
                                                    FROM HPSITE.ENCOUNTER e (NOLOCK)
                                                        JOIN HPSITE.CONTACT c (NOLOCK)
                                                        ON c.IMREENC_CODE = e.IMREENC_CODE
                                                        JOIN HPSITE.CONTACTCHUNKS cc (NOLOCK)
                                                        ON c.IMRECONTACT_CODE = cc.IMRECONTACT_CODE
                                                        LEFT JOIN HPSITE.HISTORYCATEGORY hc (NOLOCK)
                                                        ON hc.CHUNKTYPE_CODE = cc.CHUNK_TYPE
                                                        LEFT JOIN hpsystem.DICTIONARIES_MASTER dm (NOLOCK)
                                                        ON dm.DICT_TYPE = 'CHUNKTYPE'
                                                            AND dm.DICT_CODE = cc.CHUNK_TYPE
                                                    WHERE e.ENC_SIGNED = 1
                                                        AND e.IMREENC_CODE = @enc_code
                                                    ORDER BY cc.CHUNK_TYPE
                                                    , CASE cc.CHUNK_SEQ
                                                        WHEN '0' THEN '100'
                                                        ELSE cc.CHUNK_SEQ
                                                    END
                                                    , cc.CHUNK_SEQ";

                            // Names and values are paired by index, so both arrays must stay the
                            // same length; enc_code goes to the query as a parameter, not as text.
                            int tmpCnt2 = 1;
                            string[] paramname2 = new string[tmpCnt2];
                            string[] param2 = new string[tmpCnt2];
                            paramname2[0] = "@enc_code";
                            param2[0] = enc_code;

                            DataSet ds2 = sql.ConnectToSqlTimeout(gv, "0", sql_statement2, paramname2, param2, false);

                            foreach (DataRow dr2 in ds2.Tables[0].Rows)
                            {
                                string sub_title = dr2["sub_title"].ToString();
                                string text = dr2["text"].ToString();
                                string date = dr2["date"].ToString();

                                // The comparison ignores case. For titles "Vitals", "VITALS",
                                // "Plan" headers appear for Vitals and Plan only; for "Vitals",
                                // "", "Vitals" the header appears twice, because the empty title
                                // resets titlechecker.
                                if (!sub_title.Equals("") && !titlechecker.ToUpper().Equals(sub_title.ToUpper()))
                                {
                                    logging.writeFile(file_name, "<br><span class='subtitleHeader'>" + sub_title + "</span><span class='subtitleTime'> (" + date + ")</span>");
                                }

                                // Updated even when sub_title is empty, which is what lets an
                                // empty title break a run of identical titles.
                                titlechecker = sub_title;

                                // Each chunk is written separately, so a section's chunks follow
                                // one another under its single header.
                                logging.writeFile(file_name, stripRtf(text));
                            }

                            // Uses provider_name from the outer encounter row, not the
                            // provider_name column of the chunk query.
                            logging.writeFile(file_name, "<br><span class='signedBy'>Signed electronically by " + provider_name + "</span>");
                            logging.writeFile(file_name, "</body>");
                            logging.writeFile(file_name, "</html>");

                            // Uploads to the same bucket, sub bucket and region settings as
                            // ng_documents, with html_name as the object key.
                            if (uploader.uploadS3(gv, file_name, html_name, gv.s3_doc_bucket, gv.s3_doc_sub_bucket, gv.s3_doc_region, false, false))
                            {
                                upload_flow++;

                                string uploadLocation = "https://" + gv.s3_doc_bucket + ".s3.amazonaws.com/" + gv.s3_doc_sub_bucket + "/" + html_name;

                                // Each entry after the first is preceded by a comma, so a failed
                                // upload leaves no trailing comma behind.
                                if (upload_flow > 1)
                                {
                                    sbJson.Append(",");
                                }
                                sbJson.Append("{\"client_id\":\"" + dr["client_id"].ToString() + "\", \"person_id\":\"" + dr["person_id"].ToString() + "\", \"s3_ngdocument_url\":\"" + uploadLocation + "\"}");

                                // The local HTML is removed only after a successful upload; after
                                // a failed upload it stays until the next run with the same name
                                // deletes it before rebuilding. A failed delete is logged and does
                                // not stop the loop.
                                if (File.Exists(file_name))
                                {
                                    try
                                    {
                                        File.Delete(file_name);
                                    }
                                    catch (Exception e)
                                    {
                                        logging.UpdateLogError("File Delete - " + e.ToString());
                                    }
                                }
                            }
                        }

                        sbJson.Append("]}");

                        logging.UpdateLog(sbJson.ToString(), gv.debugMode);

                        if (upload_flow > 0)
                        {
                            flow = web.addNGDocuments(gv, sbJson.ToString());
                        }
                    }
                }
            }
            catch (Exception err)
            {
                logging.UpdateLogError("allscriptpro_documents - " + err.ToString());
            }

            return flow;
        }

        /// <summary>
        /// Writes each document under processFolder\gmt\, uploads it to AWS_BUCKET under
        /// gmt_document/files/&lt;client_id&gt;, and records a metadata line, then uploads the
        /// metadata file to gmt_document/metadata/&lt;client_id&gt;. Per-row exceptions are caught
        /// inside the loop, so the method returns true even when some rows failed; only an error
        /// outside the loop, such as the query or folder creation failing, gives false.
        /// </summary>
        public bool gmt_extract(GVariables gv, sqlFunctions sql, s3Function uploader, string sql_statement)
        {
            bool flow = false;

            try
            {
                // Uses a backslash separator, so the folder layout assumes Windows-style paths.
                string filePath = gv.processFolder + "gmt\\";

                if (!Directory.Exists(filePath))
                {
                    Directory.CreateDirectory(filePath);
                }

                // The timestamp has one-second precision; two runs in the same second share one
                // metadata file name, and metadata() appends rather than overwrites.
                string date = DateTime.Now.ToString("yyyyMMddHHmmss");

                string meta_filename = "metadata_" + date + ".txt";
                string meta_filepath = filePath + meta_filename;

                // metapath holds the destination for the document files and path the destination
                // for the metadata file.
                string metapath = "gmt_document/files/" + gv.client_id;
                string path = "gmt_document/metadata/" + gv.client_id;

                DataSet ds = sql.ConnectToSqlTimeout(gv, "0", sql_statement, null, null, false);

                foreach (DataRow dr in ds.Tables[0].Rows)
                {
                    try
                    {
                        string patient_id = dr["patient_id"].ToString();
                        string patient_name = dr["patient_name"].ToString();
                        string dob = dr["dob"].ToString();
                        string document_date = dr["document_date"].ToString();
                        string document_type = dr["document_type"].ToString();
                        string name = dr["filename"].ToString();
                        // row_num carries the document_id column and is passed to getGmtByte as
                        // @DocumentID together with seq_no.
                        string row_num = dr["document_id"].ToString();
                        string seq_no = dr["seq_no"].ToString();
                        string signed_user = dr["signed_by"].ToString();
                        string signed_date = dr["signed_date"].ToString();
                        string enc_id = dr["enc_id"].ToString();
                        string unique_id = dr["unique_id"].ToString();

                        string fullpath_gmt = filePath + name;

                        // A file already present locally is not fetched again and is uploaded
                        // as-is.
                        if (!File.Exists(fullpath_gmt))
                        {
                            // The list holds at most one blob because of TOP 1; an empty list
                            // writes no file, so the row is skipped below without an upload or a
                            // metadata line.
                            List<byte[]> converted_document_letter = getGmtByte(gv, sql, row_num, seq_no);

                            foreach (byte[] data_convert in converted_document_letter)
                            {
                                byte[] letterbyte = Decompress(data_convert);
                                // Drops the last byte of the inflated data, e.g. 1000 inflated
                                // bytes are written as 999. An empty inflate result makes the
                                // length -1, which throws and is logged by the per-row catch.
                                byte[] letterbyte1 = new byte[letterbyte.Length - 1];
                                System.Array.Copy(letterbyte, 0, letterbyte1, 0, letterbyte.Length - 1);

                                File.WriteAllBytes(fullpath_gmt, letterbyte1);

                                if (File.Exists(fullpath_gmt))
                                {
                                    try
                                    {
                                        string curFile = System.IO.File.ReadAllText(fullpath_gmt);

                                        // The declaration is prepended only when the text contains
                                        // none anywhere, and the file is read again to build the
                                        // new text.
                                        if (!curFile.Contains(@"<?xml version="))
                                        {
                                            curFile = "<?xml version=\"1.0\" ?>\n" + System.IO.File.ReadAllText(fullpath_gmt);
                                        }

                                        // Removes every run of characters outside 0–127, e.g.
                                        // "café" becomes "caf", so the file written back holds
                                        // only ASCII.
                                        curFile = System.Text.RegularExpressions.Regex.Replace(curFile, @"[^\u0000-\u007F]+", string.Empty);
                                        System.IO.File.WriteAllText(fullpath_gmt, curFile);
                                    }
                                    catch (Exception err)
                                    {
                                        logging.UpdateLogError("Add XML Header - " + err.ToString());
                                    }
                                }
                            }
                        }

                        if (File.Exists(fullpath_gmt))
                        {
                            // This call passes the fixed region "us-west-2" and one boolean fewer
                            // than the document uploads above.
                            if (uploader.uploadS3(gv, fullpath_gmt, name, gv.AWS_BUCKET, metapath, "us-west-2", false))
                            {
                                // Fields are written in the order client_id, unique_id,
                                // patient_id, enc_id, document_id, document_date, document_type,
                                // filename, e.g. C1|U9|P4|E2|D5|…|…|x.gmt, and only for files
                                // whose upload succeeded.
                                StringBuilder sbMeta = new StringBuilder();

                                sbMeta.Append(gv.client_id);
                                sbMeta.Append("|");
                                sbMeta.Append(unique_id);
                                sbMeta.Append("|");
                                sbMeta.Append(patient_id);
                                sbMeta.Append("|");
                                sbMeta.Append(enc_id);
                                sbMeta.Append("|");
                                sbMeta.Append(row_num);
                                sbMeta.Append("|");
                                sbMeta.Append(document_date);
                                sbMeta.Append("|");
                                sbMeta.Append(document_type);
                                sbMeta.Append("|");
                                sbMeta.Append(name);

                                metadata(meta_filepath, sbMeta.ToString());
                            }

                            // The local file is deleted whatever the upload result, so on the next
                            // run a failed document is fetched and converted again instead of
                            // being reused.
                            try
                            {
                                File.Delete(fullpath_gmt);
                            }
                            catch (Exception err)
                            {
                                logging.UpdateLogError("Delete local file - " + err.ToString());
                            }
                        }
                    }
                    catch (Exception err)
                    {
                        // Catching per row keeps one bad document from stopping the rest.
                        logging.UpdateLogError("document_id " + dr["document_id"].ToString() + " - " + err.ToString());
                    }
                }

                // The upload result is ignored; flow becomes true either way.
                uploader.uploadS3(gv, meta_filepath, meta_filename, gv.AWS_BUCKET, path, "us-west-2", false);

                try
                {
                    File.Delete(meta_filepath);
                }
                catch (Exception err)
                {
                    logging.UpdateLogError("Delete metadata file - " + err.ToString());
                }

                flow = true;
            }
            catch (Exception err)
            {
                logging.UpdateLogError("gmt_extract - " + err.ToString());
            }

            return flow;
        }

        /// <summary>
        /// Replacement order matters: \pard precedes \par, or "\pard" would become "…&lt;br&gt;d";
        /// \fs10–\fs24 precede \fs1–\fs9, or "\fs12" would first lose "\fs1" and leave "2"; \b0 and
        /// \i0 precede \b and \i for the same reason. ConvertToText then runs on the already-tagged
        /// string, and any remaining braces are removed last.
        /// </summary>
        public static string stripRtf(string strInput)
        {
            strInput = strInput.Replace(@"\pard", @"</b></i><br>");
            strInput = strInput.Replace(@"\par", @"</b></i><br>");
            strInput = strInput.Replace(@"\f9", "");
            strInput = strInput.Replace(@"\fs10", "");
            strInput = strInput.Replace(@"\fs11", "");
            strInput = strInput.Replace(@"\fs12", "");
            strInput = strInput.Replace(@"\fs13", "");
            strInput = strInput.Replace(@"\fs14", "");
            strInput = strInput.Replace(@"\fs15", "");
            strInput = strInput.Replace(@"\fs16", "");
            strInput = strInput.Replace(@"\fs17", "");
            strInput = strInput.Replace(@"\fs18", "");
            strInput = strInput.Replace(@"\fs19", "");
            strInput = strInput.Replace(@"\fs20", "");
            strInput = strInput.Replace(@"\fs21", "");
            strInput = strInput.Replace(@"\fs22", "");
            strInput = strInput.Replace(@"\fs23", "");
            strInput = strInput.Replace(@"\fs24", "");
            strInput = strInput.Replace(@"\fs1", "");
            strInput = strInput.Replace(@"\fs2", "");
            strInput = strInput.Replace(@"\fs3", "");
            strInput = strInput.Replace(@"\fs4", "");
            strInput = strInput.Replace(@"\fs5", "");
            strInput = strInput.Replace(@"\fs6", "");
            strInput = strInput.Replace(@"\fs7", "");
            strInput = strInput.Replace(@"\fs8", "");
            strInput = strInput.Replace(@"\fs9", "");
            strInput = strInput.Replace(@"\b0", @"</b>");
            strInput = strInput.Replace(@"\b", @"<b>");
            strInput = strInput.Replace(@"\i0", @"</i>");
            strInput = strInput.Replace(@"\i", @"<i>");
            strInput = strInput.Replace(@"^2^", @"<sup>2</sup>");
            strInput = strInput.Replace(@"\li0", @"");
            // Indents are rendered as non-breaking spaces, three for \li250 and six for \li500,
            // while \li0 is simply removed.
            strInput = strInput.Replace(@"\li250", @"&nbsp;&nbsp;&nbsp;");
            strInput = strInput.Replace(@"\li500", @"&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;");
            strInput = ConvertToText(strInput);
            strInput = strInput.Replace(@"{", @"");
            strInput = strInput.Replace(@"}", @"");
            return strInput;
        }

        /// <summary>
        /// Parses the input as RTF with a Windows Forms RichTextBox and returns its plain text; any
        /// exception, such as input that is not valid RTF, returns the input unchanged.
        /// </summary>
        public static String ConvertToText(string rtf)
        {
            try
            {
                using (var rtBox = new System.Windows.Forms.RichTextBox())
                {
                    rtBox.Rtf = rtf;
                    return rtBox.Text;
                }
            }
            catch
            {
                return rtf;
            }
        }

        public static List<byte[]> getGmtByte(GVariables gv, sqlFunctions sql, string row_num, string seq_no)
        {
            List<byte[]> byteresults = new List<byte[]>();

            try
            {
                string sql_statement1 = @"SELECT TOP 1 DocImage
                                        FROM (
                                        SELECT DocImage
                                        , cb.SequenceNumber
                                        , 0 AS priority_order
                                        FROM ClinicalDocuments cd (NOLOCK)
                                          JOIN ClinicalBin cb (NOLOCK)
                                            ON cb.DocumentID = cd.DocumentID
                                              AND cb.SequenceNumber = cd.SequenceNumber
                                              AND cb.BinTypeID = '1005'
                                          JOIN Patient pt (NOLOCK)
                                            ON pt.PatientID = cd.PatientID
                                          JOIN Person p (NOLOCK)
                                            ON p.PersonID = pt.PersonID
                                          JOIN ClinicalDocTypes cdt (NOLOCK)
                                            ON cdt.DocTypeID = cd.DocTypeID
                                        WHERE cd.FileType = 'gmt'
                                          AND cd.DocumentID = @DocumentID
                                          AND cd.SequenceNumber = @seq_no
                                        UNION ALL
                                        SELECT DocImage
                                        , cb.SequenceNumber
                                        , 1 AS priority_order
                                        FROM ClinicalDocuments cd (NOLOCK)
                                          JOIN ClinicalBinArc cb (NOLOCK)
                                            ON cb.DocumentID = cd.DocumentID
                                              AND cb.SequenceNumber = cd.SequenceNumber
                                              AND cb.BinTypeID = '1005'
                                          JOIN Patient pt (NOLOCK)
                                            ON pt.PatientID = cd.PatientID
                                          JOIN Person p (NOLOCK)
                                            ON p.PersonID = pt.PersonID
                                          JOIN ClinicalDocTypes cdt (NOLOCK)
                                            ON cdt.DocTypeID = cd.DocTypeID
                                        WHERE cd.FileType = 'gmt'
                                          AND cd.DocumentID = @DocumentID
                                          AND cd.SequenceNumber = @seq_no
                                        UNION ALL
                                        SELECT DocImage
                                        , cb.SequenceNumber
                                        , 2 AS priority_order
                                        FROM ClinicalDocuments cd (NOLOCK)
                                          JOIN ClinicalBin cb (NOLOCK)
                                            ON cb.DocumentID = cd.DocumentID
                                              AND cb.SequenceNumber = cd.SequenceNumber
                                              AND cb.BinTypeID = '1004'
                                          JOIN Patient pt (NOLOCK)
                                            ON pt.PatientID = cd.PatientID
                                          JOIN Person p (NOLOCK)
                                            ON p.PersonID = pt.PersonID
                                          JOIN ClinicalDocTypes cdt (NOLOCK)
                                            ON cdt.DocTypeID = cd.DocTypeID
                                        WHERE cd.FileType = 'gmt'
                                          AND cd.DocumentID = @DocumentID
                                          AND cd.SequenceNumber = @seq_no
                                        UNION ALL
                                        SELECT DocImage
                                        , cb.SequenceNumber
                                        , 3 AS priority_order
                                        FROM ClinicalDocuments cd (NOLOCK)
                                          JOIN ClinicalBinArc cb (NOLOCK)
                                            ON cb.DocumentID = cd.DocumentID
                                              AND cb.SequenceNumber = cd.SequenceNumber
                                              AND cb.BinTypeID = '1004'
                                          JOIN Patient pt (NOLOCK)
                                            ON pt.PatientID = cd.PatientID
                                          JOIN Person p (NOLOCK)
                                            ON p.PersonID = pt.PersonID
                                          JOIN ClinicalDocTypes cdt (NOLOCK)
                                            ON cdt.DocTypeID = cd.DocTypeID
                                        WHERE cd.FileType = 'gmt'
                                          AND cd.DocumentID = @DocumentID
                                          AND cd.SequenceNumber = @seq_no
                                        ) tbl
                                        ORDER BY SequenceNumber DESC, priority_order";

                // Names and values are paired by index, matching the two placeholders in the
                // query.
                int tmpCnt1 = 2;
                string[] paramname1 = new string[tmpCnt1];
                string[] param1 = new string[tmpCnt1];
                paramname1[0] = "@DocumentID";
                paramname1[1] = "@seq_no";
                param1[0] = row_num;
                param1[1] = seq_no;

                DataSet ds1 = sql.ConnectToSqlTimeout(gv, "0", sql_statement1, paramname1, param1, false);
                foreach (DataRow dr in ds1.Tables[0].Rows)
                {
                    byteresults.Add((byte[])dr["DocImage"]);
                }

                return byteresults;
            }
            catch (Exception err)
            {
                logging.UpdateLogError("getGmtByte - " + err.ToString());
            }

            return null;
        }

        /// <summary>
        /// Inflates the whole array with SharpZipLib's InflaterInputStream, which by default
        /// expects a zlib header; both streams are disposed before the result is returned.
        /// </summary>
        public static byte[] Decompress(byte[] bytInput)
        {
            using (var stream = new MemoryStream(bytInput, 0, bytInput.Length))
            {
                byte[] writeData = null;

                using (Stream s = new ICSharpCode.SharpZipLib.Zip.Compression.Streams.InflaterInputStream(stream))
                {
                    writeData = ReadFullStream(s);
                }

                return writeData;
            }
        }

        /// <summary>
        /// Copies the stream in 32 KB reads until Read returns 0; for example 70,000 bytes arrive
        /// as reads of 32768, 32768 and 4464 bytes and end on the fourth read.
        /// </summary>
        public static byte[] ReadFullStream(Stream stream)
        {
            byte[] buffer = new byte[32768];
            using (MemoryStream ms = new MemoryStream())
            {
                while (true)
                {
                    int read = stream.Read(buffer, 0, buffer.Length);
                    if (read > 0)
                        ms.Write(buffer, 0, read);
                    else
                        break;
                }

                return ms.ToArray();
            }
        }

        /// <summary>
        /// Opens the file in append mode, so each call adds one line and creates the file on first
        /// use; an empty message adds a blank line, the same output the first branch would give.
        /// </summary>
        private static void metadata(string filepath, string strMessage)
        {
            StreamWriter objStreamWriter = new StreamWriter(filepath, true);

            if (strMessage != "")
            {
                objStreamWriter.WriteLine(strMessage);
                objStreamWriter.Close();
                objStreamWriter.Dispose();
            }
            else
            {
                objStreamWriter.WriteLine("");
                objStreamWriter.Close();
                objStreamWriter.Dispose();
            }
        }
    }
}
