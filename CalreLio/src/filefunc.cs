/*
 * Static file helpers for a processing pipeline. They count and split PDF pages, stamp a line of
 * text onto every page of a PDF, and build a filename-matching regex from app settings. They also
 * copy, hash, delete and unzip files, and run an external tokenizer executable whose files are
 * then sent to S3 or SFTP. Most methods catch exceptions, log them through logging.UpdateLogError
 * and signal failure through a return value; getFileFormat and CalculateMD5 let exceptions
 * propagate. The tokenization path runs datavant_tokenization_v4, which calls datavant_deid_v4,
 * uploads the results through s3f, hands the output to add_to_queue, and then removes uploaded
 * local copies with delete_file.
 */
using Advantage.Data.Provider;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using iTextSharp.text;
using iTextSharp.text.pdf;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;
using ICSharpCode.SharpZipLib.Zip;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Pervasive.Data.SqlClient;
using Renci.SshNet;
using Oracle.ManagedDataAccess.Client;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using QualeRo;

namespace CalreLio
{
	public static class filefunc
	{
		/// <summary>
		/// Counts pages by scanning the raw file text for page objects instead of parsing the PDF.
		/// "/Type /Page" must be followed by one character that is not "s", so "/Type /Pages" tree
		/// nodes are not counted. The whole file is read into memory as one string. Any read error
		/// is logged and reported as 0, so 0 can mean either no page objects or a failure.
		/// </summary>
		public static int getNumberOfPdfPages(string fileName)
		{
			try
			{
				using (StreamReader streamReader = new StreamReader(File.OpenRead(fileName)))
				{
					Regex regex = new Regex("/Type\\s*/Page[^s]");
					MatchCollection matchCollection = regex.Matches(streamReader.ReadToEnd());
					return matchCollection.Count;
				}
			}
			catch (Exception ex)
			{
				logging.UpdateLogError(ex.ToString());
				return 0;
			}
		}

		/// <summary>
		/// Writes each page of filename to its own PDF in processDir. processDir is joined by plain
		/// concatenation, so it must already end with a path separator. If filename does not exist,
		/// the method does nothing.
		/// </summary>
		public static void splitPDF(string filename, string processDir)
		{
			string successDir = ConfigurationManager.AppSettings["successDir"];
			if (!successDir.Substring(successDir.Length - 1).Equals("\\"))
			{
				successDir += "\\";
			}
			if (File.Exists(filename))
			{
				try
				{
					// Import mode is the PdfSharp open mode that allows pages to be added to
					// another document, which the loop does with AddPage.
					PdfSharp.Pdf.PdfDocument pdfDocument = PdfSharp.Pdf.IO.PdfReader.Open(filename, PdfDocumentOpenMode.Import);
					string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(filename);
					for (int i = 0; i < pdfDocument.PageCount; i++)
					{
						PdfSharp.Pdf.PdfDocument pageDocument = new PdfSharp.Pdf.PdfDocument();
						pageDocument.Version = pdfDocument.Version;
						// The page number is padded to five digits. For page 3 of a source titled
						// "Scan", the title becomes "Page 00003 of Scan".
						pageDocument.Info.Title = string.Format("Page {0} of {1}", (i + 1).ToString().PadLeft(5, '0'), pdfDocument.Info.Title);
						pageDocument.Info.Creator = pdfDocument.Info.Creator;
						pageDocument.AddPage(pdfDocument.Pages[i]);
						// For the third page of "C:\in\claim.pdf", this gives "claim - Page
						// 00003.pdf", so the names sort in page order up to 99999 pages.
						string pageFileName = string.Format("{0} - Page {1}.pdf", fileNameWithoutExtension, (i + 1).ToString().PadLeft(5, '0'));
						pageDocument.Save(processDir + pageFileName);
					}
				}
				catch (Exception ex)
				{
					// On any failure, the source is moved into failDir: it is copied with
					// overwrite and then deleted, and failDir is created first if needed. Pages
					// already saved before the failure stay in processDir.
					string failDir = ConfigurationManager.AppSettings["failDir"];
					if (!failDir.Substring(failDir.Length - 1).Equals("\\"))
					{
						failDir += "\\";
					}
					logging.UpdateLogError(ex.ToString());
					logging.UpdateLogError("Unable to process file");
					FileInfo fileInfo = new FileInfo(filename);
					if (Directory.Exists(failDir))
					{
						fileInfo.CopyTo(failDir + fileInfo.Name, true);
						fileInfo.Delete();
					}
					else
					{
						Directory.CreateDirectory(failDir);
						fileInfo.CopyTo(failDir + fileInfo.Name, true);
						fileInfo.Delete();
					}
				}
			}
		}

