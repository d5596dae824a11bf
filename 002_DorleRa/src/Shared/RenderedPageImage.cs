using System.Windows;
using System.Windows.Controls;

namespace DorleRa.Shared;

/// <summary>Rendered pages keep their own left-to-right drawing inside a right-to-left window.</summary>
internal static class RenderedPageImage
{
    internal static Image Unmirror(Image image)
    {
        image.FlowDirection = FlowDirection.LeftToRight;
        return image;
    }
}
