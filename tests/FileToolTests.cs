using System;
using System.IO;
using System.Linq;
using CalreLio;
using Xunit;

namespace Enterprise.Tests
{
    public class FileToolTests
    {
        static string pdf(string path, int pages)
        {
            using (var doc = new PdfSharp.Pdf.PdfDocument())
            {
                for (int i = 0; i < pages; i++) { doc.AddPage(); }
                doc.Save(path);
            }
            return path;
        }

        [Fact]
        public void A_PDF_is_counted_split_into_pages_and_stamped_on_every_page()
        {
            var gv = Env.gv();
            string source = pdf(gv.processFolder + "chart.pdf", 3);
            string stamped = gv.processFolder + "signed.pdf";
            Directory.CreateDirectory(gv.processFolder + "pages");

            Assert.Equal(3, filefunc.getNumberOfPdfPages(source));
            filefunc.splitPDF(source, gv.processFolder + "pages/");
            Assert.True(filefunc.addSig(source, stamped, "Signed by Dr. Lee"));

            Assert.Equal(new[] { "chart - Page 00001.pdf", "chart - Page 00002.pdf", "chart - Page 00003.pdf" }, Directory.GetFiles(gv.processFolder + "pages").Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal(1, filefunc.getNumberOfPdfPages(gv.processFolder + "pages/chart - Page 00002.pdf"));
            var reader = new iTextSharp.text.pdf.PdfReader(stamped);
            Assert.Equal(3, reader.NumberOfPages);
            Assert.Contains("Signed by Dr. Lee", System.Text.Encoding.ASCII.GetString(reader.GetPageContent(3)));
        }

        [Fact]
        public void A_file_that_is_no_PDF_is_moved_to_the_fail_folder_and_counts_no_pages()
        {
            var gv = Env.gv();
            string name = Guid.NewGuid().ToString("N") + ".pdf";
            File.WriteAllText(gv.processFolder + name, "not a pdf");

            Assert.Equal(0, filefunc.getNumberOfPdfPages(gv.processFolder + "missing.pdf"));
            filefunc.splitPDF(gv.processFolder + name, gv.processFolder);
            Assert.False(filefunc.addSig(gv.processFolder + name + ".none", gv.processFolder + "out.pdf", "x"));

            Assert.False(File.Exists(gv.processFolder + name));
            Assert.Equal("not a pdf", File.ReadAllText(Path.Combine(System.Configuration.ConfigurationManager.AppSettings["failDir"], name)));
        }

        [Fact]
        public void The_file_name_pattern_follows_the_settings_slots()
        {
            var format = filefunc.getFileFormat("pdf");

            Assert.Matches(format, "Lee_Ann_19700102_Lab Result.pdf");
            Assert.DoesNotMatch(format, "Lee_Ann_1970-01-02_Lab.pdf");
            Assert.DoesNotMatch(format, "Lee_Ann_19700102_Lab Result.txt");
        }

        [Fact]
        public void Files_are_copied_from_a_share_hashed_unzipped_and_deleted()
        {
            var gv = Env.gv();
            string share = gv.processFolder + "share/";
            Directory.CreateDirectory(share);
            File.WriteAllText(share + "abc.txt", "abc");
            new ICSharpCode.SharpZipLib.Zip.FastZip().CreateZip(gv.processFolder + "bundle.zip", share, false, null);

            Assert.Equal(1, filefunc.copyWithRes(share, "user", "pw", "abc.txt", gv.processFolder + "copy.txt"));
            Assert.Equal(-1, filefunc.copyWithRes(share, "user", "pw", "none.txt", gv.processFolder + "none.txt"));
            Assert.Equal(0, filefunc.copyWithRes("", "user", "pw", "abc.txt", gv.processFolder + "none.txt"));
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", filefunc.CalculateMD5(gv.processFolder + "copy.txt"));
            Assert.True(filefunc.unzip_file(gv.processFolder + "bundle.zip", gv.processFolder + "unzipped"));
            Assert.False(filefunc.unzip_file(gv.processFolder + "copy.txt", gv.processFolder + "unzipped"));
            Assert.Equal("abc", File.ReadAllText(gv.processFolder + "unzipped/abc.txt"));
            filefunc.delete_file(gv.processFolder + "copy.txt");
            Assert.False(File.Exists(gv.processFolder + "copy.txt"));
        }
    }
}
