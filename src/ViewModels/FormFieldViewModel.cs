using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using PdfFiller.Models;

namespace PdfFiller.ViewModels
{
    /// <summary>
    /// One form field as FillFormPage shows it. Edits stay here until the page fills the PDF.
    /// </summary>
    public class FormFieldViewModel : INotifyPropertyChanged
    {
        private string _value;
        private bool _isChecked;

        public FormFieldViewModel(FormField formField)
        {
            FormField = formField;
            _value = formField.Value;
            // PdfService reads a checkbox's state as "True" or "False".
            _isChecked = string.Equals(formField.Value, bool.TrueString, StringComparison.OrdinalIgnoreCase);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public FormField FormField { get; }

        public string Value
        {
            get { return _value; }
            set { _value = value; OnPropertyChanged(); }
        }

        public bool IsChecked
        {
            get { return _isChecked; }
            set { _isChecked = value; OnPropertyChanged(); }
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
