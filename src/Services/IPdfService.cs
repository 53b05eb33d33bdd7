using System.Collections.Generic;
using System.Threading.Tasks;
using PdfFiller.Models;

namespace PdfFiller.Services;

/// <summary>
/// Service for handling PDF operations
/// </summary>
public interface IPdfService
{
    /// <summary>
    /// Loads a PDF document from file
    /// </summary>
    Task<PdfDocument> LoadPdfAsync(string filePath);

    /// <summary>
    /// Fills form fields in a PDF
    /// </summary>
    Task<bool> FillFormAsync(string inputPath, Dictionary<string, string> fieldValues, string outputPath);

    /// <summary>
    /// Merges multiple PDFs
    /// </summary>
    Task<bool> MergePdfsAsync(List<string> inputFiles, string outputPath);

    /// <summary>
    /// Splits a PDF into individual pages
    /// </summary>
    Task<bool> SplitPdfAsync(string inputPath, string outputDirectory, int? startPage = null, int? endPage = null);

    /// <summary>
    /// Extracts text from a PDF
    /// </summary>
    Task<string> ExtractTextAsync(string inputPath);

    /// <summary>
    /// Adds a watermark to a PDF
    /// </summary>
    Task<bool> AddWatermarkAsync(string inputPath, string watermarkText, string outputPath,
        double opacity = 0.3, int fontSize = 48, double rotation = 45);

    /// <summary>
    /// Protects a PDF with a user password and optional owner password
    /// </summary>
    Task<bool> ProtectPdfAsync(string inputPath, string outputPath, string userPassword, string ownerPassword = null);

    /// <summary>
    /// Removes password protection from a PDF using the provided user password
    /// </summary>
    Task<bool> UnlockPdfAsync(string inputPath, string outputPath, string password);

    /// <summary>
    /// Rotates all pages (or a specific page) in a PDF by 90, 180, or 270 degrees.
    /// Pass <paramref name="pageNumber"/> (0-based) to rotate only that page.
    /// </summary>
    Task<bool> RotatePdfAsync(string inputPath, string outputPath, int rotation, int? pageNumber = null);

    /// <summary>
    /// Compresses a PDF
    /// </summary>
    Task<bool> CompressPdfAsync(string inputPath, string outputPath);

    /// <summary>
    /// Extracts images from a PDF and saves them to the specified output directory.
    /// Returns the list of saved image file paths.
    /// </summary>
    Task<ImageExtractionResult> ExtractImagesAsync(string inputPath, string outputDirectory);
}
