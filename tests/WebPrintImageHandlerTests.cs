/*
 * xUnit tests that drive WebPrintImageHandler.RunHandler as if from the command line and check
 * what it leaves behind: id.status files, converted PDFs in a hot folder, copied images under the
 * temp folder, and PostScript from a CUPS file printer. NewJobFolder must run first in each test,
 * since WriteJob, the handler and the assertions all use names relative to the process's current
 * directory. RunCapturingOutput also swaps the process-wide Console.Out, so these tests must not
 * overlap. ImageTransform and WebPrintJobMetadata are also tested directly, without a job run.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using NormeVio.WebPrint.Handler.Image;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

// Job files are resolved against the current folder, so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NormeVio.WebPrint.Handler.Tests
{
    public class WebPrintImageHandlerTests
    {
        /// <summary>
        /// Sample images that WriteJob and some tests copy into the job folder, found beside the
        /// test binaries.
        /// </summary>
        private static readonly string DataDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");

        // Each test runs in a fresh working folder of its own.
        private static string NewJobFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "web-print-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // This is process-wide, so relative names such as "7.metadata" resolve here for the
            // handler as well as for the test.
            Environment.CurrentDirectory = dir;
            return dir;
        }

        private static void WriteJob(string id, string image, string metadata)
        {
            // A null image leaves no .data file, which is how job 2 in RefusedJobsWriteTheirErrors
            // gets its missing-data error.
            if (image != null)
                File.Copy(Path.Combine(DataDir, image), id + ".data");
            File.WriteAllText(id + ".metadata", metadata);
        }

        /// <summary>
        /// The finally block restores Console.Out even when RunHandler throws, so the Assert.Throws
        /// cases in UsageAndParseErrors leave the console as it was.
        /// </summary>
        private static string RunCapturingOutput(params string[] args)
        {
            var output = new StringWriter();
            TextWriter original = Console.Out;
            Console.SetOut(output);
            try
            {
                WebPrintImageHandler.RunHandler(args);
            }
            finally
            {
                Console.SetOut(original);
            }
            return output.ToString();
        }

        // The image's drawn size in points, from the "w 0 0 h 15 y cm" matrix on the only page.
        private static double[] DrawnImageSize(string pdfFile)
        {
            using (PdfDocument doc = PdfReader.Open(pdfFile, PdfDocumentOpenMode.Import))
            {
                Assert.Equal(1, doc.PageCount);
                // Reads the decompressed bytes of the page's first content stream, where the image
                // drawing operators are expected.
                byte[] content = doc.Pages[0].Contents.Elements.GetDictionary(0).Stream.UnfilteredValue;
                // Groups 1 and 2 are the x and y scale of the image matrix, which give its width
                // and height in points.
                Match m = Regex.Match(Encoding.ASCII.GetString(content), @"q ([\d.]+) 0 0 ([\d.]+) 15 [\d.]+ cm");
                Assert.True(m.Success);
                // InvariantCulture keeps the dot as the decimal separator in any locale.
                return new[] { double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) };
            }
        }

        [Fact]
        public void UsageAndParseErrors()
        {
            NewJobFolder();
            // With no arguments, the usage text is printed instead of an exception being thrown.
            Assert.Contains("Usage:", RunCapturingOutput());
            // These argument lists must each throw InvalidOperationException rather than print
            // usage.
            Assert.Throws<InvalidOperationException>(() => RunCapturingOutput("-l"));
            Assert.Throws<InvalidOperationException>(() => RunCapturingOutput("7", "8"));
            Assert.Throws<InvalidOperationException>(() => RunCapturingOutput("-d"));
        }

        [Fact]
        public void TestIfValidStopsBeforeAnyJob()
        {
            string dir = NewJobFolder();
            RunCapturingOutput("-t");
            // An empty folder shows that "-t" wrote no status, log or job file.
            Assert.Empty(Directory.GetFiles(dir));
        }

        [Fact]
        public void UnitTestsPassForTheTempFolder()
        {
            NewJobFolder();
            string output = RunCapturingOutput("-unittests");
            Assert.Contains("PathCombineCheck normal case PASS", output);
            Assert.Contains("PathCombineCheck dotdot check PASS", output);
            Assert.Contains("PathCombineCheck dotdot Unix check PASS", output);
            Assert.Contains("PathCombineCheck filename path check PASS", output);
        }

        [Fact]
        public void SpooledJobIsConvertedToPdfTurnedAndFitted()
        {
            NewJobFolder();
            Directory.CreateDirectory("hot");
            // Unlike job 1 in RefusedJobsWriteTheirErrors, this metadata ends with "#END", so it
            // parses.
            WriteJob("7", "wide.png", "printer=Office\nprint-as-name=holiday photo.png\nconvert-pdf=1\n#END\n");

            WebPrintImageHandler.RunHandler(new[] { "-h", "hot", "7" });

            // The status file gets one line per stage, in this order.
            Assert.Equal("STATUS preparing-job\nSTATUS render-running\nSTATUS render-success\n", File.ReadAllText("7.status"));
            Assert.True(File.Exists(Path.Combine(Path.GetTempPath(), "web-print", "holiday photo.png")));
            // 10x8 in turned to 8x10 in: 576x720 pt, 15 pt from the corner.
            Assert.Equal(new double[] { 576, 720 }, DrawnImageSize(Path.Combine("hot", "7-converted.pdf")));
        }

        [Fact]
        public void TestModeWithPrinterPdfConvertsShrunkImage()
        {
            NewJobFolder();
            Directory.CreateDirectory("hot");
            File.Copy(Path.Combine(DataDir, "tall.png"), "tall.png");

            // In test mode the job id is 1234, as the status and PDF names checked below show.
            WebPrintImageHandler.RunHandler(new[] { "-h", "hot", "-test", "", "PDF", "tall.png" });

            Assert.EndsWith("STATUS render-success\n", File.ReadAllText("1234.status"));
            // 8x12 in shrunk to 7x10.5 in: 504x756 pt.
            double[] size = DrawnImageSize(Path.Combine("hot", "1234-converted.pdf"));
            // The ranges allow for rounding of 12/10.5 in the written matrix.
            Assert.InRange(size[0], 503, 504);
            Assert.InRange(size[1], 755, 756);
        }

        [Fact]
        public void RefusedJobsWriteTheirErrors()
        {
            NewJobFolder();
            WriteJob("1", "small.png", "printer=Office\nprint-as-name=a.png\n");
            WriteJob("2", null, "printer=Office\nprint-as-name=a.png\n#END\n");
            WriteJob("3", "small.png", "printer=Office\nprint-as-name=../x.png\n#END\n");
            // Job 3's name climbs out of the copy folder and job 4's holds a NUL character; both
            // fail at the copy step.
            WriteJob("4", "small.png", "printer=Office\nprint-as-name=a\0b.png\n#END\n");

            foreach (string id in new[] { "1", "2", "3", "4" })
                WebPrintImageHandler.RunHandler(new[] { id });

            Assert.Equal("ERROR-RAW Unable to parse job metadata file\n", File.ReadAllText("1.status"));
            Assert.Equal("ERROR-RAW Print data file does not exist.\n", File.ReadAllText("2.status"));
            Assert.Equal("STATUS preparing-job\nERROR-RAW Unable copy print data file when preparing print job.\n",
                File.ReadAllText("3.status"));
            Assert.Equal(File.ReadAllText("3.status"), File.ReadAllText("4.status"));
            // Job 3 would have landed here, because temp/web-print/../x.png resolves to
            // temp/x.png.
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "x.png")));
        }

        [Fact]
        public void SpooledJobIsPrintedToTheFilePrinter()
        {
            // The queue of stubs/file-printer.sh, which must be running.
            const string queueFile = "/tmp/WebPrint_Test.ps";
            // Removes last run's output so an old "%%EOF" cannot end the wait early.
            File.Delete(queueFile);
            NewJobFolder();
            WriteJob("42", "small.png", "printer=WebPrint_Test\nprint-as-name=holiday photo.png\ncopies=2\n#END\n");

            WebPrintImageHandler.RunHandler(new[] { "42" });

            Assert.EndsWith("STATUS render-success\n", File.ReadAllText("42.status"));
            // CUPS prints asynchronously.
            string ps = "";
            // Polls for up to 120 × 500 ms, about 60 seconds, until the PostScript is complete.
            for (int i = 0; i < 120 && !ps.Contains("%%EOF"); i++)
            {
                Thread.Sleep(500);
                ps = File.Exists(queueFile) ? File.ReadAllText(queueFile) : "";
            }
            // copies=2 shows up as two pages.
            Assert.Contains("%%Pages: 2", ps);
            // 600x300 px at 150 dpi: 288x144 pt.
            Match box = Regex.Match(ps, @"%%PageBoundingBox: (\d+) (\d+) (\d+) (\d+)");
            Assert.True(box.Success);
            // Width and height are upper-right minus lower-left corners, so any page offset
            // cancels out.
            Assert.Equal(288, int.Parse(box.Groups[3].Value) - int.Parse(box.Groups[1].Value));
            Assert.Equal(144, int.Parse(box.Groups[4].Value) - int.Parse(box.Groups[2].Value));
        }

        [Fact]
        public void UnknownPrinterEndsInRenderError()
        {
            NewJobFolder();
            File.Copy(Path.Combine(DataDir, "small.png"), "x.png");

            // There is no "-h" here, so the job goes to the named printer, which does not exist.
            WebPrintImageHandler.RunHandler(new[] { "-test", "", "No_Such_Printer", "x.png" });

            Assert.EndsWith("STATUS render-error\n", File.ReadAllText("1234.status"));
        }

        [Theory]
        [InlineData(4f, 2f, false, 1f)]         // fits
        [InlineData(10f, 8f, true, 1f)]         // turned
        [InlineData(8f, 12f, false, 12f / 10.5f)] // shrunk
        public void ImageTransformFitsTurnsAndShrinks(float widthInches, float heightInches, bool rotate, float scale)
        {
            // Making the pixel count 100 × inches at 100 dpi gives the bitmap exactly the stated
            // physical size.
            using (var image = new Bitmap((int)(widthInches * 100), (int)(heightInches * 100)))
            {
                image.SetResolution(100, 100);
                var tf = new ImageTransform(image, 10.5f, 8f);
                Assert.Equal(rotate, tf.Rotate);
                // Scale is a divisor: 12 in against the 10.5 in limit gives 12/10.5 ≈ 1.1429, and
                // dividing 8×12 by it gives 7×10.5 in, the size the PDF test expects.
                Assert.Equal(scale, tf.Scale, 4);
            }
        }

        [Fact]
        public void MetadataKeepsDefaultsForBadOrMissingValues()
        {
            NewJobFolder();
            File.WriteAllText("5.metadata", "printer=Office\ncopies=two\n#END\n");
            // The Logger takes its settings from a CommandLineHandler parsed from "-t" and names
            // "test.log".
            var metadata = new WebPrintJobMetadata(new Logger(new CommandLineHandler(new[] { "-t" }), "test.log"));

            // A non-numeric copies value does not make Parse fail. Copies keeps its default of 1,
            // and TimeoutSecs, absent from the file, stays at 60.
            Assert.True(metadata.Parse("5.metadata"));
            Assert.Equal(1, metadata.Copies);
            Assert.Equal(60, metadata.TimeoutSecs);
        }
    }
}
