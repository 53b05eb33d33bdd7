/*
 * Shows the application's title and version, read from Info, on the About page.
 */
using System.Windows.Controls;

namespace PdfFiller.Views
{
    public partial class AboutPage : Page
    {
        public AboutPage()
        {
            InitializeComponent();
            TxtTitle.Text = Info.Title;
            TxtVersion.Text = "Version " + Info.Version;
        }
    }
}