		/// <summary>
		/// Builds a regex for an expected file name from six field settings (FF1..FF6) and six
		/// separator settings (SS1..SS6), read in that order. Every key must be present, because
		/// calling Equals on a missing (null) setting throws. The regex is not anchored, so it can
		/// match part of a longer name. fileExt is inserted as raw regex text.
		/// </summary>
		public static Regex getFileFormat(string fileExt)
		{
			string ff1 = ConfigurationManager.AppSettings["FF1"];
			string ff2 = ConfigurationManager.AppSettings["FF2"];
			string ff3 = ConfigurationManager.AppSettings["FF3"];
			string ff4 = ConfigurationManager.AppSettings["FF4"];
			string ff5 = ConfigurationManager.AppSettings["FF5"];
			string ff6 = ConfigurationManager.AppSettings["FF6"];
			string ss1 = ConfigurationManager.AppSettings["SS1"];
			string ss2 = ConfigurationManager.AppSettings["SS2"];
			string ss3 = ConfigurationManager.AppSettings["SS3"];
			string ss4 = ConfigurationManager.AppSettings["SS4"];
			string ss5 = ConfigurationManager.AppSettings["SS5"];
			string ss6 = ConfigurationManager.AppSettings["SS6"];
			string ff1Pattern = "";
			string ff2Pattern = "";
			string ff3Pattern = "";
			string ff4Pattern = "";
			string ff5Pattern = "";
			string ff6Pattern = "";
			string ss1Separator = "";
			string ss2Separator = "";
			string ss3Separator = "";
			string ss4Separator = "";
			string ss5Separator = "";
			string ss6Separator = "";
			// Each field value is mapped the same way. "First Name", "Skip", "Last Name" and
			// "Document Name" all become the same name-like class. The DOB/DOS date formats,
			// "Encounter Number" and "Medical Record Number" become digits only. "Remove" adds
			// nothing. Any other value falls through to a three-part hyphenated number pattern.
			if (ff1.Equals("First Name") || ff1.Equals("Skip"))
			{
				ff1Pattern = "[A-Za-z0-9-()' ]+";
			}
			else
			{
				if (ff1.Equals("Last Name") || ff1.Equals("Document Name"))
				{
					ff1Pattern = "[A-Za-z0-9-()' ]+";
				}
				else
				{
					if (ff1.Equals("DOB YYYYMMDD") || ff1.Equals("DOB MMDDYYYY") || ff1.Equals("DOS YYYYMMDD") || ff1.Equals("DOS MMDDYYYY") || ff1.Equals("Encounter Number") || ff1.Equals("Medical Record Number"))
					{
						ff1Pattern = "[0-9]+";
					}
					else
					{
						if (ff1.Equals("Remove"))
						{
							ff1Pattern = "";
						}
						else
						{
							ff1Pattern = "[0-9]+-[0-9]+-[0-9]+";
						}
					}
				}
			}
			if (ff2.Equals("First Name") || ff2.Equals("Skip"))
			{
				ff2Pattern = "[A-Za-z0-9-()' ]+";
			}
			else
			{
				if (ff2.Equals("Last Name") || ff2.Equals("Document Name"))
				{
					ff2Pattern = "[A-Za-z0-9-()' ]+";
				}
				else
				{
					if (ff2.Equals("DOB YYYYMMDD") || ff2.Equals("DOB MMDDYYYY") || ff2.Equals("DOS YYYYMMDD") || ff2.Equals("DOS MMDDYYYY") || ff2.Equals("Encounter Number") || ff2.Equals("Medical Record Number"))
					{
						ff2Pattern = "[0-9]+";
					}
					else
					{
						if (ff2.Equals("Remove"))
						{
							ff2Pattern = "";
						}
						else
						{
							ff2Pattern = "[0-9]+-[0-9]+-[0-9]+";
						}
					}
				}
			}
			if (ff3.Equals("First Name") || ff3.Equals("Skip"))
			{
				ff3Pattern = "[A-Za-z0-9-()' ]+";
			}
			else
			{
				if (ff3.Equals("Last Name") || ff3.Equals("Document Name"))
				{
					ff3Pattern = "[A-Za-z0-9-()' ]+";
				}
				else
				{
					if (ff3.Equals("DOB YYYYMMDD") || ff3.Equals("DOB MMDDYYYY") || ff3.Equals("DOS YYYYMMDD") || ff3.Equals("DOS MMDDYYYY") || ff3.Equals("Encounter Number") || ff3.Equals("Medical Record Number"))
					{
						ff3Pattern = "[0-9]+";
					}
					else
					{
						if (ff3.Equals("Remove"))
						{
							ff3Pattern = "";
						}
						else
						{
							ff3Pattern = "[0-9]+-[0-9]+-[0-9]+";
						}
					}
				}
			}
			if (ff4.Equals("First Name") || ff4.Equals("Skip"))
			{
				ff4Pattern = "[A-Za-z0-9-()' ]+";
			}
			else
			{
				if (ff4.Equals("Last Name") || ff4.Equals("Document Name"))
				{
					ff4Pattern = "[A-Za-z0-9-()' ]+";
				}
				else
				{
					if (ff4.Equals("DOB YYYYMMDD") || ff4.Equals("DOB MMDDYYYY") || ff4.Equals("DOS YYYYMMDD") || ff4.Equals("DOS MMDDYYYY") || ff4.Equals("Encounter Number") || ff4.Equals("Medical Record Number"))
					{
						ff4Pattern = "[0-9]+";
					}
					else
					{
						if (ff4.Equals("Remove"))
						{
							ff4Pattern = "";
						}
						else
						{
							ff4Pattern = "[0-9]+-[0-9]+-[0-9]+";
						}
					}
				}
			}
			if (ff5.Equals("First Name") || ff5.Equals("Skip"))
			{
				ff5Pattern = "[A-Za-z0-9-()' ]+";
			}
			else
			{
				if (ff5.Equals("Last Name") || ff5.Equals("Document Name"))
				{
					ff5Pattern = "[A-Za-z0-9-()' ]+";
				}
				else
				{
					if (ff5.Equals("DOB YYYYMMDD") || ff5.Equals("DOB MMDDYYYY") || ff5.Equals("DOS YYYYMMDD") || ff5.Equals("DOS MMDDYYYY") || ff5.Equals("Encounter Number") || ff5.Equals("Medical Record Number"))
					{
						ff5Pattern = "[0-9]+";
					}
					else
					{
						if (ff5.Equals("Remove"))
						{
							ff5Pattern = "";
						}
						else
						{
							ff5Pattern = "[0-9]+-[0-9]+-[0-9]+";
						}
					}
				}
			}
			if (ff6.Equals("First Name") || ff6.Equals("Skip"))
			{
				ff6Pattern = "[A-Za-z0-9-()' ]+";
			}
			else
			{
				if (ff6.Equals("Last Name") || ff6.Equals("Document Name"))
				{
					ff6Pattern = "[A-Za-z0-9-()' ]+";
				}
				else
				{
					if (ff6.Equals("DOB YYYYMMDD") || ff6.Equals("DOB MMDDYYYY") || ff6.Equals("DOS YYYYMMDD") || ff6.Equals("DOS MMDDYYYY") || ff6.Equals("Encounter Number") || ff6.Equals("Medical Record Number"))
					{
						ff6Pattern = "[0-9]+";
					}
					else
					{
						if (ff6.Equals("Remove"))
						{
							ff6Pattern = "";
						}
						else
						{
							ff6Pattern = "[0-9]+-[0-9]+-[0-9]+";
						}
					}
				}
			}
			// Separators map "Comma", "Space", "Comma Space", "Underscore" and "Period" to their
			// characters, and any other value maps to nothing. A "." is added unescaped, so in the
			// regex it matches any single character.
			if (ss1.Equals("Comma"))
			{
				ss1Separator = ",";
			}
			else
			{
				if (ss1.Equals("Space"))
				{
					ss1Separator = " ";
				}
				else
				{
					if (ss1.Equals("Comma Space"))
					{
						ss1Separator = ", ";
					}
					else
					{
						if (ss1.Equals("Underscore"))
						{
							ss1Separator = "_";
						}
						else
						{
							if (ss1.Equals("Period"))
							{
								ss1Separator = ".";
							}
							else
							{
								ss1Separator = "";
							}
						}
					}
				}
			}
			if (ss2.Equals("Comma"))
			{
				ss2Separator = ",";
			}
			else
			{
				if (ss2.Equals("Space"))
				{
					ss2Separator = " ";
				}
				else
				{
					if (ss2.Equals("Comma Space"))
					{
						ss2Separator = ", ";
					}
					else
					{
						if (ss2.Equals("Underscore"))
						{
							ss2Separator = "_";
						}
						else
						{
							if (ss2.Equals("Period"))
							{
								ss2Separator = ".";
							}
							else
							{
								ss2Separator = "";
							}
						}
					}
				}
			}
			if (ss3.Equals("Comma"))
			{
				ss3Separator = ",";
			}
			else
			{
				if (ss3.Equals("Space"))
				{
					ss3Separator = " ";
				}
				else
				{
					if (ss3.Equals("Comma Space"))
					{
						ss3Separator = ", ";
					}
					else
					{
						if (ss3.Equals("Underscore"))
						{
							ss3Separator = "_";
						}
						else
						{
							if (ss3.Equals("Period"))
							{
								ss3Separator = ".";
							}
							else
							{
								ss3Separator = "";
							}
						}
					}
				}
			}
			if (ss4.Equals("Comma"))
			{
				ss4Separator = ",";
			}
			else
			{
				if (ss4.Equals("Space"))
				{
					ss4Separator = " ";
				}
				else
				{
					if (ss4.Equals("Comma Space"))
					{
						ss4Separator = ", ";
					}
					else
					{
						if (ss4.Equals("Underscore"))
						{
							ss4Separator = "_";
						}
						else
						{
							if (ss4.Equals("Period"))
							{
								ss4Separator = ".";
							}
							else
							{
								ss4Separator = "";
							}
						}
					}
				}
			}
			if (ss5.Equals("Comma"))
			{
				ss5Separator = ",";
			}
			else
			{
				if (ss5.Equals("Space"))
				{
					ss5Separator = " ";
				}
				else
				{
					if (ss5.Equals("Comma Space"))
					{
						ss5Separator = ", ";
					}
					else
					{
						if (ss5.Equals("Underscore"))
						{
							ss5Separator = "_";
						}
						else
						{
							if (ss5.Equals("Period"))
							{
								ss5Separator = ".";
							}
							else
							{
								ss5Separator = "";
							}
						}
					}
				}
			}
			if (ss6.Equals("Comma"))
			{
				ss6Separator = ",";
			}
			else
			{
				if (ss6.Equals("Space"))
				{
					ss6Separator = " ";
				}
				else
				{
					if (ss6.Equals("Comma Space"))
					{
						ss6Separator = ", ";
					}
					else
					{
						if (ss6.Equals("Underscore"))
						{
							ss6Separator = "_";
						}
						else
						{
							if (ss6.Equals("Period"))
							{
								ss6Separator = ".";
							}
							else
							{
								ss6Separator = "";
							}
						}
					}
				}
			}
			// Fields and separators alternate FF1, SS1 … FF6, SS6. With FF1 "Last Name", SS1
			// "Comma", FF2 "First Name", SS2 "Underscore", FF3 "DOB MMDDYYYY" and the rest
			// "Remove" with unrecognized separators, the result is "[A-Za-z0-9-()'
			// ]+,[A-Za-z0-9-()' ]+_[0-9]+".
			string pattern = ff1Pattern + ss1Separator + ff2Pattern + ss2Separator + ff3Pattern + ss3Separator + ff4Pattern + ss4Separator + ff5Pattern + ss5Separator + ff6Pattern + ss6Separator;
			// Only SS6 decides the tail. If it is "Period", the extension follows straight after
			// the pattern. Any other value gets a free-text block and a dot before the
			// extension. SS1 through SS5 never affect this choice.
			if (ss6Separator.Equals("."))
			{
				pattern += fileExt;
			}
			else
			{
				// The class admits letters, digits, comma, hyphen, underscore and space, and the
				// escaped "." matches the dot before the extension.
				pattern = pattern + "[A-Za-z0-9,\\-_ ]+\\." + fileExt;
			}
			return new Regex(pattern);
		}

