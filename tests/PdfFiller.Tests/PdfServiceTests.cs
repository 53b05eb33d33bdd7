/*
 * Runs each PdfService operation against real files: a form shipped next to the test binaries and
 * PDFs that the helpers build in a temporary folder. The folder is new for each test instance and
 * is deleted with everything in it on Dispose. Outputs are read back with PdfSharp in import mode
 * for pages, rotations and form fields, and with PdfPig for page text. MakePdf pages differ only
 * in width, so the widths of an output show which source pages it holds and in what order.
 * MakeTextPdf leaves its streams unfiltered so that compression has something to shrink.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PdfFiller.Services;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.AcroForms;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using Xunit;
using PdfPigDocument = UglyToad.PdfPig.PdfDocument;

namespace PdfFiller.Tests
{
    public class PdfServiceTests : IDisposable
    {
        // A 2x2 red PNG.
        private const string RedPng = "iVBORw0KGgoAAAANSUhEUgAAAAIAAAACCAIAAAD91JpzAAAAEElEQVR4nGP4z8AARAwQCgAf7gP9i18U1AAAAABJRU5ErkJggg==";

        // Created first, so its font set-up is in place before the helpers below draw text.
        private readonly IPdfService _service = new PdfService();
        /// <summary>
        /// A fresh Guid folder per instance; xUnit makes a new instance for each test, so tests
        /// never see each other's files.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "PdfFillerTests", Guid.NewGuid().ToString("N"));
        private readonly string _form = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "form.pdf");

        public PdfServiceTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            // Recursive, so subfolders made by the split and image tests go too.
            Directory.Delete(_folder, true);
        }

        [Fact]
        public async Task Load_CountsPagesAndReadsFields()
        {
            var document = await _service.LoadPdfAsync(_form);

            Assert.Equal(1, document.PageCount);
            Assert.True(document.HasForms);
            // Fields must come back in this order, which the index-based checks below rely on.
            Assert.Equal(new[] { "Name", "Agree", "Size", "Color" }, document.FormFields.Select(f => f.Name));
            Assert.Equal(Models.FieldType.Text, document.FormFields[0].Type);
            Assert.Equal("Old", document.FormFields[0].Value);
            Assert.Equal(Models.FieldType.Checkbox, document.FormFields[1].Type);
            // An unchecked box reads as "False", the same bool.ToString() form FillFormAsync is
            // given.
            Assert.Equal("False", document.FormFields[1].Value);
            Assert.Equal(Models.FieldType.RadioButton, document.FormFields[2].Type);
            Assert.Equal("Small", document.FormFields[2].Value);
            Assert.Equal(new[] { "Small", "Large" }, document.FormFields[2].Options);
            Assert.Equal(Models.FieldType.Dropdown, document.FormFields[3].Type);
            Assert.Equal(new[] { "Red", "Blue" }, document.FormFields[3].Options);
        }

        [Fact]
        public async Task FillForm_WritesValues()
        {
            string output = InFolder("filled.pdf");

            // As FillFormPage sends them: text as typed, a checkbox as bool.ToString().
            var values = new Dictionary<string, string> { { "Name", "Ada Lovelace" }, { "Agree", "True" }, { "Size", "Large" }, { "Color", "Blue" } };
            Assert.True(await _service.FillFormAsync(_form, values, output));

            using var filled = PdfReader.Open(output, PdfDocumentOpenMode.Import);
            Assert.Equal("Ada Lovelace", ((PdfTextField)filled.AcroForm.Fields["Name"]).Text);
            Assert.True(((PdfCheckBoxField)filled.AcroForm.Fields["Agree"]).Checked);
            var size = filled.AcroForm.Fields["Size"];
            // The radio group's value is stored as a PDF name, so it carries a leading slash.
            Assert.Equal("/Large", size.Elements.GetName("/V"));
            // Each kid's /AS tells which widget is shown as on: the first is /Off and the second
            // is /Large.
            Assert.Equal(new[] { "/Off", "/Large" }, size.Elements.GetArray("/Kids").Elements
                .Select(kid => ((PdfDictionary)((PdfReference)kid).Value).Elements.GetName("/AS")));
            // The dropdown value is stored as a plain string, not a name.
            Assert.Equal("Blue", filled.AcroForm.Fields["Color"].Elements.GetString("/V"));
        }

        [Fact]
        public async Task Merge_KeepsPagesInListOrder()
        {
            string first = MakePdf("first.pdf", 2, 100, 200);
            string second = MakePdf("second.pdf", 1, 300);
            string output = InFolder("merged.pdf");

            // The list puts second before first, so the expected widths are 300, then 100 and 200:
            // pages follow the list order.
            Assert.True(await _service.MergePdfsAsync(new List<string> { second, first }, output));

            Assert.Equal(new[] { 300.0, 100.0, 200.0 }, PageWidths(output));
        }

        [Fact]
        public async Task Split_WithoutBounds_WritesOneFilePerPage()
        {
            string input = MakePdf("book.pdf", 3, 200);
            string outputFolder = Directory.CreateDirectory(InFolder("pages")).FullName;

            // With no bounds, every page goes to its own file named after the input with _page_
            // and a one-based number.
            Assert.True(await _service.SplitPdfAsync(input, outputFolder));

            // An ordinal sort gives page order here only because all three numbers are single
            // digits.
            var files = Directory.GetFiles(outputFolder).OrderBy(f => f).ToArray();
            Assert.Equal(new[] { "book_page_1.pdf", "book_page_2.pdf", "book_page_3.pdf" }, files.Select(Path.GetFileName));
            Assert.All(files, file => Assert.Single(PageWidths(file)));
        }

        [Fact]
        public async Task Split_WithRange_WritesThosePagesToOneFile()
        {
            string input = MakePdf("book.pdf", 4, 100, 200, 300, 400);
            string outputFolder = Directory.CreateDirectory(InFolder("range")).FullName;

            // Bounds are one-based and inclusive, so pages 2 and 3 give the widths 200 and 300.
            Assert.True(await _service.SplitPdfAsync(input, outputFolder, 2, 3));

            string file = Assert.Single(Directory.GetFiles(outputFolder));
            Assert.Equal(new[] { 200.0, 300.0 }, PageWidths(file));
        }

        /// <summary>
        /// (3, 2) starts after its end and (2, 4) ends past the third and last page; both must
        /// return false without writing a file.
        /// </summary>
        [Theory]
        [InlineData(3, 2)]
        [InlineData(2, 4)]
        public async Task Split_RangeAfterItsEndOrPastTheLastPage_GivesFalse(int startPage, int endPage)
        {
            string input = MakePdf("book.pdf", 3, 200);
            string outputFolder = Directory.CreateDirectory(InFolder("invalid")).FullName;

            Assert.False(await _service.SplitPdfAsync(input, outputFolder, startPage, endPage));
            Assert.Empty(Directory.GetFiles(outputFolder));
        }

        [Fact]
        public async Task Rotate_TurnsEveryPageOrTheOneGiven()
        {
            string input = MakePdf("turn.pdf", 2, 200);
            string all = InFolder("all.pdf");
            string second = InFolder("second.pdf");

            Assert.True(await _service.RotatePdfAsync(input, all, 90));
            // Page index 1 picks the second page, so only it turns, as the expected rotations 0
            // and 180 show.
            Assert.True(await _service.RotatePdfAsync(input, second, 180, 1));

            Assert.Equal(new[] { 90, 90 }, PageRotations(all));
            Assert.Equal(new[] { 0, 180 }, PageRotations(second));
        }

        [Fact]
        public async Task Compress_KeepsThePages()
        {
            // About 60 lines of unfiltered page content.
            string line = "The quick brown fox jumps over the lazy dog";
            string input = MakeTextPdf("big.pdf", string.Join("\n", Enumerable.Repeat(line, 60)), "Last page");
            string output = InFolder("small.pdf");

            Assert.True(await _service.CompressPdfAsync(input, output));

            // The output can be smaller only because the input streams were written unfiltered.
            Assert.True(new FileInfo(output).Length < new FileInfo(input).Length);
            Assert.Equal(2, PageWidths(output).Length);
            // Line breaks become spaces so the pattern can span both pages' text and check their
            // order.
            Assert.Matches("lazy dog.*Last page", (await _service.ExtractTextAsync(output)).Replace(Environment.NewLine, " "));
        }

        [Fact]
        public async Task ExtractText_ReadsEveryPageInOrder()
        {
            string input = MakeTextPdf("text.pdf", "First page", "Second page");

            string extracted = await _service.ExtractTextAsync(input);

            Assert.Matches("First page.*Second page", extracted.Replace(Environment.NewLine, " "));
        }

        [Fact]
        public async Task Watermark_PutsTheTextOnEveryPage()
        {
            string input = MakePdf("plain.pdf", 2, 400);
            string output = InFolder("marked.pdf");

            Assert.True(await _service.AddWatermarkAsync(input, "CONFIDENTIAL", output));

            using var document = PdfPigDocument.Open(output);
            Assert.All(document.GetPages(), page => Assert.Contains("CONFIDENTIAL", page.Text));
        }

        [Fact]
        public async Task Protect_NeedsThePassword_AndUnlockRemovesIt()
        {
            string input = MakePdf("open.pdf", 2, 200);
            string locked = InFolder("locked.pdf");
            string unlocked = InFolder("unlocked.pdf");

            Assert.True(await _service.ProtectPdfAsync(input, locked, "user-secret", "owner-secret"));
            // Opening without a password must fail once the file is protected.
            Assert.ThrowsAny<Exception>(() => PdfReader.Open(locked, PdfDocumentOpenMode.Import).Dispose());

            // A wrong password gives false and leaves no output file behind.
            Assert.False(await _service.UnlockPdfAsync(locked, unlocked, "wrong"));
            Assert.False(File.Exists(unlocked));

            Assert.True(await _service.UnlockPdfAsync(locked, unlocked, "user-secret"));
            // The unlocked file keeps both pages at their original width.
            Assert.Equal(new[] { 200.0, 200.0 }, PageWidths(unlocked));
        }

        [Fact]
        public async Task Protect_WithoutOwnerPassword_OpensWithTheUserPassword()
        {
            string input = MakePdf("open.pdf", 1, 200);
            string locked = InFolder("locked.pdf");

            // ProtectPdfPage passes null when no owner password is typed.
            Assert.True(await _service.ProtectPdfAsync(input, locked, "user-secret", null));

            // With no owner password the file still refuses to open without a password, yet opens
            // with the user one.
            Assert.ThrowsAny<Exception>(() => PdfReader.Open(locked, PdfDocumentOpenMode.Import).Dispose());
            using var document = PdfReader.Open(locked, "user-secret", PdfDocumentOpenMode.Import);
            Assert.Equal(1, document.PageCount);
        }

        [Fact]
        public async Task ExtractImages_SavesEachImageNamedAfterThePdf()
        {
            string input = InFolder("photo.pdf");
            // A one-page PDF with the PNG drawn at 100 by 100 points, so exactly one image is
            // there to extract.
            using (var document = new PdfDocument())
            using (var png = new MemoryStream(Convert.FromBase64String(RedPng)))
            {
                using (var graphics = XGraphics.FromPdfPage(document.AddPage()))
                    graphics.DrawImage(XImage.FromStream(png), 50, 50, 100, 100);
                document.Save(input);
            }

            string outputFolder = Directory.CreateDirectory(InFolder("images")).FullName;
            var result = await _service.ExtractImagesAsync(input, outputFolder);

            Assert.True(result.Success, result.ErrorMessage);
            Assert.Equal(1, result.ImageCount);
            // Names are built from the PDF's name, a one-based page number and a one-based image
            // number.
            Assert.Equal("photo_page1_image1.png", Path.GetFileName(result.ImageFiles[0]));
            Assert.True(File.ReadAllBytes(result.ImageFiles[0]).Length > 0);
        }

        [Fact]
        public async Task ExtractImages_OfAMissingFile_ReportsTheError()
        {
            // A missing file is reported through the result's flag and message, not by an
            // exception.
            var result = await _service.ExtractImagesAsync(InFolder("missing.pdf"), _folder);

            Assert.False(result.Success);
            Assert.False(string.IsNullOrEmpty(result.ErrorMessage));
        }

        [Fact]
        public void FileNames_NeverPointAtATakenFile()
        {
            string input = MakePdf("report.pdf", 1, 200);
            // Both report.pdf and report (1).pdf now exist in the folder.
            File.WriteAllText(InFolder("report (1).pdf"), "taken");

            // report.txt is free, so it comes back unchanged; for .pdf the plain name and (1) are
            // taken, so the next free number is (2).
            Assert.Equal(InFolder("report.txt"), FileNameHelper.GetDefaultOutputPath(input, ".txt"));
            Assert.Equal(InFolder("report (2).pdf"), FileNameHelper.GetDefaultOutputPath(input, ".pdf"));
            Assert.Equal(InFolder("report (2).pdf"), FileNameHelper.GetAvailablePath(input));
        }

        private string InFolder(string name)
        {
            return Path.Combine(_folder, name);
        }

        /// <summary>
        /// A PDF of blank pages; a page without its own width takes the last one given.
        /// </summary>
        private string MakePdf(string name, int pageCount, params double[] widths)
        {
            string path = InFolder(name);
            using var document = new PdfDocument();
            for (int i = 0; i < pageCount; i++)
                document.AddPage().Width = XUnit.FromPoint(widths[Math.Min(i, widths.Length - 1)]);
            document.Save(path);
            return path;
        }

        /// <summary>
        /// A PDF with a page for each text, one line of it under another, its streams left unfiltered.
        /// </summary>
        private string MakeTextPdf(string name, params string[] pageTexts)
        {
            string path = InFolder(name);
            using var document = new PdfDocument();
            // Keeps the content streams unfiltered, so compression can later make the file
            // smaller.
            document.Options.NoCompression = true;
            foreach (string text in pageTexts)
            {
                using var graphics = XGraphics.FromPdfPage(document.AddPage());
                string[] lines = text.Split('\n');
                for (int i = 0; i < lines.Length; i++)
                    graphics.DrawString(lines[i], new XFont("Arial", 10), XBrushes.Black, new XPoint(50, 50 + 12 * i));
            }

            document.Save(path);
            return path;
        }

        private static double[] PageWidths(string path)
        {
            using var document = PdfReader.Open(path, PdfDocumentOpenMode.Import);
            // Widths are read in points, matching the values given to MakePdf.
            return document.Pages.Cast<PdfPage>().Select(page => page.Width.Point).ToArray();
        }

        private static int[] PageRotations(string path)
        {
            using var document = PdfReader.Open(path, PdfDocumentOpenMode.Import);
            return document.Pages.Cast<PdfPage>().Select(page => page.Rotate).ToArray();
        }
    }
}
