/*
 * A RadioButton that, after the shared license check, gets the RadioButton-keyed style from
 * FormControlPresentation on initialization.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DorleRa.Shared.Forms;

public sealed class FormRadioButton : RadioButton
{
    static FormRadioButton() => FormControlPresentation.InitializeLicense();

    protected override void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);
        FormControlPresentation.Apply(this, typeof(RadioButton));
    }
}
