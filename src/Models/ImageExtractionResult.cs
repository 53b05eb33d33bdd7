/*
 * Reports the outcome of extracting images from a PDF: the saved file paths, the output folder, a
 * success flag and the error text.
 */
using System.Collections.Generic;

namespace PdfFiller.Models
{
    public class ImageExtractionResult
    {
        /// <summary>
        /// Creates the list up front so ImageCount can be read on a fresh result without a null
        /// check.
        /// </summary>
        public ImageExtractionResult()
        {
            ImageFiles = new List<string>();
        }

        public List<string> ImageFiles { get; set; }

        public string OutputDirectory { get; set; }

        public bool Success { get; set; }

        public string ErrorMessage { get; set; }

        public int ImageCount
        {
            get { return ImageFiles.Count; }
        }
    }
}
