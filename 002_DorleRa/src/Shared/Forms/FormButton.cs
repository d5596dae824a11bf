/*
 * A Syncfusion ButtonAdv used as a form button that turns its Content and its IconAssist key into
 * ButtonAdv's label, icon template and icon size, and is styled through FormControlPresentation.
 * The static constructor runs the shared license check, so the type cannot be created unless the
 * Syncfusion runtime is ready. RefreshContent does nothing until the control is initialized;
 * OnInitialized runs it once, and every later Content change runs it again. The nested automation
 * peer lets UI Automation clients click the button through the Invoke pattern.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Media;
using Syncfusion.Windows.Tools.Controls;
using DorleRa.Shared.Shell;

namespace DorleRa.Shared.Forms;

public sealed class FormButton : ButtonAdv
{
    /// <summary>
    /// Resource key of the style applied unless Appearance is set.
    /// </summary>
    private string _appearance = "FormSecondaryAction";

    static FormButton() => FormControlPresentation.InitializeLicense();

    /// <summary>
    /// Makes the control use ButtonAdv's themed template instead of looking for a FormButton style.
    /// </summary>
    public FormButton() => DefaultStyleKey = typeof(ButtonAdv);

    protected override AutomationPeer OnCreateAutomationPeer()
        => new FormButtonAutomationPeer(this);

    /// <summary>
    /// Gives the automation peer a way to raise the click that is otherwise reachable only through
    /// protected OnClick.
    /// </summary>
    internal void InvokeAction() => OnClick();

    public string Appearance
    {
        get => _appearance;
        // Before initialization the value is only stored, and OnInitialized applies it.
        set { _appearance = value; if (IsInitialized) FormControlPresentation.Apply(this, value); }
    }

    protected override void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);
        FormControlPresentation.Apply(this, Appearance);
        RefreshContent();
    }

    internal void RefreshContent()
    {
        if (!IsInitialized) return;
        var hasIcon = !string.IsNullOrWhiteSpace(IconAssist.GetKey(this));
        var hasVisualChild = Content is UIElement;
        if (!hasIcon && !hasVisualChild)
        {
            ImageSource? none = null;
            LargeIcon = null;
            SmallIcon = none;
        }
        // With Content "Save": no icon gives Label "Save"; an icon without WithLabel gives "";
        // UIElement content always gives "" because the visual template shows it.
        Label = !hasVisualChild && (!hasIcon || IconAssist.GetWithLabel(this)) ? Content?.ToString() ?? "" : "";
        // An icon key takes precedence over visual content when the template is chosen.
        IconTemplate = hasIcon ? (DataTemplate)FindResource("FormActionIconTemplate") : hasVisualChild ? (DataTemplate)FindResource("FormActionVisualTemplate") : null;
        // A UIElement other than AppIcon sizes itself (NaN), an icon or AppIcon gets the standard
        // icon size, and a text-only button gets 0.
        IconWidth = IconHeight = hasVisualChild && Content is not AppIcon ? double.NaN : hasIcon || hasVisualChild ? (double)FindResource("Design.IconSize.Standard") : 0;
    }

    protected override void OnContentChanged(object oldContent, object newContent)
    {
        base.OnContentChanged(oldContent, newContent);
        RefreshContent();
    }
}

/// <summary>
/// Reports the button as a ButtonAdv-class Button, names it from Content when no other name is set,
/// and serves itself as the Invoke pattern.
/// </summary>
internal sealed class FormButtonAutomationPeer(FormButton owner)
    : FrameworkElementAutomationPeer(owner), IInvokeProvider
{
    protected override string GetClassNameCore() => "ButtonAdv";
    protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Button;
    protected override string GetNameCore()
    {
        var name = base.GetNameCore();
        return string.IsNullOrEmpty(name) ? owner.Content?.ToString() ?? "" : name;
    }
    public override object? GetPattern(PatternInterface patternInterface)
        => patternInterface == PatternInterface.Invoke ? this : base.GetPattern(patternInterface);
    public void Invoke()
    {
        if (!owner.IsEnabled)
            throw new ElementNotEnabledException();
        // The click is queued at Input priority, so Invoke returns before handlers run, and
        // IsEnabled is checked again when it runs.
        owner.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
        {
            if (owner.IsEnabled)
                owner.InvokeAction();
        }));
    }
}