		/// <summary>
		/// Copies every page of filepath into output with signature drawn near the top-left corner.
		/// It returns true only when every page was written. output is created or truncated at the
		/// start, so a failure can leave a partial file behind.
		/// </summary>
		public static bool addSig(string filepath, string output, string signature)
		{
			bool result = false;
			try
			{
				using (iTextSharp.text.pdf.PdfReader pdfReader = new iTextSharp.text.pdf.PdfReader(filepath))
				using (FileStream fileStream = new FileStream(output, FileMode.Create, FileAccess.Write))
				{
					// The document takes its size from page 1, including rotation, and no per-page
					// size is set. Later pages of a different size are therefore placed on a
					// page-1-sized page.
					Document document = new Document(pdfReader.GetPageSizeWithRotation(1));
					iTextSharp.text.pdf.PdfWriter writer = iTextSharp.text.pdf.PdfWriter.GetInstance(document, fileStream);
					document.Open();
					for (int i = 1; i <= pdfReader.NumberOfPages; i++)
					{
						document.NewPage();
						BaseFont baseFont = BaseFont.CreateFont("Courier-Bold", "Cp1252", false);
						PdfImportedPage importedPage = writer.GetImportedPage(pdfReader, i);
						PdfContentByte directContent = writer.DirectContent;
						// The imported page is drawn at the origin first, so the text written
						// afterwards appears on top of it.
						directContent.AddTemplate(importedPage, 0f, 0f);
						directContent.BeginText();
						directContent.SetFontAndSize(baseFont, 10f);
						directContent.SetColorFill(iTextSharp.text.BaseColor.Red);
						// Alignment 0 is left-aligned. The text starts 40 points from the left
						// edge, with its baseline 10 points below the top; on a 792-point-high
						// page, that is y = 782.
						directContent.ShowTextAligned(0, signature, 40f, document.PageSize.Height - 10f, 0f);
						directContent.EndText();
					}
					document.Close();
					writer.Close();
				}
				result = true;
			}
			catch (Exception ex)
			{
				logging.UpdateLogError("addSig - " + ex.ToString());
			}
			return result;
		}

