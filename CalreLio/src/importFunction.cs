/*
 * Files one image into chart imaging tables. It reads identifiers out of the file name, checks
 * them against the database, then writes linked rows. addImageToNextgenChart first splits the name
 * into person, enterprise, practice, date-of-service and document-type segments, confirms the
 * person exists and maps the document type to a doc_type_id. A bad name, a missing person or an
 * unknown document type sets isOK to 0 and puts "ERROR" in the result. Only while isOK stays 1
 * does it advance the batch and document counters and insert a Batch row, a document row tied to
 * it, a page row tied to the document, up to two index_value rows and, when paq is true, a
 * patient_ics_images row. Reads pass "0" to sql.ConnectToSqlTimeout and use the returned DataSet;
 * writes pass "1" and ignore the result.
 */
using System;
using System.IO;
using System.Data;
using System.Data.SqlClient;

namespace CalreLio
{
    /// <summary>
    /// Functions for filing images into the NextGen chart through the imaging tables.
    /// IN:  gv, sql, finfo, location, sublocation, filesize, pageCount, paq, providerId, date_desc
    /// OUT: imageRetVal[] (page file name, document id)
    /// </summary>
    public class importFunction
    {
        #region Public Functions

        /// <summary>
        /// Files a single image into the chart: batch, document, page, index values and optionally the PAQ.
        /// </summary>
        /// <param name="gv"> global variables object </param>
        /// <param name="sql"> sql functions object </param>
        /// <param name="finfo">  file info object </param> 
        /// <param name="location"> target storage top folder </param>
        /// <param name="sublocation"> target storage middle folder </param>
        /// <param name="filesize"> total combined file size </param>
        /// <param name="pageCount"> total pages combined </param>
        /// <param name="paq"> PAQ configuration </param>
        /// <param name="providerId"> provider assigned to the PAQ entry </param>
        /// <param name="date_desc"> date of service description </param>
        /// <returns> page file name and document id, or "ERROR" in the first element </returns>
        public string[] addImageToNextgenChart(QualeRo.GVariables gv, sqlFunctions sql, FileInfo finfo, 
                                               string location, string sublocation, string[] filesize, 
                                               int pageCount, bool paq, string providerId, string date_desc)
        {
            logging.UpdateLog("addImageToNextgenChart", gv.debugMode);

            // Result pair: element 0 is the page file name, or "ERROR" after a failed check, and
            // element 1 is the document id. Both stay null until something sets them.
            string[] imageRetVal = new string[2]; 

            logging.UpdateLog("Processing " + finfo.Name, gv.debugMode);

            // Fixed values written with every import: the batch description, the station id and
            // the user id. userID "0" also fills every created_by and modified_by column below.
            string batchDesc = "HJDoc";
            string stationId = "1";
            string userID = "0";
            // dosDesc is the description used to look up the doc_field_id for the date-of-service
            // index value; it is not the date itself.
            string dosDesc = date_desc;

            // Extension without its dot, so ".tif" becomes "tif"; it is appended to the page file
            // name later.
            string ext = finfo.Extension.Replace(".", "");
            string enterpriseID = "";
            string practiceID = "";
            string patAcctNo = "";
            string enterpriseIDPT = "";
            string practiceIDPT = "";
            string patDOSyear = "";
            string patDOSmon = "";
            string patDOSday = "";
            string patDOSdate = "";
            string doctype = "";
            string personID = "";
            string doctypeID = "";
            string uuID = "";
            string documentID = "";
            string newFileName = "";
            string imageDocID = "";
            // Stays 1 until a validation step fails; the whole write phase below runs only when it
            // is still 1.
            int isOK = 1;
            string fileNameFull = "." + ext;
            // The file name must hold four underscore-terminated segments followed by a
            // document-type segment that ends at a dot, for example "A_B_C_12345678_LAB.tif".
            string primaryKey = finfo.Name;

            // st marks the start of the current segment and en the separator that ends it; each
            // step cuts primaryKey from st up to en and then moves st one past the separator.
            int st = 0;
            int en = 0;

            try
            {
                //Get file components
                en = primaryKey.IndexOf("_", st);
                // First segment. For "A_B_C_12345678_LAB.tif", en = 1, so Substring(0, 1) gives
                // "A" and st becomes 2. If a separator is missing, IndexOf returns -1, the length
                // goes negative and Substring throws into the outer catch.
                enterpriseID = primaryKey.Substring(st, en - st);
                st = en + 1;

                en = primaryKey.IndexOf("_", st);
                // Second segment ("B" in the example); through enterpriseIDPT it fills
                // enterprise_id in the Batch and document rows.
                patAcctNo = primaryKey.Substring(st, en - st);
                enterpriseIDPT = patAcctNo;
                st = en + 1;

                en = primaryKey.IndexOf("_", st);
                // Third segment ("C" in the example), written as practice_id through practiceIDPT.
                practiceID = primaryKey.Substring(st, en - st);
                practiceIDPT = practiceID;
                st = en + 1;

                en = primaryKey.IndexOf("_", st);
                // The date segment must be at least 8 characters, or Substring throws. Only the
                // first 8 are split into year, month and day, which give the date of service.
                patDOSdate = primaryKey.Substring(st, en - st);
                // For the segment "12345678" this gives year "1234", month "56" and day "78"; they
                // are rejoined later as the date-of-service index value.
                patDOSyear = patDOSdate.Substring(0, 4);
                patDOSmon = patDOSdate.Substring(4, 2);
                patDOSday = patDOSdate.Substring(6, 2);
                st = en + 1;

                // The fifth segment runs to the first dot after st, so "LAB" in the example. It is
                // matched against ShortCode to find the document type.
                en = primaryKey.IndexOf(".", st);
                doctype = primaryKey.Substring(st, en - st);

                // These debug lines show the parsed parts, which is the quickest way to check that
                // a file name was split as expected.
                logging.UpdateLog("dos mm: " + patDOSmon, gv.debugMode);
                logging.UpdateLog("dos dd: " + patDOSday, gv.debugMode);
                logging.UpdateLog("dos yy: " + patDOSyear, gv.debugMode);
                logging.UpdateLog("doc type: " + doctype, gv.debugMode);

                //Get newID as file name
                string sql1 = "SELECT NEWID() 'newid'";
                try
                {
                    // SELECT NEWID() returns one row, whose value becomes uuID; uuID is replaced
                    // by the batch GUID before any insert uses it.
                    DataSet ds1 = sql.ConnectToSqlTimeout(gv, "0", sql1, null, null, false);

                    foreach (DataRow dtr1 in ds1.Tables[0].Rows)
                    {
                        uuID = dtr1["newid"].ToString();
                    }
                    newFileName = uuID + fileNameFull;
                }
                catch (Exception ex)
                {
                    // A failed GUID query marks the import as failed, so the write phase is
                    // skipped.
                    logging.UpdateLogError(ex.ToString());
                    isOK = 0;
                    imageDocID = "ERROR";
                    imageRetVal[0] = "ERROR";
                }

                // The first file-name segment is used as person_id for the existence check, both
                // index values and the PAQ entry.
                personID = enterpriseID;

                // Casting person_id to text lets the string segment be compared directly. COUNT
                // always returns one row, so the loop below runs once.
                string sqlp = "SELECT COUNT(*) AS 'person_count' FROM person (NOLOCK) WHERE CAST(person_id AS VARCHAR(36)) = @personID";
                try
                {
                    int numdbparms = 1;
                    string[] inputNames1 = new string[numdbparms];
                    string[] inputParms1 = new string[numdbparms];

                    inputNames1[0] = "@personID";
                    inputParms1[0] = personID;

                    DataSet ds1 = sql.ConnectToSqlTimeout(gv, "0", sqlp, inputNames1, inputParms1, false);

                    foreach (DataRow dtr1 in ds1.Tables[0].Rows)
                    {
                        // A count of 0 means no person has that id, so the import is marked failed
                        // and "ERROR" is returned.
                        if (Convert.ToInt32(dtr1["person_count"].ToString()) < 1)
                        {
                            imageDocID = "ERROR";
                            isOK = 0;
                            imageRetVal[0] = "ERROR";
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failing count query also stops the write phase.
                    logging.UpdateLogError(ex.ToString());
                    imageDocID = "ERROR";
                    isOK = 0;
                    imageRetVal[0] = "ERROR";
                }
            }
            catch (Exception ex)
            {
                // Catches parse failures from the Substring calls above. For "A_B.tif" the second
                // IndexOf returns -1 and Substring(2, -3) throws, so the person check is never
                // reached.
                logging.UpdateLogError(ex.ToString());
                imageDocID = "ERROR";
                isOK = 0;
                imageRetVal[0] = "ERROR";
            }

            //Determine doc_type_id from XREF table
            try
            {
                // Runs even when an earlier check already failed. It maps the file's short code to
                // a doc_type_id by joining the master table's description to the cross-reference
                // table's DocType.
                string docMstr2 = "SELECT doc_type_id\r\n" +
                                    "FROM doc_type_mstr dtm (NOLOCK)\r\n" +
                                    "  JOIN ICS_XREF_RALMEDEX ralmedex (NOLOCK)\r\n" +
                                    "    ON dtm.description = ralmedex.DocType\r\n" +
                                    "WHERE ralmedex.ShortCode = @DocName";
                int numdbparms = 1;
                string[] inputNames2 = new string[numdbparms];
                string[] inputParms2 = new string[numdbparms];

                inputNames2[0] = "@DocName";
                inputParms2[0] = doctype;

                // doctype is passed as the @DocName parameter value, not spliced into the SQL
                // text.
                DataSet ds2 = sql.ConnectToSqlTimeout(gv, "0", docMstr2, inputNames2, inputParms2, false);
                foreach (DataRow dtr2 in ds2.Tables[0].Rows)
                {
                    // When more than one row matches, the last one read wins.
                    doctypeID = dtr2["doc_type_id"].ToString();
                    logging.UpdateLog("doctypeID = " + doctypeID, gv.debugMode);
                }
                // No match leaves doctypeID empty, which marks the import as failed.
                if (doctypeID == "")
                {
                    isOK = 0;
                    logging.UpdateLog("ERROR - Document Type Not Found", gv.debugMode);
                    imageDocID = "ERROR";
                    imageRetVal[0] = "ERROR";
                }
            }
            catch (Exception ex)
            {
                logging.UpdateLogError("Get doc_type_id - " + ex.ToString());
            }

            //Set critical data points
            if (isOK == 1)
            {
                //Get the next batch number from system counters
                string sqlString1 = "SELECT last_generated FROM system_counters WHERE counter_type = 'ics_batch_nbr'";
                // The batch number is the counter's last_generated plus one, so 41 gives 42. With
                // no counter row it stays 0.
                int batchID = 0;

                // This read and its conversion sit outside any try. A database error or a
                // non-numeric last_generated throws out of this method to the caller.
                DataSet ds1 = sql.ConnectToSqlTimeout(gv, "0", sqlString1, null, null, false);
                foreach (DataRow dtr1 in ds1.Tables[0].Rows)
                {
                    string docfile = dtr1["last_generated"].ToString();
                    logging.UpdateLog("docfile = " + docfile, gv.debugMode);
                    batchID = Convert.ToInt32(docfile) + 1;
                }

                // Writes the new value back so the next call gets the following number. If this
                // write throws, it is only logged and the insert below still uses batchID.
                string sqlUpdate1 = "UPDATE system_counters SET last_generated = @batchID, modify_timestamp = GETDATE() WHERE counter_type = 'ics_batch_nbr'";
                try
                {
                    int numdbparms = 1;

                    string[] inputNames1 = new string[numdbparms];
                    string[] inputParms1 = new string[numdbparms];

                    inputNames1[0] = "@batchID";
                    inputParms1[0] = batchID.ToString();

                    // "1" marks a write whose result is not read.
                    sql.ConnectToSqlTimeout(gv, "1", sqlUpdate1, inputNames1, inputParms1, false);
                }
                catch (Exception ex)
                {
                    logging.UpdateLogError(ex.ToString());
                }

                //Insert into batch
                logging.UpdateLog("Insert into batch", gv.debugMode);
                // A fresh GUID becomes the batch_id; like the counter read, this query sits
                // outside any try. It replaces the earlier uuID and is reused as the document's
                // batch_id.
                string sqlBatchUnique1 = "DECLARE @temp AS UNIQUEIDENTIFIER SET @temp = NEWID() SELECT @temp AS uniqueid";
                DataSet ds2 = sql.ConnectToSqlTimeout(gv, "0", sqlBatchUnique1, null, null, false);
                foreach (DataRow dtr2 in ds2.Tables[0].Rows)
                {
                    uuID = dtr2["uniqueid"].ToString();
                }

                try
                {
                    // The batch is inserted already 'Closed' and unlocked, with zero expected and
                    // skipped counts, as the container for this single document.
                    string sqlBatchInsert = "INSERT INTO Batch\r\n" +
                                "(\r\n" +
                                "    batch_id\r\n" +
                                "    , description\r\n" +
                                "    , station_id\r\n" +
                                "    , status\r\n" +
                                "    , locked\r\n" +
                                "    , locked_by\r\n" +
                                "    , enterprise_id\r\n" +
                                "    , practice_id\r\n" +
                                "    , batch_nbr\r\n" +
                                "    , person_nbr\r\n" +
                                "    , expected_page_count\r\n" +
                                "    , expected_doc_count\r\n" +
                                "    , skipped_page_count\r\n" +
                                "    , create_timestamp_tz\r\n" +
                                "    , modify_timestamp_tz\r\n" +
                                "    , created_by\r\n" +
                                "    , create_timestamp\r\n" +
                                "    , modified_by\r\n" +
                                "    , modify_timestamp\r\n" +
                                ")\r\n\r\n" +
                                "VALUES\r\n" +
                                "(\r\n" +
                                "@unique1\r\n" +
                                ", @batchDesc\r\n" +
                                ", @stationId\r\n" +
                                ", 'Closed'\r\n" +
                                ", 'N'\r\n" +
                                ", ''\r\n" +
                                ", @enterpriseID\r\n" +
                                ", @practiceID\r\n" +
                                ", @batchID\r\n" +
                                ", ''\r\n" +
                                ", '0'\r\n" +
                                ", '0'\r\n" +
                                ", '0'\r\n" +
                                ", '0'\r\n" +
                                ", '0'\r\n" +
                                ", @userID\r\n" +
                                ", GETDATE()\r\n" +
                                ", @userID\r\n" +
                                ", GETDATE()\r\n" +
                                ")";

                    // Names and values are filled at matching indexes, so the two arrays must keep
                    // the same length and order.
                    int numdbParms = 7;

                    string[] inputNames1 = new string[numdbParms];
                    string[] inputParms1 = new string[numdbParms];

                    inputNames1[0] = "@unique1";
                    inputNames1[1] = "@batchDesc";
                    inputNames1[2] = "@stationId";
                    inputNames1[3] = "@enterpriseID";
                    inputNames1[4] = "@practiceID";
                    inputNames1[5] = "@batchID";
                    inputNames1[6] = "@userID";

                    inputParms1[0] = uuID;
                    inputParms1[1] = batchDesc;
                    inputParms1[2] = stationId;
                    // enterprise_id and practice_id come from the second and third file-name
                    // segments.
                    inputParms1[3] = enterpriseIDPT;
                    inputParms1[4] = practiceIDPT;
                    inputParms1[5] = batchID.ToString();
                    inputParms1[6] = userID;

                    // A failure inserting the batch is only logged; the document insert still runs
                    // and refers to this batch GUID.
                    sql.ConnectToSqlTimeout(gv, "1", sqlBatchInsert, inputNames1, inputParms1, false);
                }
                catch (Exception ex)
                {
                    logging.UpdateLogError(ex.ToString());
                }

                //get docID
                int docID = 0;
                try
                {
                    // Same read, increment and write pattern as the batch counter, on the
                    // 'ics_doc_nbr' counter. It sits inside a try, so a failure is logged and
                    // docID can stay 0 for the insert below.
                    string doc_number1 = "SELECT last_generated FROM system_counters WHERE counter_type = 'ics_doc_nbr'";
                    DataSet ds3 = sql.ConnectToSqlTimeout(gv, "0", doc_number1, null, null, false);
                    foreach (DataRow dtr3 in ds3.Tables[0].Rows)
                    {
                        string docfile = dtr3["last_generated"].ToString();
                        logging.UpdateLog("Docfile = " + docfile, gv.debugMode);
                        docID = Convert.ToInt32(docfile) + 1;
                    }

                    string doc_number2 = "UPDATE system_counters SET last_generated = @docID, modify_timestamp = GETDATE() WHERE counter_type = 'ics_doc_nbr'";
                    int numdbParms = 1;

                    string[] inputNames3 = new string[numdbParms];
                    string[] InputParms3 = new string[numdbParms];

                    inputNames3[0] = "@docID";

                    InputParms3[0] = docID.ToString();

                    sql.ConnectToSqlTimeout(gv, "1", doc_number2, inputNames3, InputParms3, false);
                }
                catch (Exception ex)
                {
                    logging.UpdateLogError("docID - " + ex.ToString());
                }

                //Insert into document
                logging.UpdateLog("Insert into document", gv.debugMode);
                // documentID is the GUID that links this document to its page, both index values
                // and the PAQ entry. This query sits outside any try.
                string uuIDDoc = "DECLARE @temp AS UNIQUEIDENTIFIER SET @temp = NEWID() SELECT @temp AS uniqueid";
                DataSet newID1 = sql.ConnectToSqlTimeout(gv, "0", uuIDDoc, null, null, false);
                foreach (DataRow dtr4 in newID1.Tables[0].Rows)
                {
                    documentID = dtr4["uniqueid"].ToString();
                }

                try
                {
                    // batch_id takes the batch GUID (@unique1), which ties the document to the
                    // Batch row above. doc_number takes the counter value, and batch_sequence_nbr
                    // is '1' for the batch's only document.
                    string sql_Documnet = "INSERT INTO document\r\n" +
                                            "(\r\n" +
                                            "    document_id\r\n" +
                                            "    , doc_type_id\r\n" +
                                            "    , batch_id\r\n" +
                                            "    , doc_number\r\n" +
                                            "    , signature\r\n" +
                                            "    , batch_sequence_nbr\r\n" +
                                            "    , status\r\n" +
                                            "    , delete_ind\r\n" +
                                            "    , enterprise_id\r\n" +
                                            "    , practice_id\r\n" +
                                            "    , create_timestamp\r\n" +
                                            "    , created_by\r\n" +
                                            "    , modify_timestamp\r\n" +
                                            "    , modified_by\r\n" +
                                            "    , description\r\n" +
                                            "    , source_product_id\r\n" +
                                            "    , signature_timestamp\r\n" +
                                            "    , ocr_ind\r\n" +
                                            "    , fee_ticket_ind\r\n" +
                                            "    , create_timestamp_tz\r\n" +
                                            "    , modify_timestamp_tz\r\n" +
                                            "    , signature_timestamp_tz\r\n" +
                                            "    , min_page_count\r\n" +
                                            "    , max_page_count\r\n" +
                                            ")\r\n\r\n" +
                                            "VALUES\r\n" +
                                            "(\r\n" +
                                            "    @unique2\r\n" +
                                            "    , @doctypeID\r\n" +
                                            "    , @unique1\r\n" +
                                            "    , @docID\r\n" +
                                            "    , NULL\r\n" +
                                            "    , '1'\r\n" +
                                            "    , NULL\r\n" +
                                            "    , 'N'\r\n" +
                                            "    , @enterpriseID\r\n" +
                                            "    , @practiceID\r\n" +
                                            "    , GETDATE()\r\n" +
                                            "    , @userID\r\n" +
                                            "    , GETDATE()\r\n" +
                                            "    , @userID\r\n" +
                                            "    , ''\r\n" +
                                            "    , NULL\r\n" +
                                            "    , NULL\r\n" +
                                            "    , 'N'\r\n" +
                                            "    , 'N'\r\n" +
                                            "    , 0\r\n" +
                                            "    , 0\r\n" +
                                            "    , NULL\r\n" +
                                            "    , 0\r\n" +
                                            "    , 0\r\n" +
                                            ")";

                    int numdbparms2 = 7;
                    string[] inputNames4 = new string[numdbparms2];
                    string[] inputParms4 = new string[numdbparms2];

                    inputNames4[0] = "@unique2";
                    inputNames4[1] = "@doctypeID";
                    inputNames4[2] = "@unique1";
                    inputNames4[3] = "@docID";
                    inputNames4[4] = "@enterpriseID";
                    inputNames4[5] = "@practiceID";
                    inputNames4[6] = "@userID";

                    inputParms4[0] = documentID;
                    inputParms4[1] = doctypeID;
                    inputParms4[2] = uuID;
                    inputParms4[3] = docID.ToString();
                    inputParms4[4] = enterpriseIDPT;
                    inputParms4[5] = practiceIDPT;
                    inputParms4[6] = userID;

                    // If this insert throws, it is only logged; the page, index values and PAQ
                    // entry are still written against documentID.
                    sql.ConnectToSqlTimeout(gv, "1", sql_Documnet, inputNames4, inputParms4, false);
                }
                catch (Exception ex)
                {
                    logging.UpdateLogError(ex.ToString());
                }

                //Insert into page
                logging.UpdateLog("Insert into page", gv.debugMode);
                // Cleared so the page GUID read below is the only value it can hold.
                imageDocID = "";
                try
                {
                    string newDocID = "DECLARE @temp AS UNIQUEIDENTIFIER SET @temp = NEWID() SELECT @temp AS uniqueid";
                    DataSet ds5 = sql.ConnectToSqlTimeout(gv, "0", newDocID, null, null, false);

                    foreach (DataRow dtr5 in ds5.Tables[0].Rows)
                    {
                        // Upper-cased because the same text is both page_id and the base of the
                        // stored file name.
                        imageDocID = dtr5["uniqueid"].ToString();
                        imageDocID = imageDocID.ToUpper();
                    }

                    // The page row points at the document through document_id (@unique2). It
                    // records where the file lives through location, sub_location and file_name,
                    // with storage_type 'FILE'.
                    string sql_Page = "INSERT INTO page\r\n" +
                                        "(\r\n" +
                                        "    page_id\r\n" +
                                        "    , document_id\r\n" +
                                        "    , storage_id\r\n" +
                                        "    , sequence_nbr\r\n" +
                                        "    , type\r\n" +
                                        "    , location\r\n" +
                                        "    , sub_location\r\n" +
                                        "    , file_name\r\n" +
                                        "    , delete_ind\r\n" +
                                        "    , image_count\r\n" +
                                        "    , create_timestamp\r\n" +
                                        "    , created_by\r\n" +
                                        "    , modify_timestamp\r\n" +
                                        "    , modified_by\r\n" +
                                        "    , file_size\r\n" +
                                        "    , storage_type\r\n" +
                                        "    , credential_id\r\n" +
                                        "    , create_timestamp_tz\r\n" +
                                        "    , modify_timestamp_tz\r\n" +
                                        ")\r\n\r\n" +
                                        "VALUES\r\n" +
                                        "(\r\n" +
                                        "    @unique3\r\n" +
                                        "    , @unique2\r\n" +
                                        "    , NULL\r\n" +
                                        "    , '1'\r\n" +
                                        "    , NULL\r\n" +
                                        "    , @location\r\n" +
                                        "    , @sublocation\r\n" +
                                        "    , @filename\r\n" +
                                        "    , 'N'\r\n" +
                                        "    , @pageCount\r\n" +
                                        "    , GETDATE()\r\n" +
                                        "    , @userID\r\n" +
                                        "    , GETDATE()\r\n" +
                                        "    , @userID\r\n" +
                                        "    , @filesize\r\n" +
                                        "    , 'FILE'\r\n" +
                                        "    , NULL\r\n" +
                                        "    , NULL\r\n" +
                                        "    , NULL\r\n" +
                                        ")";

                    int numdbparms2 = 8;
                    string[] inputNames5 = new string[numdbparms2];
                    string[] inputParms5 = new string[numdbparms2];

                    inputNames5[0] = "@unique3";
                    inputNames5[1] = "@unique2";
                    inputNames5[2] = "@location";
                    inputNames5[3] = "@sublocation";
                    inputNames5[4] = "@filename";
                    inputNames5[5] = "@pageCount";
                    inputNames5[6] = "@userID";
                    inputNames5[7] = "@filesize";

                    inputParms5[0] = imageDocID;
                    inputParms5[1] = documentID;
                    inputParms5[2] = location;
                    inputParms5[3] = sublocation;
                    // The stored file name is the upper-case page GUID plus the extension, such as
                    // that GUID followed by ".tif"; the same string is returned in imageRetVal[0].
                    inputParms5[4] = imageDocID  + "." + ext;
                    // pageCount fills image_count, and only filesize[0] is used from the size
                    // array.
                    inputParms5[5] = pageCount.ToString();
                    inputParms5[6] = userID;
                    inputParms5[7] = filesize[0];

                    sql.ConnectToSqlTimeout(gv, "1", sql_Page, inputNames5, inputParms5, false);

                    // Set only after the page insert returns without an exception. If that insert
                    // throws, the result keeps its null elements.
                    imageRetVal[0] = imageDocID + "." + ext;
                    imageRetVal[1] = documentID;
                }
                catch (Exception ex)
                {
                    logging.UpdateLogError("Insert into page - " + ex.ToString());
                }
                //get personnbr

                logging.UpdateLog("Get person_nbr", gv.debugMode);
                string PersonNbrfield = "";

                try
                {
                    // This compares person_id with the parameter without a cast, unlike the
                    // earlier check. The trimmed person_nbr becomes the person-number index value;
                    // it stays "" when nothing is found.
                    string personnbrsql = "SELECT RTRIM(LTRIM(person_nbr)) AS person_nbr FROM person (NOLOCK) WHERE person_id = @personID";
                    int numPersonnbrParms = 1;

                    string[] inputNamesPersonNbr = new string[numPersonnbrParms];
                    string[] inputParmsPersonNbr = new string[numPersonnbrParms];

                    inputNamesPersonNbr[0] = "@personID";

                    inputParmsPersonNbr[0] = personID;

                    DataSet dsPerson = sql.ConnectToSqlTimeout(gv, "0", personnbrsql, inputNamesPersonNbr, inputParmsPersonNbr, false);

                    foreach (DataRow dtr6 in dsPerson.Tables[0].Rows)
                    {
                        PersonNbrfield = dtr6["person_nbr"].ToString();
                    }
                }
                catch (Exception ex)
                {
                    logging.UpdateLogError("Get person_nbr - " + ex.ToString());
                }
                //Find doc_field_id for Date of Service
                logging.UpdateLog("Set doc_field_id Date of Service", gv.debugMode);
                string docFieldIdDOS = "";
                try
                {
                    // The date-of-service field is found by the caller's dosDesc. If no row
                    // matches, docFieldIdDOS stays "" and that index value is skipped.
                    string sqldocfield = "SELECT doc_field_id\r\n" +
                                            "FROM doc_field_mstr (NOLOCK)\r\n" +
                                            "WHERE description = @dosDesc";
                    int numDocFieldParms = 1;
                    string[] inputDocDosNames = new string[numDocFieldParms];
                    string[]  inputDocDosParms = new string[numDocFieldParms];

                    inputDocDosNames[0] = "@dosDesc";

                    inputDocDosParms[0] = dosDesc;

                    DataSet ds7 = sql.ConnectToSqlTimeout(gv, "0", sqldocfield, inputDocDosNames, inputDocDosParms, false);
                    foreach (DataRow dtr7 in ds7.Tables[0].Rows)
                    {
                        docFieldIdDOS = dtr7["doc_field_id"].ToString();
                    }
                }
                catch (Exception ex)
                {
                    logging.UpdateLogError(ex.ToString());
                }

                //Find doc_field_id for Person Nbr
                logging.UpdateLog("Set doc_field_id PersonNbr", gv.debugMode);
                string docFieldIdPID = "";

                try
                {
                    string sqldocfield2 = "SELECT RTRIM(LTRIM(doc_field_id)) AS doc_field_id\r\n" +
                                            "FROM doc_field_mstr (NOLOCK)\r\n" +
                                            "WHERE description = @personNbrDesc";

                    int numDocFieldParms = 1;
                    string[] inputDocPIDNames = new string[numDocFieldParms];
                    string[] inputDocPIDParms = new string[numDocFieldParms];

                    inputDocPIDNames[0] = "@personNbrDesc";

                    // The person-number field is looked up by a fixed description.
                    inputDocPIDParms[0] = "Person Nbr";

                    DataSet ds8 = sql.ConnectToSqlTimeout(gv, "0", sqldocfield2, inputDocPIDNames, inputDocPIDParms, false);
                    foreach (DataRow dtr8 in ds8.Tables[0].Rows)
                    {
                        docFieldIdPID = dtr8["doc_field_id"].ToString();
                    }
                }
                catch (Exception ex)
                {
                    logging.UpdateLogError("Set doc_field_id PersonNbr - " + ex.ToString());
                }
                //Insert DOS into index_value
                logging.UpdateLog("Insert Date of Service to index_value", gv.debugMode);        
                // Each index value is written only when its doc_field_id was found.
                if (!docFieldIdDOS.Equals(""))
                {
                    try
                    {
                        // index_id gets a new GUID per row, and document_id ties the value to the
                        // document inserted above.
                        string sqlIndexDOS = "INSERT INTO index_value\r\n" +
                                            "(\r\n" +
                                            "    document_id\r\n" +
                                            "    , index_id\r\n" +
                                            "    , doc_field_id\r\n" +
                                            "    , value\r\n" +
                                            "    , person_id\r\n" +
                                            "    , create_timestamp\r\n" +
                                            "    , created_by\r\n" +
                                            "    , modify_timestamp\r\n" +
                                            "    , modified_by\r\n" +
                                            ")\r\n" +
                                            "VALUES\r\n" +
                                            "(\r\n" +
                                            "    @unique2\r\n" +
                                            "    , NEWID()\r\n" +
                                            "    , @docID_DOS\r\n" +
                                            "    , @dos\r\n" +
                                            "    , @personID\r\n" +
                                            "    , GETDATE()\r\n" +
                                            "    , @userID\r\n" +
                                            "    , GETDATE()\r\n" +
                                            "    , @userID\r\n" +
                                            ")";

                        int numdbParms = 5;
                        string[] inputIndexDOSNames = new string[numdbParms];
                        string[] inputIndexDOSParms = new string[numdbParms];

                        inputIndexDOSNames[0] = "@unique2";
                        inputIndexDOSNames[1] = "@docID_DOS";
                        inputIndexDOSNames[2] = "@personID";
                        inputIndexDOSNames[3] = "@userID";
                        inputIndexDOSNames[4] = "@dos";

                        inputIndexDOSParms[0] = documentID;
                        inputIndexDOSParms[1] = docFieldIdDOS;
                        inputIndexDOSParms[2] = personID;
                        inputIndexDOSParms[3] = userID;
                        // Rejoins the first eight characters of the date segment, so "12345678" is
                        // stored as "12345678". A longer segment such as "12345678X" is stored
                        // without the trailing "X".
                        inputIndexDOSParms[4] = patDOSyear + patDOSmon + patDOSday;

                        sql.ConnectToSqlTimeout(gv, "1", sqlIndexDOS, inputIndexDOSNames, inputIndexDOSParms, false);
                    }
                    catch (Exception ex)
                    {
                        logging.UpdateLogError("Insert Date of Service to index_value - " + ex.ToString());
                    }
                }

                //Insert Person Nbr into index_value
                logging.UpdateLog("Insert Person Nbr to index_value", gv.debugMode);        
                // Skipped when no field with the "Person Nbr" description exists.
                if (!docFieldIdPID.Equals(""))
                {                    
                    try
                    {
                        string sqlIndexPersonNbr = "INSERT INTO index_value\r\n" +
                                                    "(\r\n" +
                                                    "    document_id\r\n" +
                                                    "    , index_id\r\n" +
                                                    "    , doc_field_id\r\n" +
                                                    "    , value\r\n" +
                                                    "    , person_id\r\n" +
                                                    "    , create_timestamp\r\n" +
                                                    "    , created_by\r\n" +
                                                    "    , modify_timestamp\r\n" +
                                                    "    , modified_by\r\n" +
                                                    ")\r\n" +
                                                    "VALUES\r\n" +
                                                    "(\r\n" +
                                                    "    @unique2\r\n" +
                                                    "    , NEWID()\r\n" +
                                                    "    , @docID_PersonNbr\r\n" +
                                                    "    , @personNbr\r\n" +
                                                    "    , @personID\r\n" +
                                                    "    , GETDATE()\r\n" +
                                                    "    , @userID\r\n" +
                                                    "    , GETDATE()\r\n" +
                                                    "    , @userID\r\n" +
                                                    ")";

                        int numdbParms = 5;
                        string[] inputIndexPersonNbrNames = new string[numdbParms];
                        string[] inputIndexPersonNbrParms = new string[numdbParms];

                        inputIndexPersonNbrNames[0] = "@unique2";
                        inputIndexPersonNbrNames[1] = "@docID_PersonNbr";
                        inputIndexPersonNbrNames[2] = "@personNbr";
                        inputIndexPersonNbrNames[3] = "@personID";
                        inputIndexPersonNbrNames[4] = "@userID";

                        inputIndexPersonNbrParms[0] = documentID;
                        inputIndexPersonNbrParms[1] = docFieldIdPID;
                        // Can be "" when the person_nbr lookup found nothing or failed; the row is
                        // still inserted.
                        inputIndexPersonNbrParms[2] = PersonNbrfield;
                        inputIndexPersonNbrParms[3] = personID;
                        inputIndexPersonNbrParms[4] = userID;

                        sql.ConnectToSqlTimeout(gv, "1", sqlIndexPersonNbr, inputIndexPersonNbrNames, inputIndexPersonNbrParms, false);
                    }
                    catch (Exception ex)
                    {
                        logging.UpdateLogError("Insert Person Nbr to index_value - " + ex.ToString());
                    }
                }                

                //Add to PAQ
                if (paq)
                {
                    try
                    {
                        // The batch first reads enterprise_id and practice_id back from the
                        // document row just inserted, into local variables sized VARCHAR(5) and
                        // VARCHAR(4). It then adds a patient_ics_images row with signoff_status
                        // 'P', source 'ICS' and the given provider. If no document row matches,
                        // both variables stay NULL.
                        string sql_eClaim = "DECLARE @enterprise_id VARCHAR(5)\r\n" +
                                            ", @practice_id VARCHAR(4)\r\n\r\n" +
                                            "SELECT @enterprise_id = enterprise_id\r\n" +
                                            ", @practice_id = practice_id\r\n" +
                                            "FROM document (NOLOCK)\r\n" +
                                            "WHERE document_id = @document_id\r\n\r\n" +
                                            "INSERT INTO patient_ics_images\r\n" +
                                            "(\r\n" +
	                                        "ics_image_id,\r\n" +
	                                        "enterprise_id,\r\n" +
	                                        "practice_id,\r\n" +
	                                        "person_id,\r\n" +
	                                        "document_id,\r\n" +
	                                        "signoff_status,\r\n" +
	                                        "source_product_id,\r\n" +
	                                        "created_by,\r\n" +
	                                        "modified_by,\r\n" +
	                                        "create_timestamp,\r\n" +
	                                        "modify_timestamp,\r\n" +
	                                        "provider_id\r\n" +
                                            ")\r\n" +
                                            "VALUES\r\n" +
                                            "(\r\n" +
	                                        "NEWID(),\r\n" +
	                                        "@enterprise_id,\r\n" +
	                                        "@practice_id,\r\n" +
	                                        "@person_id,\r\n" +
	                                        "@document_id,\r\n" +
	                                        "'P',\r\n" +
	                                        "'ICS',\r\n" +
	                                        "@user_id,\r\n" +
	                                        "@user_id,\r\n" +
	                                        "GETDATE(),\r\n" +
	                                        "GETDATE(),\r\n" +
	                                        "@provider_id\r\n" +
                                            ")";

                        // Four parameters are passed; enterprise and practice come from the
                        // document row inside the SQL, not from the file name.
                        int numdbparms = 4;
                        string[] inputNamesCls = new string[numdbparms];
                        string[] inputParmsCls = new string[numdbparms];

                        inputNamesCls[0] = "@person_id";
                        inputNamesCls[1] = "@document_id";
                        inputNamesCls[2] = "@user_id";
                        inputNamesCls[3] = "@provider_id";

                        inputParmsCls[0] = personID;
                        inputParmsCls[1] = documentID;
                        inputParmsCls[2] = userID;
                        inputParmsCls[3] = providerId;

                        sql.ConnectToSqlTimeout(gv, "1", sql_eClaim, inputNamesCls, inputParmsCls, false);  
                    }
                    catch (Exception ex)
                    {
                        // A failure here is only logged; the page name and document id are still
                        // returned.
                        logging.UpdateLogError("Add to PAQ - " + ex.ToString());
                    }
                }
            }
            // Returns "ERROR" with a null second element after a failed check, or the file name
            // and document id after a successful page insert.
            return imageRetVal;
        }
        #endregion Public Functions
    }
}
