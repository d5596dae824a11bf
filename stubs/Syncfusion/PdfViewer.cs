// Compile stand-in for the licensed Syncfusion WPF controls: the PDF viewer.
// Never constructed at run time here: without a valid licence documents open outside the client.
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Syncfusion.Windows.PdfViewer;

public enum ZoomMode { FitPage }

public class PdfProgressIndicator
{
    public string InitialLoadingMessage { get; set; } = "";
}

public class ThumbnailSettings
{
    public bool IsVisible { get; set; }
    public bool IsExpanded { get; set; }
}

public class IconSettings
{
    public bool IsIconVisible { get; set; }
}

public class CommentSettings
{
    public bool IsVisible { get; set; }
}

public class ToolbarSettings
{
    public bool ShowAnnotationTools { get; set; }
}

public class PdfViewerControl : Control
{
    /// <summary>
    /// Constructing throws NotSupportedException in this stub, unlike Syncfusion's
    /// PdfViewerControl, which creates the viewer.
    /// </summary>
    public PdfViewerControl() => throw StandIn.Missing();
    public bool ShowToolbar { get; set; }
    public bool IsBookmarkEnabled { get; set; }
    public bool IsTextSearchEnabled { get; set; }
    public bool EnableNotificationBar { get; set; }
    public bool EnableLayers { get; set; }
    public bool EnableRedactionTool { get; set; }
    public ThumbnailSettings ThumbnailSettings { get; } = new();
    public IconSettings FormSettings { get; } = new();
    public IconSettings PageOrganizerSettings { get; } = new();
    public CommentSettings CommentSettings { get; } = new();
    public ToolbarSettings ToolbarSettings { get; } = new();
    public PdfProgressIndicator? ProgressIndicator { get; set; }
    public ZoomMode ZoomMode { get; set; }
    public int ZoomPercentage { get; }
    public int CurrentPageIndex { get; }
    public int PageCount { get; }
    public event EventHandler? DocumentLoaded;
    public event EventHandler? ErrorOccurred;
    public event EventHandler? CurrentPageChanged;
    public void ZoomTo(int zoomPercentage) => throw StandIn.Missing();
    public void GoToPageAtIndex(int pageIndex) => throw StandIn.Missing();
    public void Load(System.IO.Stream stream) => throw StandIn.Missing();
    public void Unload() => throw StandIn.Missing();
    public BitmapSource ExportAsImage(int pageIndex, float dpiX, float dpiY) => throw StandIn.Missing();
}

public static class LocalizationManager
{
    /// <summary>
    /// SetResources does nothing here, while Syncfusion loads the viewer's localized strings from
    /// the given assembly and namespace.
    /// </summary>
    public static void SetResources(Assembly assembly, string @namespace) { }
}