		/// <summary>
		/// Copies network_path\filename to dest_filename, overwriting any existing destination. It
		/// returns 1 when the file is copied, -1 when the source is missing (logged), and 0 when an
		/// exception is caught, including an empty network_path failing in Substring.
		/// </summary>
		public static int copyWithRes(string network_path, string username, string password, string filename, string dest_filename)
		{
			int result = 0;
			try
			{
				if (!network_path.Substring(network_path.Length - 1, 1).Equals("\\"))
				{
					network_path += "\\";
				}
				string source_path = network_path + filename;
				if (File.Exists(source_path))
				{
					File.Copy(source_path, dest_filename, true);
					result = 1;
				}
				else
				{
					logging.UpdateLogError("File Doesn't Exists - " + source_path);
					result = -1;
				}
			}
			catch (Exception ex)
			{
				logging.UpdateLogError("copyWithRes - " + ex.ToString());
			}
			return result;
		}

		/// <summary>
		/// Hashes the whole file as a stream. BitConverter gives text such as "D4-1D-8C…", which
		/// becomes 32 lowercase hex characters with no dashes. Open and read errors are not caught.
		/// </summary>
		public static string CalculateMD5(string filename)
		{
			string result;
			using (MD5 md5 = MD5.Create())
			{
				using (FileStream fileStream = File.OpenRead(filename))
				{
					byte[] hash = md5.ComputeHash(fileStream);
					result = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
				}
			}
			return result;
		}

