/*
 * Runs PDF work on the thread pool: PDFsharp opens, edits and writes documents, and PdfPig reads
 * text and images. Every method that writes a PDF passes its work to RunAsync, which turns any
 * exception into false. LoadPdfAsync and ExtractTextAsync let an exception fault their task, and
 * ExtractImagesAsync reports it in its result. Pages are copied with AddPages and SavePages from
 * documents opened in Import mode. Reading and filling a form share GetOptions and GetWidgets, so
 * a radio option's index in the list is also the index of the button that carries it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PdfFiller.Models;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.AcroForms;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using PdfSharp.Snippets.Font;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using PdfSharpDocument = PdfSharp.Pdf.PdfDocument;
using PdfPigDocument = UglyToad.PdfPig.PdfDocument;

namespace PdfFiller.Services;

/// <summary>
/// PDF operations on PDFsharp (forms, pages, drawing, passwords) and PdfPig (text and images).
/// The bool methods give false on any failure.
/// </summary>
public class PdfService : IPdfService
{
    /// <summary>
    /// Runs once, before PdfService is first used, so the fallback is in place before any XFont,
    /// such as the watermark's, is created.
    /// </summary>
    static PdfService()
    {
        // Used only where the platform finds no font, as under Mono; on Windows Arial is found first.
        GlobalFontSettings.FallbackFontResolver = new FailsafeFontResolver();
    }

    /// <summary>
    /// Nothing here catches exceptions, so an unreadable file faults the returned task instead of
    /// giving a result.
    /// </summary>
    public Task<Models.PdfDocument> LoadPdfAsync(string filePath)
    {
        return Task.Run(() =>
        {
            // Size and dates come from the file system, not from the PDF's info dictionary.
            var file = new FileInfo(filePath);
            using var document = PdfReader.Open(filePath, PdfDocumentOpenMode.Import);
            var formFields = ReadFormFields(document);
            return new Models.PdfDocument
            {
                FilePath = filePath,
                Title = document.Info.Title,
                Author = document.Info.Author,
                Subject = document.Info.Subject,
                Keywords = document.Info.Keywords,
                PageCount = document.PageCount,
                FileSize = file.Length,
                LastModified = file.LastWriteTime,
                CreatedDate = file.CreationTime,
                HasForms = document.AcroForm != null,
                IsEncrypted = document.SecuritySettings.IsEncrypted,
                FormFields = formFields
            };
        });
    }

    /// <summary>
    /// A file without a form throws at AcroForm.Fields, and RunAsync turns that into false.
    /// </summary>
    public Task<bool> FillFormAsync(string inputPath, Dictionary<string, string> fieldValues, string outputPath)
    {
        return RunAsync(() =>
        {
            using var document = PdfReader.Open(inputPath, PdfDocumentOpenMode.Modify);
            var fields = document.AcroForm.Fields;
            foreach (var fieldValue in fieldValues)
            {
                PdfAcroField field = fields[fieldValue.Key];
                // The value's index among the field's options, or -1. Only radio and choice fields
                // have options, so text and checkbox fields always get -1 and never use it.
                // Example: radio options [Yes, No] with value No give 1.
                int optionIndex = GetOptions(field).IndexOf(fieldValue.Value);
                switch (field)
                {
                    case PdfTextField textField:
                        textField.Text = fieldValue.Value;
                        break;
                    case PdfCheckBoxField checkBox:
                        // Only "true", in any letter case, checks the box; every other value,
                        // including an empty one, unchecks it.
                        checkBox.Checked = string.Equals(fieldValue.Value, bool.TrueString, StringComparison.OrdinalIgnoreCase);
                        break;
                    // A value that is not one of the group's options matches no case, so the field
                    // stays as it was.
                    case PdfRadioButtonField radioButton when optionIndex >= 0:
                        // Radio and choice values are written here: PDFsharp 6.2.4's SelectedIndex
                        // writes an object reference or a quoted string as the value. The group's value
                        // and the chosen button's state name the option; the other buttons are off.
                        radioButton.Elements.SetName("/V", "/" + fieldValue.Value);
                        var buttons = GetWidgets(radioButton).ToList();
                        // Buttons and options share one order, so button optionIndex gets the
                        // state and every other button gets /Off. With value No from the example
                        // above, button 1 gets /No and button 0 gets /Off.
                        for (int i = 0; i < buttons.Count; i++)
                            buttons[i].Elements.SetName("/AS", i == optionIndex ? "/" + fieldValue.Value : "/Off");
                        break;
                    case PdfChoiceField choice when optionIndex >= 0:
                        // The stored value is the export value that GetOptions read from /Opt.
                        choice.Elements.SetString("/V", fieldValue.Value);
                        break;
                }
            }

            // Viewers redraw the fields whose appearance PDFsharp does not render.
            document.AcroForm.Elements.SetBoolean("/NeedAppearances", true);
            document.Save(outputPath);
        });
    }

    /// <summary>
    /// Inputs are added in list order. If any input fails, the merge stops before Save, nothing is
    /// written and the result is false.
    /// </summary>
    public Task<bool> MergePdfsAsync(List<string> inputFiles, string outputPath)
    {
        return RunAsync(() =>
        {
            using var output = new PdfSharpDocument();
            foreach (string inputFile in inputFiles)
            {
                // PDFsharp copies pages into another document only from a document opened in
                // Import mode.
                using var input = PdfReader.Open(inputFile, PdfDocumentOpenMode.Import);
                AddPages(input, output, 1, input.PageCount);
            }

            output.Save(outputPath);
        });
    }

    /// <summary>
    /// Without bounds, every page goes to a file of its own. With a bound, the 1-based inclusive
    /// range goes to one file, and a range outside the document gives false.
    /// </summary>
    public Task<bool> SplitPdfAsync(string inputPath, string outputDirectory, int? startPage = null, int? endPage = null)
    {
        return RunAsync(() =>
        {
            using var input = PdfReader.Open(inputPath, PdfDocumentOpenMode.Import);
            string name = Path.GetFileNameWithoutExtension(inputPath);
            if (startPage == null && endPage == null)
            {
                // Writes one file per page, named name_page_n.pdf; SavePages adds " (n)" when that
                // name is already taken.
                for (int page = 1; page <= input.PageCount; page++)
                    SavePages(input, page, page, Path.Combine(outputDirectory, $"{name}_page_{page}.pdf"));
                return;
            }

            // When only one bound is given, the other defaults to that edge of the document.
            // Example: 10 pages with startPage 3 and no end give pages 3 to 10 in
            // name_pages_3-10.pdf.
            int first = startPage ?? 1;
            int last = endPage ?? input.PageCount;
            // A start of 0, a start after the end, or an end past the last page throws here, and
            // RunAsync reports false.
            if (first < 1 || first > last || last > input.PageCount)
                throw new ArgumentOutOfRangeException(nameof(startPage));
            SavePages(input, first, last, Path.Combine(outputDirectory, $"{name}_pages_{first}-{last}.pdf"));
        });
    }

    public Task<string> ExtractTextAsync(string inputPath)
    {
        return Task.Run(() =>
        {
            using var document = PdfPigDocument.Open(inputPath);
            // Each page's text is taken in PdfPig's content order, and the pages are joined with a
            // newline.
            return string.Join(Environment.NewLine, document.GetPages().Select(page => ContentOrderTextExtractor.GetText(page)));
        });
    }

    public Task<bool> AddWatermarkAsync(string inputPath, string watermarkText, string outputPath,
        double opacity, int fontSize, double rotation)
    {
        return RunAsync(() =>
        {
            using var document = PdfReader.Open(inputPath, PdfDocumentOpenMode.Modify);
            var font = new XFont("Arial", fontSize);
            // Opacity from 0 to 1 becomes the alpha byte of a mid grey (128, 128, 128): 0.3 gives
            // (int)76.5 = 76.
            var brush = new XSolidBrush(XColor.FromArgb((int)(opacity * 255), 128, 128, 128));
            foreach (PdfPage page in document.Pages)
            {
                // Append draws on top of the existing page content.
                using var graphics = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append);
                // Moving the origin to the page centre makes the text, drawn centred on (0,0),
                // turn about the middle of the page; the angle is applied negated.
                graphics.TranslateTransform(page.Width.Point / 2, page.Height.Point / 2);
                graphics.RotateTransform(-rotation);
                graphics.DrawString(watermarkText, font, brush, new XPoint(0, 0), XStringFormats.Center);
            }

            document.Save(outputPath);
        });
    }

    public Task<bool> ProtectPdfAsync(string inputPath, string outputPath, string userPassword, string ownerPassword = null)
    {
        return RunAsync(() =>
        {
            using var document = PdfReader.Open(inputPath, PdfDocumentOpenMode.Modify);
            document.SecuritySettings.UserPassword = userPassword;
            document.SecuritySettings.OwnerPassword = ownerPassword;
            document.Save(outputPath);
        });
    }

    public Task<bool> UnlockPdfAsync(string inputPath, string outputPath, string password)
    {
        return RunAsync(() =>
        {
            // Only Import mode opens a file that has a separate owner password with the user password.
            using var input = PdfReader.Open(inputPath, password, PdfDocumentOpenMode.Import);
            // The pages are copied into a new document that has no passwords set, so the output is
            // saved without them.
            using var output = new PdfSharpDocument();
            AddPages(input, output, 1, input.PageCount);
            output.Save(outputPath);
        });
    }

    public Task<bool> RotatePdfAsync(string inputPath, string outputPath, int rotation, int? pageNumber = null)
    {
        return RunAsync(() =>
        {
            using var document = PdfReader.Open(inputPath, PdfDocumentOpenMode.Modify);
            // pageNumber indexes document.Pages directly, which is 0-based; with no pageNumber
            // every page turns.
            var pages = pageNumber.HasValue ? new[] { document.Pages[pageNumber.Value] } : document.Pages.Cast<PdfPage>();
            foreach (PdfPage page in pages)
                page.Rotate = (page.Rotate + rotation) % 360;
            document.Save(outputPath);
        });
    }

    public Task<bool> CompressPdfAsync(string inputPath, string outputPath)
    {
        return RunAsync(() =>
        {
            using var document = PdfReader.Open(inputPath, PdfDocumentOpenMode.Modify);
            document.Options.NoCompression = false;
            document.Options.CompressContentStreams = true;
            document.Options.FlateEncodeMode = PdfFlateEncodeMode.BestCompression;
            // The options above reach only the streams PDFsharp writes itself, not those the file already holds.
            foreach (var dictionary in document.Internals.GetAllObjects().OfType<PdfDictionary>())
            {
                // Only unfiltered streams are zipped; a stream that already has a filter is left
                // as it is.
                if (dictionary.Stream != null && !dictionary.Stream.IsFiltered())
                    dictionary.Stream.Zip();
            }

            document.Save(outputPath);
        });
    }

    /// <summary>
    /// Images that PdfPig can turn into PNG are saved as .png; the others keep their raw bytes as
    /// .jpg, which is what a PDF holds for a JPEG image.
    /// </summary>
    public Task<ImageExtractionResult> ExtractImagesAsync(string inputPath, string outputDirectory)
    {
        // On a failure, ErrorMessage is set and Success stays false; files written before the
        // failure remain on disk and in ImageFiles.
        return Task.Run(() =>
        {
            var result = new ImageExtractionResult { OutputDirectory = outputDirectory };
            try
            {
                string name = Path.GetFileNameWithoutExtension(inputPath);
                using var document = PdfPigDocument.Open(inputPath);
                foreach (var page in document.GetPages())
                {
                    // Numbering starts again on each page, giving names such as
                    // report_page2_image1.png, and GetAvailablePath steps around files already in
                    // the folder.
                    int imageNumber = 0;
                    foreach (var image in page.GetImages())
                    {
                        imageNumber++;
                        bool isPng = image.TryGetPng(out byte[] png);
                        string path = FileNameHelper.GetAvailablePath(Path.Combine(outputDirectory,
                            $"{name}_page{page.Number}_image{imageNumber}{(isPng ? ".png" : ".jpg")}"));
                        File.WriteAllBytes(path, isPng ? png : image.RawMemory.ToArray());
                        result.ImageFiles.Add(path);
                    }
                }

                result.Success = true;
            }
            catch (Exception ex)
            {
                result.ErrorMessage = ex.Message;
            }

            return result;
        });
    }

    /// <summary>
    /// Maps normal completion to true and any exception to false; the exception's message is
    /// dropped.
    /// </summary>
    private static Task<bool> RunAsync(Action job)
    {
        return Task.Run(() =>
        {
            try
            {
                job();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        });
    }

    /// <summary>
    /// Adds the 1-based inclusive page range of source to target.
    /// </summary>
    private static void AddPages(PdfSharpDocument source, PdfSharpDocument target, int first, int last)
    {
        for (int page = first; page <= last; page++)
            target.AddPage(source.Pages[page - 1]);
    }

    private static void SavePages(PdfSharpDocument source, int first, int last, string path)
    {
        // Each part is a new document saved under a free variant of the path, so an earlier split
        // file is not overwritten.
        using var part = new PdfSharpDocument();
        AddPages(source, part, first, last);
        part.Save(FileNameHelper.GetAvailablePath(path));
    }

    /// <summary>
    /// Gives an empty list when the document has no form.
    /// </summary>
    private static List<FormField> ReadFormFields(PdfSharpDocument document)
    {
        var formFields = new List<FormField>();
        if (document.AcroForm == null)
            return formFields;

        foreach (string name in document.AcroForm.Fields.DescendantNames)
        {
            PdfAcroField field = document.AcroForm.Fields[name];
            // Every choice field counts as Dropdown, and any other field, such as a push button,
            // counts as Text. A checkbox's value is "True" or "False" from bool.ToString; fields
            // other than text and checkbox take /V through GetText.
            formFields.Add(new FormField
            {
                Name = name,
                Type = field switch
                {
                    PdfCheckBoxField => FieldType.Checkbox,
                    PdfRadioButtonField => FieldType.RadioButton,
                    PdfChoiceField => FieldType.Dropdown,
                    PdfSignatureField => FieldType.Signature,
                    _ => FieldType.Text
                },
                Value = field switch
                {
                    PdfTextField textField => textField.Text,
                    PdfCheckBoxField checkBox => checkBox.Checked.ToString(),
                    _ => GetText(field.Value)
                },
                Options = GetOptions(field),
                IsRequired = field.Flags.HasFlag(PdfAcroFieldFlags.Required),
                IsReadOnly = field.ReadOnly,
                PageNumber = FindPageNumber(document, field)
            });
        }

        return formFields;
    }

    /// <summary>
    /// A choice field's /Opt entries (the export value of a pair), or a radio group's states in the
    /// order of its buttons.
    /// </summary>
    private static List<string> GetOptions(PdfAcroField field)
    {
        switch (field)
        {
            case PdfChoiceField:
                // Each entry is either a plain string or an [export, display] pair; a missing /Opt
                // gives an empty list.
                var options = field.Elements.GetArray("/Opt");
                return options == null
                    ? new List<string>()
                    : options.Elements.Select(option => GetText(option is PdfArray pair ? pair.Elements[0] : option)).ToList();
            case PdfRadioButtonField:
                // Takes each button's first normal-appearance state other than /Off and trims the
                // slash, so states /Off and /Yes give "Yes". A button with no /AP or /N gives null
                // in its place.
                return GetWidgets(field).Select(widget => widget.Elements.GetDictionary("/AP")?.Elements.GetDictionary("/N")?.Elements.Keys
                    .FirstOrDefault(state => state != "/Off")?.TrimStart('/')).ToList();
            default:
                return new List<string>();
        }
    }

    /// <summary>
    /// Looks for the field's first widget in each page's /Annots, comparing objects by reference,
    /// and returns that page's 0-based index. It returns 0, the same as the first page, when no
    /// page lists the widget.
    /// </summary>
    private static int FindPageNumber(PdfSharpDocument document, PdfAcroField field)
    {
        var widget = GetWidgets(field).First();
        for (int page = 0; page < document.PageCount; page++)
        {
            var annotations = document.Pages[page].Elements.GetArray("/Annots");
            if (annotations != null && annotations.Elements.OfType<PdfReference>().Any(reference => reference.Value == widget))
                return page;
        }

        return 0;
    }

    /// <summary>
    /// A field with kids shows through them; a field without kids is its own widget.
    /// </summary>
    private static IEnumerable<PdfDictionary> GetWidgets(PdfAcroField field)
    {
        // Kids that are direct objects rather than references are skipped.
        var kids = field.Elements.GetArray("/Kids");
        return kids == null ? new[] { field } : kids.Elements.OfType<PdfReference>().Select(kid => (PdfDictionary)kid.Value);
    }

    /// <summary>
    /// A name loses its leading slash; any other item, including null, gives an empty string.
    /// </summary>
    private static string GetText(PdfItem item)
    {
        return item switch
        {
            PdfString text => text.Value,
            PdfName name => name.Value.TrimStart('/'),
            _ => string.Empty
        };
    }
}
