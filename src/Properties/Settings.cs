using System.Configuration;
using System.Windows;

namespace PdfFiller.Properties
{
    /// <summary>
    /// User settings kept between runs. A first start has no saved size (0) and no saved position
    /// (-1), so the window keeps its XAML size and default position.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public double WindowWidth
        {
            get { return (double)this[nameof(WindowWidth)]; }
            set { this[nameof(WindowWidth)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public double WindowHeight
        {
            get { return (double)this[nameof(WindowHeight)]; }
            set { this[nameof(WindowHeight)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("-1")]
        public double WindowLeft
        {
            get { return (double)this[nameof(WindowLeft)]; }
            set { this[nameof(WindowLeft)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("-1")]
        public double WindowTop
        {
            get { return (double)this[nameof(WindowTop)]; }
            set { this[nameof(WindowTop)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("Normal")]
        public WindowState WindowState
        {
            get { return (WindowState)this[nameof(WindowState)]; }
            set { this[nameof(WindowState)] = value; }
        }

        /// <summary>
        /// A culture name such as "de-DE"; blank means the system's language.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string Language
        {
            get { return (string)this[nameof(Language)]; }
            set { this[nameof(Language)] = value; }
        }
    }
}
