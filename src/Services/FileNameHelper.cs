using System.IO;

namespace PdfFiller.Services;

/// <summary>
/// Output file names that never overwrite an existing file.
/// </summary>
public static class FileNameHelper
{
    /// <summary>
    /// A free path beside the input, with the input's name and the given extension.
    /// </summary>
    public static string GetDefaultOutputPath(string inputPath, string extension)
    {
        string directory = Path.GetDirectoryName(inputPath) ?? string.Empty;
        return GetAvailablePath(Path.Combine(directory, Path.GetFileNameWithoutExtension(inputPath) + extension));
    }

    /// <summary>
    /// The path itself when no file has it, else the first free "name (n).ext" beside it.
    /// </summary>
    public static string GetAvailablePath(string path)
    {
        string directory = Path.GetDirectoryName(path) ?? string.Empty;
        string name = Path.GetFileNameWithoutExtension(path);
        string extension = Path.GetExtension(path);
        string candidate = path;
        for (int number = 1; File.Exists(candidate); number++)
            candidate = Path.Combine(directory, $"{name} ({number}){extension}");
        return candidate;
    }
}
