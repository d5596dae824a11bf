/*
 * A Syncfusion SfTextBoxExt whose watermark follows the TextBoxHint.Text attached property set on
 * the control itself. Its style comes from Appearance, which is applied on initialization and
 * again whenever it is changed afterwards.
 */
using System;
using System.Windows;
using System.Windows.Data;
using Syncfusion.Windows.Controls.Input;

namespace DorleRa.Shared.Forms;

public sealed class FormTextBox : SfTextBoxExt
{
    private string _appearance = "EliteTextBox";

    static FormTextBox() => FormControlPresentation.InitializeLicense();

    public FormTextBox()
    {
        DefaultStyleKey = typeof(SfTextBoxExt);
        // Binding to the control's own attached property means setting TextBoxHint.Text on it
        // updates the watermark.
        SetBinding(WatermarkProperty, new Binding("(0)")
        {
            Path = new System.Windows.PropertyPath("(0)", TextBoxHint.TextProperty),
            Source = this
        });
    }

    public string Appearance
    {
        get => _appearance;
        set { _appearance = value; if (IsInitialized) FormControlPresentation.Apply(this, value); }
    }

    protected override void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);
        FormControlPresentation.Apply(this, Appearance);
    }
}
