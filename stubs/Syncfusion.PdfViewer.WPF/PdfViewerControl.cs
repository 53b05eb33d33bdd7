// Stand-in for the Syncfusion PDF viewer control, which no registry here serves. It renders nothing:
// Load keeps the file and reads its page count with PDFsharp, and Save writes that file to another path.
using System;
using System.IO;
using System.Windows.Controls;
using PdfSharp.Pdf.IO;

namespace Syncfusion.Windows.PdfViewer
{
    public class PdfViewerControl : Control
    {
        private string _filePath;

        public event EventHandler DocumentLoaded;

        public int PageCount { get; private set; }

        public bool IsTextSelectionEnabled { get; set; }

        public bool IsTextSearchEnabled { get; set; }

        public void Load(string filePath)
        {
            using (var document = PdfReader.Open(filePath, PdfDocumentOpenMode.Import))
                PageCount = document.PageCount;
            _filePath = filePath;
            DocumentLoaded?.Invoke(this, EventArgs.Empty);
        }

        public void Save(string filePath)
        {
            File.Copy(_filePath, filePath, true);
        }
    }
}