		/// <summary>
		/// Deletes the file if it exists. A missing file is a silent no-op, and delete errors are
		/// logged, not thrown.
		/// </summary>
		public static void delete_file(string filepath)
		{
			try
			{
				if (File.Exists(filepath))
				{
					File.Delete(filepath);
				}
			}
			catch (Exception ex)
			{
				logging.UpdateLogError("delete_file - " + ex.ToString());
			}
		}

		/// <summary>
		/// Returns true only when the tokenizer ran and produced the output file. Both the input
		/// and the output are uploaded before the local copies are deleted, and a file whose upload
		/// failed is kept. The queue step uses the output file before it is deleted.
		/// </summary>
		public static bool datavant_tokenization_v4(GVariables gv, webFunctions web, s3Function s3f, string redshift_query, string s3_bucket, string s3_sub_bucket, string s3_region, string password, string datavant_deid_exe, string auth_file, string datavant_org, string config_name, string send_to, string input_file, string deid_output_file, string deid_log_path, string deid_token_log_path)
		{
			bool result = false;
			try
			{
				// The tokenizer's true result only means the process ran without an exception, so
				// the output file's existence is what decides whether the rest of this method
				// runs.
				if (filefunc.datavant_deid_v4(datavant_deid_exe, auth_file, datavant_org, config_name, input_file, deid_output_file, deid_log_path, deid_token_log_path))
				{
					if (File.Exists(deid_output_file))
					{
						FileInfo inputFileInfo = new FileInfo(input_file);
						FileInfo outputFileInfo = new FileInfo(deid_output_file);
						// The input and output go to separate "/demographic" and "/deid" prefixes
						// under s3_sub_bucket. Their upload results are kept so that each local
						// file is deleted only if its own upload succeeded.
						bool input_uploaded = s3f.uploadS3(gv, input_file, inputFileInfo.Name, s3_bucket, s3_sub_bucket + "/demographic", s3_region, false);
						bool output_uploaded = s3f.uploadS3(gv, deid_output_file, outputFileInfo.Name, s3_bucket, s3_sub_bucket + "/deid", s3_region, false);
						if (!redshift_query.Equals(""))
						{
							filefunc.add_to_queue(gv, web, s3f, deid_output_file, redshift_query);
						}
						if (input_uploaded)
						{
							filefunc.delete_file(input_file);
						}
						if (output_uploaded)
						{
							filefunc.delete_file(deid_output_file);
						}
						// Both log files are uploaded to "/log" and deleted only if that upload
						// succeeds. These steps do not change result, which is already decided by
						// the output file existing.
						if (File.Exists(deid_log_path))
						{
							FileInfo logFileInfo = new FileInfo(deid_log_path);
							if (s3f.uploadS3(gv, deid_log_path, logFileInfo.Name, s3_bucket, s3_sub_bucket + "/log", s3_region, false))
							{
								filefunc.delete_file(deid_log_path);
							}
						}
						if (File.Exists(deid_token_log_path))
						{
							FileInfo tokenLogFileInfo = new FileInfo(deid_token_log_path);
							if (s3f.uploadS3(gv, deid_token_log_path, tokenLogFileInfo.Name, s3_bucket, s3_sub_bucket + "/log", s3_region, false))
							{
								filefunc.delete_file(deid_token_log_path);
							}
						}
						result = true;
					}
				}
			}
			catch (Exception ex)
			{
				logging.UpdateLogError("Tokenization - " + ex.ToString());
			}
			return result;
		}

