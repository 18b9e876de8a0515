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
		public static int getNumberOfPdfPages(string fileName)
		{
			try
			{
				using (StreamReader streamReader = new StreamReader(File.OpenRead(fileName)))
				{
					// This counts page objects in the raw bytes. "[^s]" keeps "/Type /Pages" tree
					// nodes out of the count. Pages stored inside compressed object streams are
					// not seen, so such files can under-count. The whole file is read into memory.
					Regex regex = new Regex("/Type\\s*/Page[^s]");
					MatchCollection matchCollection = regex.Matches(streamReader.ReadToEnd());
					return matchCollection.Count;
				}
			}
			catch (Exception ex)
			{
				logging.UpdateLogError(ex.ToString());
				// Returns 0 on any read error, so callers cannot tell an unreadable file from an
				// empty one.
				return 0;
			}
		}

		/// <summary>
		/// Writes one PDF per page into processDir. The file name is built by plain concatenation,
		/// so processDir must already end in a separator. If the input cannot be opened or split,
		/// it is moved to failDir, which is created when missing.
		/// </summary>
		public static void splitPDF(string filename, string processDir)
		{
			string successDir = ConfigurationManager.AppSettings["successDir"];
			// The settings are read before the file is checked, so an unset or empty "successDir"
			// throws here even when the file does not exist. The normalised value is not used
			// later in this method.
			bool flagSuccessDir = !successDir.Substring(successDir.Length - 1).Equals("\\");
			if (flagSuccessDir)
			{
				successDir += "\\";
			}
			bool flag = File.Exists(filename);
			if (flag)
			{
				try
				{
					PdfSharp.Pdf.PdfDocument pdfDocument = PdfSharp.Pdf.IO.PdfReader.Open(filename, PdfDocumentOpenMode.Import);
					string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(filename);
					for (int i = 0; i < pdfDocument.PageCount; i++)
					{
						PdfSharp.Pdf.PdfDocument pdfDocument2 = new PdfSharp.Pdf.PdfDocument();
						pdfDocument2.Version = pdfDocument.Version;
						// Pages are numbered from 1 and padded to five digits, such as 00007, so
						// the output names sort in page order.
						pdfDocument2.Info.Title = string.Format("Page {0} of {1}", (i + 1).ToString().PadLeft(5, '0'), pdfDocument.Info.Title);
						pdfDocument2.Info.Creator = pdfDocument.Info.Creator;
						// The file is opened in Import mode, which lets its pages be added to a
						// new document.
						pdfDocument2.AddPage(pdfDocument.Pages[i]);
						string text = string.Format("{0} - Page {1}.pdf", fileNameWithoutExtension, (i + 1).ToString().PadLeft(5, '0'));
						pdfDocument2.Save(processDir + text);
					}
				}
				catch (Exception ex)
				{
					string failDir = ConfigurationManager.AppSettings["failDir"];
					bool flagFailDir = !failDir.Substring(failDir.Length - 1).Equals("\\");
					if (flagFailDir)
					{
						failDir += "\\";
					}
					logging.UpdateLogError(ex.ToString());
					logging.UpdateLogError("Unable to process file");
					FileInfo fileInfo = new FileInfo(filename);
					bool flagExists = Directory.Exists(failDir);
					if (flagExists)
					{
						fileInfo.CopyTo(failDir + fileInfo.Name, true);
						// The delete happens only after CopyTo succeeds. If the copy throws, the
						// exception leaves the method and the source file stays in place.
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

		public static Regex getFileFormat(string fileExt)
		{
			Regex regex = null;
			string text = fileExt;
			string text2 = ConfigurationManager.AppSettings["FF1"];
			string text3 = ConfigurationManager.AppSettings["FF2"];
			string text4 = ConfigurationManager.AppSettings["FF3"];
			string text5 = ConfigurationManager.AppSettings["FF4"];
			string text6 = ConfigurationManager.AppSettings["FF5"];
			string text7 = ConfigurationManager.AppSettings["FF6"];
			string text8 = ConfigurationManager.AppSettings["SS1"];
			string text9 = ConfigurationManager.AppSettings["SS2"];
			string text10 = ConfigurationManager.AppSettings["SS3"];
			string text11 = ConfigurationManager.AppSettings["SS4"];
			string text12 = ConfigurationManager.AppSettings["SS5"];
			string text13 = ConfigurationManager.AppSettings["SS6"];
			string text14 = "";
			string text15 = "";
			string text16 = "";
			string text17 = "";
			string text18 = "";
			string text19 = "";
			string text20 = "";
			string text21 = "";
			string text22 = "";
			string text23 = "";
			string text24 = "";
			string text25 = "";
			// The same slot-to-pattern mapping repeats for FF1 through FF6. Name and "Skip" slots
			// take letters, digits, hyphen, parentheses, apostrophe and space. Date and number
			// slots take digits only. "Remove" takes nothing. Any other value, including an unset
			// one, falls through to a three-part hyphenated digit pattern. An unset key is null,
			// and the Equals call then throws.
			bool flag = text2.Equals("First Name") || text2.Equals("Skip");
			if (flag)
			{
				text14 = "[A-Za-z0-9-()' ]+";
			}
			else
			{
				bool flag2 = text2.Equals("Last Name") || text2.Equals("Document Name");
				if (flag2)
				{
					text14 = "[A-Za-z0-9-()' ]+";
				}
				else
				{
					bool flag3 = text2.Equals("DOB YYYYMMDD") || text2.Equals("DOB MMDDYYYY") || text2.Equals("DOS YYYYMMDD") || text2.Equals("DOS MMDDYYYY") || text2.Equals("Encounter Number") || text2.Equals("Medical Record Number");
					if (flag3)
					{
						text14 = "[0-9]+";
					}
					else
					{
						bool flag4 = text2.Equals("Remove");
						if (flag4)
						{
							text14 = "";
						}
						else
						{
							text14 = "[0-9]+-[0-9]+-[0-9]+";
						}
					}
				}
			}
			bool flag5 = text3.Equals("First Name") || text3.Equals("Skip");
			if (flag5)
			{
				text15 = "[A-Za-z0-9-()' ]+";
			}
			else
			{
				bool flag6 = text3.Equals("Last Name") || text3.Equals("Document Name");
				if (flag6)
				{
					text15 = "[A-Za-z0-9-()' ]+";
				}
				else
				{
					bool flag7 = text3.Equals("DOB YYYYMMDD") || text3.Equals("DOB MMDDYYYY") || text3.Equals("DOS YYYYMMDD") || text3.Equals("DOS MMDDYYYY") || text3.Equals("Encounter Number") || text3.Equals("Medical Record Number");
					if (flag7)
					{
						text15 = "[0-9]+";
					}
					else
					{
						bool flag8 = text3.Equals("Remove");
						if (flag8)
						{
							text15 = "";
						}
						else
						{
							text15 = "[0-9]+-[0-9]+-[0-9]+";
						}
					}
				}
			}
			bool flag9 = text4.Equals("First Name") || text4.Equals("Skip");
			if (flag9)
			{
				text16 = "[A-Za-z0-9-()' ]+";
			}
			else
			{
				bool flag10 = text4.Equals("Last Name") || text4.Equals("Document Name");
				if (flag10)
				{
					text16 = "[A-Za-z0-9-()' ]+";
				}
				else
				{
					bool flag11 = text4.Equals("DOB YYYYMMDD") || text4.Equals("DOB MMDDYYYY") || text4.Equals("DOS YYYYMMDD") || text4.Equals("DOS MMDDYYYY") || text4.Equals("Encounter Number") || text4.Equals("Medical Record Number");
					if (flag11)
					{
						text16 = "[0-9]+";
					}
					else
					{
						bool flag12 = text4.Equals("Remove");
						if (flag12)
						{
							text16 = "";
						}
						else
						{
							text16 = "[0-9]+-[0-9]+-[0-9]+";
						}
					}
				}
			}
			bool flag13 = text5.Equals("First Name") || text5.Equals("Skip");
			if (flag13)
			{
				text17 = "[A-Za-z0-9-()' ]+";
			}
			else
			{
				bool flag14 = text5.Equals("Last Name") || text5.Equals("Document Name");
				if (flag14)
				{
					text17 = "[A-Za-z0-9-()' ]+";
				}
				else
				{
					bool flag15 = text5.Equals("DOB YYYYMMDD") || text5.Equals("DOB MMDDYYYY") || text5.Equals("DOS YYYYMMDD") || text5.Equals("DOS MMDDYYYY") || text5.Equals("Encounter Number") || text5.Equals("Medical Record Number");
					if (flag15)
					{
						text17 = "[0-9]+";
					}
					else
					{
						bool flag16 = text5.Equals("Remove");
						if (flag16)
						{
							text17 = "";
						}
						else
						{
							text17 = "[0-9]+-[0-9]+-[0-9]+";
						}
					}
				}
			}
			bool flag17 = text6.Equals("First Name") || text6.Equals("Skip");
			if (flag17)
			{
				text18 = "[A-Za-z0-9-()' ]+";
			}
			else
			{
				bool flag18 = text6.Equals("Last Name") || text6.Equals("Document Name");
				if (flag18)
				{
					text18 = "[A-Za-z0-9-()' ]+";
				}
				else
				{
					bool flag19 = text6.Equals("DOB YYYYMMDD") || text6.Equals("DOB MMDDYYYY") || text6.Equals("DOS YYYYMMDD") || text6.Equals("DOS MMDDYYYY") || text6.Equals("Encounter Number") || text6.Equals("Medical Record Number");
					if (flag19)
					{
						text18 = "[0-9]+";
					}
					else
					{
						bool flag20 = text6.Equals("Remove");
						if (flag20)
						{
							text18 = "";
						}
						else
						{
							text18 = "[0-9]+-[0-9]+-[0-9]+";
						}
					}
				}
			}
			bool flag21 = text7.Equals("First Name") || text7.Equals("Skip");
			if (flag21)
			{
				text19 = "[A-Za-z0-9-()' ]+";
			}
			else
			{
				bool flag22 = text7.Equals("Last Name") || text7.Equals("Document Name");
				if (flag22)
				{
					text19 = "[A-Za-z0-9-()' ]+";
				}
				else
				{
					bool flag23 = text7.Equals("DOB YYYYMMDD") || text7.Equals("DOB MMDDYYYY") || text7.Equals("DOS YYYYMMDD") || text7.Equals("DOS MMDDYYYY") || text7.Equals("Encounter Number") || text7.Equals("Medical Record Number");
					if (flag23)
					{
						text19 = "[0-9]+";
					}
					else
					{
						bool flag24 = text7.Equals("Remove");
						if (flag24)
						{
							text19 = "";
						}
						else
						{
							text19 = "[0-9]+-[0-9]+-[0-9]+";
						}
					}
				}
			}
			// The same separator mapping repeats for SS1 through SS6. A value outside the five
			// names listed gives an empty separator.
			bool flag25 = text8.Equals("Comma");
			if (flag25)
			{
				text20 = ",";
			}
			else
			{
				bool flag26 = text8.Equals("Space");
				if (flag26)
				{
					text20 = " ";
				}
				else
				{
					bool flag27 = text8.Equals("Comma Space");
					if (flag27)
					{
						text20 = ", ";
					}
					else
					{
						bool flag28 = text8.Equals("Underscore");
						if (flag28)
						{
							text20 = "_";
						}
						else
						{
							bool flag29 = text8.Equals("Period");
							if (flag29)
							{
								text20 = ".";
							}
							else
							{
								text20 = "";
							}
						}
					}
				}
			}
			bool flag30 = text9.Equals("Comma");
			if (flag30)
			{
				text21 = ",";
			}
			else
			{
				bool flag31 = text9.Equals("Space");
				if (flag31)
				{
					text21 = " ";
				}
				else
				{
					bool flag32 = text9.Equals("Comma Space");
					if (flag32)
					{
						text21 = ", ";
					}
					else
					{
						bool flag33 = text9.Equals("Underscore");
						if (flag33)
						{
							text21 = "_";
						}
						else
						{
							bool flag34 = text9.Equals("Period");
							if (flag34)
							{
								text21 = ".";
							}
							else
							{
								text21 = "";
							}
						}
					}
				}
			}
			bool flag35 = text10.Equals("Comma");
			if (flag35)
			{
				text22 = ",";
			}
			else
			{
				bool flag36 = text10.Equals("Space");
				if (flag36)
				{
					text22 = " ";
				}
				else
				{
					bool flag37 = text10.Equals("Comma Space");
					if (flag37)
					{
						text22 = ", ";
					}
					else
					{
						bool flag38 = text10.Equals("Underscore");
						if (flag38)
						{
							text22 = "_";
						}
						else
						{
							bool flag39 = text10.Equals("Period");
							if (flag39)
							{
								text22 = ".";
							}
							else
							{
								text22 = "";
							}
						}
					}
				}
			}
			bool flag40 = text11.Equals("Comma");
			if (flag40)
			{
				text23 = ",";
			}
			else
			{
				bool flag41 = text11.Equals("Space");
				if (flag41)
				{
					text23 = " ";
				}
				else
				{
					bool flag42 = text11.Equals("Comma Space");
					if (flag42)
					{
						text23 = ", ";
					}
					else
					{
						bool flag43 = text11.Equals("Underscore");
						if (flag43)
						{
							text23 = "_";
						}
						else
						{
							bool flag44 = text11.Equals("Period");
							if (flag44)
							{
								text23 = ".";
							}
							else
							{
								text23 = "";
							}
						}
					}
				}
			}
			bool flag45 = text12.Equals("Comma");
			if (flag45)
			{
				text24 = ",";
			}
			else
			{
				bool flag46 = text12.Equals("Space");
				if (flag46)
				{
					text24 = " ";
				}
				else
				{
					bool flag47 = text12.Equals("Comma Space");
					if (flag47)
					{
						text24 = ", ";
					}
					else
					{
						bool flag48 = text12.Equals("Underscore");
						if (flag48)
						{
							text24 = "_";
						}
						else
						{
							bool flag49 = text12.Equals("Period");
							if (flag49)
							{
								text24 = ".";
							}
							else
							{
								text24 = "";
							}
						}
					}
				}
			}
			bool flag50 = text13.Equals("Comma");
			if (flag50)
			{
				text25 = ",";
			}
			else
			{
				bool flag51 = text13.Equals("Space");
				if (flag51)
				{
					text25 = " ";
				}
				else
				{
					bool flag52 = text13.Equals("Comma Space");
					if (flag52)
					{
						text25 = ", ";
					}
					else
					{
						bool flag53 = text13.Equals("Underscore");
						if (flag53)
						{
							text25 = "_";
						}
						else
						{
							bool flag54 = text13.Equals("Period");
							if (flag54)
							{
								text25 = ".";
							}
							else
							{
								text25 = "";
							}
						}
					}
				}
			}
			// Fields and separators alternate in the order FF1, SS1, FF2, SS2 … FF6, SS6. A
			// "Remove" field or an unknown separator adds nothing, so its neighbours join
			// directly. Example: FF1 "Last Name", SS1 "Comma", FF2 "DOB MMDDYYYY", SS2 "Period",
			// and every later slot "Remove" with an unknown separator gives "[A-Za-z0-9-()'
			// ]+,[0-9]+.".
			string pattern = text14 + text20 + text15 + text21 + text16 + text22 + text17 + text23 + text18 + text24 + text19 + text25;
			// Only SS6 decides the tail. If it is "Period", the extension follows straight after
			// the pattern. Any other value gets a free-text block and a dot before the
			// extension. SS1 through SS5 never affect this choice.
			bool flag55 = text25.Equals(".");
			if (flag55)
			{
				pattern += text;
			}
			else
			{
				// The class admits letters, digits, comma, hyphen, underscore and space, and the
				// escaped "." matches the dot before the extension.
				pattern = pattern + "[A-Za-z0-9,\\-_ ]+\\." + text;
			}
			// The pattern is not anchored, so it matches anywhere in a name. fileExt is joined in
			// raw, so any regex metacharacters in it keep their special meaning.
			regex = new Regex(pattern);
			return regex;
		}

		/// <summary>
		/// Stamps the signature text in red 10pt Courier-Bold at x=40, 10 points below the top edge
		/// of every page. Returns false on any failure and logs it. The output file may be left
		/// partly written.
		/// </summary>
		public static bool addSig(string filepath, string output, string signature)
		{
			bool result = false;
			try
			{
				using (iTextSharp.text.pdf.PdfReader pdfReader = new iTextSharp.text.pdf.PdfReader(filepath))
				using (FileStream fileStream = new FileStream(output, FileMode.Create, FileAccess.Write))
				{
					// Every page uses the size and rotation of page 1, so pages with a different
					// size are placed at the origin of a page-1-sized sheet.
					Document document = new Document(pdfReader.GetPageSizeWithRotation(1));
					iTextSharp.text.pdf.PdfWriter instance = iTextSharp.text.pdf.PdfWriter.GetInstance(document, fileStream);
					document.Open();
					for (int i = 1; i <= pdfReader.NumberOfPages; i++)
					{
						document.NewPage();
						BaseFont baseFont = BaseFont.CreateFont("Courier-Bold", "Cp1252", false);
						PdfImportedPage importedPage = instance.GetImportedPage(pdfReader, i);
						PdfContentByte directContent = instance.DirectContent;
						directContent.AddTemplate(importedPage, 0f, 0f);
						directContent.BeginText();
						directContent.SetFontAndSize(baseFont, 10f);
						directContent.SetColorFill(iTextSharp.text.BaseColor.Red);
						directContent.ShowTextAligned(0, signature, 40f, document.PageSize.Height - 10f, 0f);
						directContent.EndText();
					}
					// The document is closed before the writer so the content is flushed while the
					// FileStream is still open.
					document.Close();
					instance.Close();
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
		/// The username and password are not used. Access relies on the process's own credentials
		/// to network_path. Returns 1 when copied, -1 when the source is missing, and 0 when an
		/// exception is thrown. An empty network_path throws inside the try and gives 0.
		/// </summary>
		public static int copyWithRes(string network_path, string username, string password, string filename, string dest_filename)
		{
			int result = 0;
			try
			{
				bool flag = !network_path.Substring(network_path.Length - 1, 1).Equals("\\");
				if (flag)
				{
					network_path += "\\";
				}
				string text = network_path + filename;
				bool flag2 = File.Exists(text);
				if (flag2)
				{
					File.Copy(text, dest_filename, true);
					result = 1;
				}
				else
				{
					logging.UpdateLogError("File Doesn't Exists - " + text);
					result = -1;
				}
			}
			catch (Exception ex)
			{
				logging.UpdateLogError("copyWithRes - " + ex.ToString());
			}
			return result;
		}

		public static string CalculateMD5(string filename)
		{
			string result;
			using (MD5 mD = MD5.Create())
			{
				using (FileStream fileStream = File.OpenRead(filename))
				{
					byte[] array = mD.ComputeHash(fileStream);
					// Returns the hash as 32 lowercase hex characters with no separators.
					result = BitConverter.ToString(array).Replace("-", "").ToLowerInvariant();
				}
			}
			return result;
		}

		public static void delete_file(string filepath)
		{
			try
			{
				bool flag = File.Exists(filepath);
				if (flag)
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
				bool flag = filefunc.datavant_deid_v4(datavant_deid_exe, auth_file, datavant_org, config_name, input_file, deid_output_file, deid_log_path, deid_token_log_path);
				if (flag)
				{
					bool flag2 = File.Exists(deid_output_file);
					if (flag2)
					{
						FileInfo fileInfo = new FileInfo(input_file);
						FileInfo fileInfo2 = new FileInfo(deid_output_file);
						bool input_uploaded = s3f.uploadS3(gv, input_file, fileInfo.Name, s3_bucket, s3_sub_bucket + "/demographic", s3_region, false);
						bool output_uploaded = s3f.uploadS3(gv, deid_output_file, fileInfo2.Name, s3_bucket, s3_sub_bucket + "/deid", s3_region, false);
						// An empty redshift_query skips queueing. A null query throws and is
						// logged as a failure.
						bool flag3 = redshift_query.Equals("");
						if (!flag3)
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
						bool flag4 = File.Exists(deid_log_path);
						if (flag4)
						{
							FileInfo fileInfo3 = new FileInfo(deid_log_path);
							if (s3f.uploadS3(gv, deid_log_path, fileInfo3.Name, s3_bucket, s3_sub_bucket + "/log", s3_region, false))
							{
								filefunc.delete_file(deid_log_path);
							}
						}
						bool flag5 = File.Exists(deid_token_log_path);
						if (flag5)
						{
							FileInfo fileInfo4 = new FileInfo(deid_token_log_path);
							if (s3f.uploadS3(gv, deid_token_log_path, fileInfo4.Name, s3_bucket, s3_sub_bucket + "/log", s3_region, false))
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
		/// The auth file content goes in on standard input rather than on the command line. The
		/// process exit code is not read, so true means only that the process started and exited.
		/// </summary>
		public static bool datavant_deid_v4(string datavant_exe, string auth_file, string datavant_org, string config_name, string input_file, string output_file, string log_path, string token_log_path)
		{
			bool result = false;
			string arguments = string.Format("tokenize -s \"{0}\" -c {1} -i \"{2}\" -o \"{3}\" --skip-name-preprocessing --dev-log-path \"{4}\" --token-log-path \"{5}\"", new object[]
			{
				datavant_org,
				config_name,
				input_file,
				output_file,
				log_path,
				token_log_path
			});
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
					if (File.Exists(auth_file))
					{
						process.StandardInput.Write(File.ReadAllText(auth_file));
					}
					// Closing standard input ends the stream the tool is reading from, so it stops
					// waiting for input.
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
		/// The password goes in on standard input after "-p". The exit code is ignored, as in the
		/// v4 call.
		/// </summary>
		public static bool datavant_deid(string password, string datavant_exe, string auth_file, string datavant_org, string config_name, string input_file, string output_file, string log_path, string token_log_path)
		{
			bool result = false;
			string arguments = string.Format("-a \"{0}\" -s {1} -c {2} -i \"{3}\" -o \"{4}\" --skip-name-preprocessing --dev-log-path \"{5}\" --token-log-path \"{6}\" -p", new object[]
			{
				auth_file,
				datavant_org,
				config_name,
				input_file,
				output_file,
				log_path,
				token_log_path
			});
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
		/// The partner site is inserted without quotes, so a value containing spaces would split
		/// into several arguments.
		/// </summary>
		public static bool datavant_link(string password, string datavant_exe, string auth_file, string datavant_org, string input_file, string output_file, string partner_site)
		{
			bool result = false;
			string arguments = string.Format("-a \"{0}\" -s {1} -i \"{2}\" -o \"{3}\" --send-to {4} -p", new object[]
			{
				auth_file,
				datavant_org,
				input_file,
				output_file,
				partner_site
			});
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
		/// Uploads the file over SFTP when s3_sftp is "TRUE" in any case, and otherwise to S3. A
		/// queue entry is posted only when the upload succeeded and the query is not empty. The
		/// method returns true even when the upload fails or the API does not report SUCCESS. It
		/// returns false only when an exception is thrown.
		/// </summary>
		public static bool add_to_queue(GVariables gv, webFunctions web, s3Function s3f, string full_filename, string redshift_query)
		{
			bool result = false;
			try
			{
				bool flag = false;
				FileInfo fileInfo = new FileInfo(full_filename);
				string name = fileInfo.Name;
				bool flag2 = gv.s3_sftp.ToUpper().Equals("TRUE");
				if (flag2)
				{
					flag = s3f.uploadSftp(gv.s3_sftp_host, gv.s3_sftp_port, gv.s3_sftp_user, gv.s3_sftp_pass, gv.s3_sftp_remote_path, full_filename);
				}
				else
				{
					flag = s3f.uploadS3(gv, full_filename);
				}
				bool flag3 = flag;
				if (flag3)
				{
					bool flag4 = !redshift_query.Equals("");
					if (flag4)
					{
						// Placeholders are replaced by literal text, so each one must appear
						// exactly as written, with the %% markers on both sides.
						redshift_query = redshift_query.Replace("%%client_id%%", gv.client_id);
						bool flag5 = gv.s3_sftp.ToUpper().Equals("TRUE");
						if (flag5)
						{
							// The SFTP path loads from the bucket name with "-sftp" appended,
							// matching where that upload lands.
							redshift_query = redshift_query.Replace("%%bucket_name%%", gv.AWS_BUCKET + "-sftp");
						}
						else
						{
							redshift_query = redshift_query.Replace("%%bucket_name%%", gv.AWS_BUCKET);
						}
						redshift_query = redshift_query.Replace("%%sub_bucket%%", gv.AWS_SUB_BUCKET);
						redshift_query = redshift_query.Replace("%%s3_filename%%", name);
						redshift_query = redshift_query.Replace("%%aws_region_name%%", gv.AWS_region_name);
						// The query and the file name are added without URL encoding, so an "&" or
						// "=" inside them would break the parameter list.
						string xtraParams = "&full_filename=" + name + "&redshift_query=" + redshift_query;
						string s = web.callApi(gv, "insertRSQueue", gv.apiSecretKey, xtraParams);
						JObject jObject = JObject.Parse(s);
						// A response that lacks these keys throws. The exception is caught and the
						// method returns false.
						bool flag6 = ((object)jObject["response"]["Update Status"]).ToString().ToUpper().Equals("SUCCESS");
						if (flag6)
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

		public static bool unzip_file(string source_zip_file, string dest_folder)
		{
			bool result = false;
			try
			{
				FastZip fastZip = new FastZip();
				// A null filter extracts every entry. Existing files in dest_folder are handled by
				// FastZip's default overwrite behaviour.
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
