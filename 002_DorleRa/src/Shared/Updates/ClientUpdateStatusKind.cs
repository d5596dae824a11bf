/*
 * Six states for reporting client update status, from disabled to warning.
 */
using DorleRa.Shared.Forms;
using DorleRa.Workspace;

namespace DorleRa.Shared.Updates;

public enum ClientUpdateStatusKind
{
    Disabled,
    Active,
    Available,
    Downloading,
    Ready,
    Warning
}
