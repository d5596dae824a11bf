using System.Globalization;
using System.Windows;
using System.Windows.Markup;
using GarviLio.Pro.Core.Shared;

namespace DorleRa.Runtime;

/// <summary>
/// Sets the process cultures from the stored UI language before App exists: texts follow the
/// language, numbers and dates the shared display culture.
/// </summary>
public static class UiCulture
{
    public static void Initialize(string language)
    {
        var ui = CultureInfo.GetCultureInfo(language);
        CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.CurrentUICulture = ui;
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = UiDisplayFormat.Culture;
        // WPF bindings format with the element Language, which is en-US unless overridden.
        FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(ui.IetfLanguageTag)));
    }
}