		/// <summary>
		/// Runs the tokenizer with the "tokenize" command. Instead of passing the auth file as a
		/// path, its contents are written to the process's standard input. It returns true whenever
		/// the process starts and exits without an exception; the exit code is not read.
		/// </summary>
		public static bool datavant_deid_v4(string datavant_exe, string auth_file, string datavant_org, string config_name, string input_file, string output_file, string log_path, string token_log_path)
		{
			bool result = false;
			string arguments = string.Format("tokenize -s \"{0}\" -c {1} -i \"{2}\" -o \"{3}\" --skip-name-preprocessing --dev-log-path \"{4}\" --token-log-path \"{5}\"",
				datavant_org,
				config_name,
				input_file,
				output_file,
				log_path,
				token_log_path);
			try
			{
				using (Process process = new Process())
				{
					process.StartInfo.FileName = datavant_exe;
					process.StartInfo.Arguments = arguments;
					process.StartInfo.RedirectStandardInput = true;
					// Standard output is redirected and read to its end before the wait, so a tool that
					// writes more than the pipe buffer holds does not block.
					process.StartInfo.RedirectStandardOutput = true;
					process.StartInfo.CreateNoWindow = true;
					process.StartInfo.UseShellExecute = false;
					process.Start();
					// If auth_file is missing, standard input is still flushed and closed, so the
					// tool sees an empty input and end-of-file instead of waiting for more.
					if (File.Exists(auth_file))
					{
						process.StandardInput.Write(File.ReadAllText(auth_file));
					}
					process.StandardInput.Flush();
					// Closing standard input sends end-of-file, which a tool reading its
					// credentials to the end needs before it can continue.
					process.StandardInput.Close();
					process.StandardOutput.ReadToEnd();
					process.WaitForExit();
				}
				result = true;
			}
			catch (Exception ex)
			{
				logging.UpdateLogError("deid - " + ex.ToString());
			}
			return result;
		}

