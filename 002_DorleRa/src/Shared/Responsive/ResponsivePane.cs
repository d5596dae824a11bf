/*
 * Identifies which of two panes is meant: primary or secondary.
 */
namespace DorleRa.Shared.Responsive;

public enum ResponsivePane
{
    Primary,
    Secondary
}
