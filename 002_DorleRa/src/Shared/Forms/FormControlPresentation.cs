/*
 * Shared setup for the form controls: each control's static constructor calls InitializeLicense,
 * which throws unless the Syncfusion runtime is ready and then turns on theme default styles and
 * registers this assembly's resources. Apply gives a control the Windows11Light theme and looks up
 * a Style by a string or Type key. It then sets a copy of that Style targeted at the control's own
 * type, leaving out template, focus-visual, item-container, ComboBox-owned and DatePicker-owned
 * setters. It applies the copy at once and again once at Loaded priority after the first Loaded
 * event, and caches each copy per source style and control type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DorleRa.Shared.Syncfusion;
using Syncfusion.SfSkinManager;
using Syncfusion.Windows.Shared.Resources;

namespace DorleRa.Shared.Forms;

internal static class FormControlPresentation
{
    internal static void InitializeLicense()
    {
        if (!SyncfusionPilotRuntime.IsReady) throw new InvalidOperationException("syncfusion_forms_license_required");
        SfSkinManager.ApplyThemeAsDefaultStyle = true;
        SR.SetResources(typeof(FormControlPresentation).Assembly, "DorleRa");
    }

    internal static void Apply(Control control, object appearance)
    {
        SfSkinManager.SetTheme(control, new Theme("Windows11Light"));
        // With no matching Style resource, only the theme is set.
        if (control.TryFindResource(appearance) is not Style source) return;
        void AdaptWhenReady(object sender, RoutedEventArgs e)
        {
            // The handler unhooks itself, so each Apply call adds one delayed pass only.
            control.Loaded -= AdaptWhenReady;
            control.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(AdaptStyle));
        }
        void AdaptStyle() {
            // Copies are sealed and shared by every control of the same type using the same source
            // style; the weak table drops them once the source style is collected.
            var target = AdaptedStyles.GetOrCreateValue(source);
            if(!target.TryGetValue(control.GetType(),out var style))
              { style = new Style(control.GetType()); Copy(source,style); style.Seal(); target.Add(control.GetType(),style); } control.Style=style; }
        AdaptStyle();
        control.Loaded += AdaptWhenReady;
    }

    private static void Copy(Style source, Style target)
    {
        // BasedOn is copied first, so for a chain A ← B the setters of A are added before those of
        // B.
        if (source.BasedOn is not null) Copy(source.BasedOn, target);
        foreach (var trigger in source.Triggers) target.Triggers.Add(trigger);
        // Only plain Setters are copied; other setter types, such as EventSetters, are skipped.
        foreach (var setter in source.Setters.OfType<Setter>())
            if (setter.Property != Control.TemplateProperty && setter.Property != FrameworkElement.FocusVisualStyleProperty
                && setter.Property != ItemsControl.ItemContainerStyleProperty && setter.Property.OwnerType != typeof(ComboBox)
                && setter.Property.OwnerType != typeof(DatePicker))
                target.Setters.Add(new Setter(setter.Property, setter.Value));
    }
    private static readonly ConditionalWeakTable<Style, Dictionary<Type, Style>> AdaptedStyles = new();
}
