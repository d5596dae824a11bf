// Compile stand-in for the licensed Syncfusion WPF controls: the editors, button and combo box the
// client's Form* controls derive from, the skin manager and resource hooks. Never constructed at
// run time here: the Form* controls refuse to start without a valid licence.
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Syncfusion.SfSkinManager
{
    /// <summary>
    /// The theme name is ignored in this stub, while Syncfusion's Theme keeps it as ThemeName.
    /// </summary>
    public class Theme(string themeName);

    public static class SfSkinManager
    {
        public static bool ApplyThemeAsDefaultStyle { get; set; }
        /// <summary>
        /// SetTheme does nothing in this stub, while Syncfusion applies the theme to the element.
        /// </summary>
        public static void SetTheme(DependencyObject obj, Theme theme) { }
    }
}

namespace Syncfusion.Windows.Shared
{
    public enum DateTimePattern { ShortDate }

    public class DateTimeEdit : TextBox
    {
        public static readonly DependencyProperty DateTimeProperty = DependencyProperty.Register(nameof(DateTime), typeof(System.DateTime?), typeof(DateTimeEdit));

        /// <summary>
        /// Throws NotSupportedException here, unlike Syncfusion, which creates the editor.
        /// </summary>
        public DateTimeEdit() => throw StandIn.Missing();
        public System.DateTime? DateTime { get => (System.DateTime?)GetValue(DateTimeProperty); set => SetValue(DateTimeProperty, value); }
        public bool IsEmptyDateEnabled { get; set; }
        public string NoneDateText { get; set; } = "";
        public bool ShowMaskOnNullValue { get; set; }
        public System.DateTime? NullValue { get; set; }
        public System.Globalization.CultureInfo? CultureInfo { get; set; }
        public DateTimePattern Pattern { get; set; }
        public event PropertyChangedCallback? DateTimeChanged;
    }
}

namespace Syncfusion.Windows.Shared.Resources
{
    public static class SR
    {
        public static void SetResources(Assembly assembly, string @namespace) { }
    }
}

namespace Syncfusion.Windows.Tools.Controls
{
    public class ButtonAdv : ButtonBase
    {
        public ButtonAdv() => throw StandIn.Missing();
        public string Label { get; set; } = "";
        public ImageSource? LargeIcon { get; set; }
        public ImageSource? SmallIcon { get; set; }
        public DataTemplate? IconTemplate { get; set; }
        public double IconWidth { get; set; }
        public double IconHeight { get; set; }
        public bool IsDefault { get; set; }
        public bool IsCancel { get; set; }
    }

    public class ComboBoxAdv : Selector
    {
        public ComboBoxAdv() => throw StandIn.Missing();
        public bool IsDropDownOpen { get; set; }
    }
}

namespace Syncfusion.Windows.Controls.Input
{
    public class SfTextBoxExt : TextBox
    {
        public static readonly DependencyProperty WatermarkProperty = DependencyProperty.Register("Watermark", typeof(object), typeof(SfTextBoxExt));

        public SfTextBoxExt() => throw StandIn.Missing();
        public string PlaceholderText { get; set; } = "";
    }
}
