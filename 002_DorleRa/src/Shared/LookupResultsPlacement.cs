using System.Windows;

namespace DorleRa.Shared;

/// <summary>
/// Anchors a lookup's floating results just below its text box, measured in
/// the coordinates of the element that hosts the results panel.
/// </summary>
public static class LookupResultsPlacement
{
    public static void PositionBelow(FrameworkElement panel, FrameworkElement anchor)
    {
        // A hidden anchor has no usable position, and a panel without a FrameworkElement parent
        // has no coordinate space to place it in; both leave the margin unchanged.
        if (anchor is not { IsVisible: true } || panel.Parent is not FrameworkElement host)
        {
            return;
        }

        // Takes the bottom-left of the anchor in the host's coordinates. For example, an anchor 20
        // tall at y 100 gives 120, so the top margin becomes 122.
        var boxBottom = anchor
            .TransformToVisual(host)
            .Transform(new Point(0, anchor.ActualHeight))
            .Y;
        var margin = panel.Margin;
        // Only the top margin moves; the panel's left, right and bottom margins are kept.
        panel.Margin = new Thickness(
            margin.Left,
            boxBottom + 2,
            margin.Right,
            margin.Bottom);
    }
}
