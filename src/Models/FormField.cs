using System;
using System.Collections.Generic;

namespace PdfFiller.Models;

/// <summary>
/// Represents a form field in a PDF
/// </summary>
public class FormField
{
    /// <summary>
    /// Field name
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Field type
    /// </summary>
    public FieldType Type { get; set; }

    /// <summary>
    /// Current value
    /// </summary>
    public string Value { get; set; } = string.Empty;

    /// <summary>
    /// Options for dropdown/radio fields
    /// </summary>
    public List<string> Options { get; set; } = new();

    /// <summary>
    /// Is this field required?
    /// </summary>
    public bool IsRequired { get; set; }

    /// <summary>
    /// Page number where the field is located (0-indexed)
    /// </summary>
    public int PageNumber { get; set; }

    /// <summary>
    /// X position of the field
    /// </summary>
    public double X { get; set; }

    /// <summary>
    /// Y position of the field
    /// </summary>
    public double Y { get; set; }

    /// <summary>
    /// Width of the field
    /// </summary>
    public double Width { get; set; }

    /// <summary>
    /// Height of the field
    /// </summary>
    public double Height { get; set; }

    /// <summary>
    /// Font name
    /// </summary>
    public string FontName { get; set; } = "Arial";

    /// <summary>
    /// Font size
    /// </summary>
    public double FontSize { get; set; } = 12;

    /// <summary>
    /// Text color
    /// </summary>
    public string TextColor { get; set; } = "#000000";

    /// <summary>
    /// Background color
    /// </summary>
    public string BackgroundColor { get; set; } = "#FFFFFF";

    /// <summary>
    /// Border color
    /// </summary>
    public string BorderColor { get; set; } = "#000000";

    /// <summary>
    /// Is the field read-only?
    /// </summary>
    public bool IsReadOnly { get; set; }

    /// <summary>
    /// Is the field flattened?
    /// </summary>
    public bool IsFlattened { get; set; }

    /// <summary>
    /// Field alignment (Left, Center, Right)
    /// </summary>
    public string Alignment { get; set; } = "Left";
}

/// <summary>
/// Types of form fields
/// </summary>
public enum FieldType
{
    /// <summary>
    /// Value 0, so it is the Type of any FormField that never sets one.
    /// </summary>
    Text,
    Checkbox,
    /// <summary>
    /// Members have implicit values, so inserting one renumbers every member after it wherever
    /// numbers are stored.
    /// </summary>
    RadioButton,
    /// <summary>
    /// Its choices, like RadioButton's, go in FormField.Options.
    /// </summary>
    Dropdown,
    Signature
}
