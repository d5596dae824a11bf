/*
 * Hosts one workspace module in its own window. The constructor looks the key up in ModuleCatalog
 * and builds the module from the session; for an unknown key it shows a localized pending message
 * instead. On closing, content that tracks unsaved changes is checked first.
 */
using GarviLio.Pro.Core.Auth;
using DorleRa.Shared.UnsavedChanges;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorleRa;

public partial class ModuleWindow
{
    public string ModuleKey { get; }

    public ModuleWindow(string moduleKey, string title, AuthSession session)
    {
        InitializeComponent();
        ModuleKey = moduleKey;
        // The brand resource goes before the given title, and a missing resource falls back to its
        // own key text.
        Title = $"{Application.Current.TryFindResource("Login.Brand") as string ?? "Login.Brand"} - {title}";
        TitleText.Text = title;
        ModuleContent.Content = DorleRa.Workspace.ModuleCatalog.TryGet(moduleKey, out var descriptor)
            ? descriptor.Factory(session)
            : new TextBlock
            {
                Text = Application.Current.TryFindResource("Page.ModulePending") as string ?? "Page.ModulePending",
                Foreground = Application.Current.TryFindResource("Brush.Muted") as Brush,
                FontSize = Application.Current.TryFindResource("Design.FontSize.SectionTitle") is double fontSize
                    ? fontSize
                    : 15,
                TextWrapping = TextWrapping.Wrap
            };
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (ModuleContent.Content is IHasUnsavedChanges workspace)
        {
            // The close event args go to the guard before base handling runs. Content without
            // IHasUnsavedChanges closes with no check.
            UnsavedChangesGuard.ConfirmWindowClose(this, e, workspace.HasUnsavedChanges);
        }

        base.OnClosing(e);
    }
}
