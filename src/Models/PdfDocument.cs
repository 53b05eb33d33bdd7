using System;
using System.Collections.Generic;

namespace PdfFiller.Models;

/// <summary>
/// Represents a PDF document with properties and metadata
/// </summary>
public class PdfDocument
{
    /// <summary>
    /// Full file path to the PDF
    /// </summary>
    public string FilePath { get; set; } = string.Empty;

    /// <summary>
    /// Document title
    /// </summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// Document author
    /// </summary>
    public string Author { get; set; } = string.Empty;

    /// <summary>
    /// Document subject
    /// </summary>
    public string Subject { get; set; } = string.Empty;

    /// <summary>
    /// Document keywords
    /// </summary>
    public string Keywords { get; set; } = string.Empty;

    /// <summary>
    /// Number of pages
    /// </summary>
    public int PageCount { get; set; }

    /// <summary>
    /// File size in bytes
    /// </summary>
    public long FileSize { get; set; }

    /// <summary>
    /// Last modified date
    /// </summary>
    public DateTime LastModified { get; set; }

    /// <summary>
    /// Creation date
    /// </summary>
    public DateTime CreatedDate { get; set; }

    /// <summary>
    /// Whether the document has forms
    /// </summary>
    public bool HasForms { get; set; }

    /// <summary>
    /// Whether the document is encrypted
    /// </summary>
    public bool IsEncrypted { get; set; }

    /// <summary>
    /// Form fields read from the AcroForm
    /// </summary>
    public List<FormField> FormFields { get; set; } = new();

    /// <summary>
    /// Custom metadata
    /// </summary>
    public Dictionary<string, string> Metadata { get; set; } = new();
}