		/// <summary>
		/// Unlike datavant_deid_v4, this method passes the auth file path with -a, ends the
		/// arguments with -p, and writes password as one line on standard input. The same rules
		/// apply: the result reflects only that no exception occurred, and standard output is
		/// drained before the wait.
		/// </summary>
		public static bool datavant_deid(string password, string datavant_exe, string auth_file, string datavant_org, string config_name, string input_file, string output_file, string log_path, string token_log_path)
		{
			bool result = false;
			string arguments = string.Format("-a \"{0}\" -s {1} -c {2} -i \"{3}\" -o \"{4}\" --skip-name-preprocessing --dev-log-path \"{5}\" --token-log-path \"{6}\" -p",
				auth_file,
				datavant_org,
				config_name,
				input_file,
				output_file,
				log_path,
				token_log_path);
			try
			{
				using (Process process = new Process())
				{
					process.StartInfo.FileName = datavant_exe;
					process.StartInfo.Arguments = arguments;
					process.StartInfo.RedirectStandardInput = true;
					process.StartInfo.RedirectStandardOutput = true;
					process.StartInfo.CreateNoWindow = true;
					process.StartInfo.UseShellExecute = false;
					process.Start();
					process.StandardInput.WriteLine(password);
					process.StandardInput.Flush();
					process.StandardInput.Close();
					process.StandardOutput.ReadToEnd();
					process.WaitForExit();
				}
				result = true;
			}
			catch (Exception ex)
			{
				logging.UpdateLogError("deid - " + ex.ToString());
			}
			return result;
		}

		/// <summary>
		/// Runs the executable with --send-to partner_site and no config name. The password goes on
		/// standard input, as in datavant_deid. It returns true if the process ran and exited
		/// without an exception.
		/// </summary>
		public static bool datavant_link(string password, string datavant_exe, string auth_file, string datavant_org, string input_file, string output_file, string partner_site)
		{
			bool result = false;
			string arguments = string.Format("-a \"{0}\" -s {1} -i \"{2}\" -o \"{3}\" --send-to {4} -p",
				auth_file,
				datavant_org,
				input_file,
				output_file,
				partner_site);
			try
			{
				using (Process process = new Process())
				{
					process.StartInfo.FileName = datavant_exe;
					process.StartInfo.Arguments = arguments;
					process.StartInfo.RedirectStandardInput = true;
					process.StartInfo.RedirectStandardOutput = true;
					process.StartInfo.CreateNoWindow = true;
					process.StartInfo.UseShellExecute = false;
					process.Start();
					process.StandardInput.WriteLine(password);
					process.StandardInput.Flush();
					process.StandardInput.Close();
					process.StandardOutput.ReadToEnd();
					process.WaitForExit();
				}
				result = true;
			}
			catch (Exception ex)
			{
				logging.UpdateLogError("link - " + ex.ToString());
			}
			return result;
		}

