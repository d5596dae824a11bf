/*
 * Kinds of user message, and the scopes from field to blocking.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorleRa.Shared.UserFeedback;

public enum AppMessageKind
{
    Info,
    Success,
    Warning,
    Error
}

public enum AppMessageScope
{
    Field,
    Form,
    Window,
    Global,
    Blocking
}