		/// <summary>
		/// Uploads full_filename, then optionally registers a query through the API. It returns
		/// true whenever no exception occurs, even if the upload failed or the API reported
		/// something other than success.
		/// </summary>
		public static bool add_to_queue(GVariables gv, webFunctions web, s3Function s3f, string full_filename, string redshift_query)
		{
			bool result = false;
			try
			{
				bool uploaded = false;
				FileInfo fileInfo = new FileInfo(full_filename);
				string name = fileInfo.Name;
				// The SFTP switch is case-insensitive: "true", "True" and "TRUE" all select SFTP,
				// and any other value uses S3.
				if (gv.s3_sftp.ToUpper().Equals("TRUE"))
				{
					uploaded = s3f.uploadSftp(gv.s3_sftp_host, gv.s3_sftp_port, gv.s3_sftp_user, gv.s3_sftp_pass, gv.s3_sftp_remote_path, full_filename);
				}
				else
				{
					uploaded = s3f.uploadS3(gv, full_filename);
				}
				if (uploaded)
				{
					// The query is sent only after a successful upload and only when it is
					// non-empty. Datavant_tokenization_v4 makes the same check before calling
					// here.
					if (!redshift_query.Equals(""))
					{
						// Placeholders are plain text replacements. For a query containing
						// "%%bucket_name%%/%%sub_bucket%%/%%s3_filename%%", with AWS_BUCKET
						// "data", sub bucket "in", SFTP on and file "a.csv", the result is
						// "data-sftp/in/a.csv". The "-sftp" suffix is added only on the SFTP path.
						redshift_query = redshift_query.Replace("%%client_id%%", gv.client_id);
						if (gv.s3_sftp.ToUpper().Equals("TRUE"))
						{
							redshift_query = redshift_query.Replace("%%bucket_name%%", gv.AWS_BUCKET + "-sftp");
						}
						else
						{
							redshift_query = redshift_query.Replace("%%bucket_name%%", gv.AWS_BUCKET);
						}
						redshift_query = redshift_query.Replace("%%sub_bucket%%", gv.AWS_SUB_BUCKET);
						redshift_query = redshift_query.Replace("%%s3_filename%%", name);
						redshift_query = redshift_query.Replace("%%aws_region_name%%", gv.AWS_region_name);
						// The filename and the filled-in query are appended as name=value pairs to
						// the API call's parameters.
						string xtraParams = "&full_filename=" + name + "&redshift_query=" + redshift_query;
						string response = web.callApi(gv, "insertRSQueue", gv.apiSecretKey, xtraParams);
						JObject jObject = JObject.Parse(response);
						// The reply must be JSON with response["Update Status"]. A missing key or
						// non-JSON text throws, which is caught below. Only a case-insensitive
						// "SUCCESS" is logged; any other status passes silently.
						if (jObject["response"]["Update Status"].ToString().ToUpper().Equals("SUCCESS"))
						{
							logging.UpdateLog(full_filename + " - Added to queue", gv.debugMode);
						}
					}
				}
				result = true;
			}
			catch (Exception ex)
			{
				logging.UpdateLogError(ex.ToString());
			}
			return result;
		}

		/// <summary>
		/// Extracts every entry of the zip into dest_folder, because a null filter applies no name
		/// filtering. It returns true on success, and any failure is logged and returns false.
		/// </summary>
		public static bool unzip_file(string source_zip_file, string dest_folder)
		{
			bool result = false;
			try
			{
				FastZip fastZip = new FastZip();
				string filter = null;
				fastZip.ExtractZip(source_zip_file, dest_folder, filter);
				result = true;
			}
			catch (Exception ex)
			{
				logging.UpdateLogError(ex.ToString());
			}
			return result;
		}
	}
}
