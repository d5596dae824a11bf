/*
 * Hosts a tawk.to support chat inside a WebView2 control. The constructor builds a small HTML page
 * that carries the visitor's name, email and attributes. The Loaded handler writes that page to a
 * LocalAppData folder, maps the folder to a virtual HTTPS host and navigates there. If any step of
 * that setup fails, the handler shows an error dialog, logs the message and closes the window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;
using DorleRa.Shared.UserFeedback;
using GarviLio.Pro.Core.Runtime;
using Microsoft.Web.WebView2.Core;

namespace DorleRa.Support;

public partial class SupportChatWindow : Window
{
    /// <summary>
    /// This host name is mapped to PageFolder, and the URL passed to Navigate repeats it, so the
    /// two must change together.
    /// </summary>
    private const string VirtualHost = "support.garvilio";
    /// <summary>
    /// WebView2 keeps its browser profile data in this folder, outside the page folder.
    /// </summary>
    private static readonly string UserDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorleRa", "webview2");
    private static readonly string PageFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorleRa", "support-chat");
    private readonly string _html;
    public SupportChatWindow(string propertyId, string widgetId, string name, string email,
        IReadOnlyDictionary<string, string> attributes)
    {
        InitializeComponent();
        _html = BuildHtml(propertyId, widgetId, name, email, attributes);
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            Directory.CreateDirectory(UserDataFolder);
            Directory.CreateDirectory(PageFolder);
            // The page is rewritten on every load, so a window opened with other visitor data
            // replaces the previous index.html.
            await File.WriteAllTextAsync(Path.Combine(PageFolder, "index.html"), _html);
            var environment = await CoreWebView2Environment.CreateAsync(null, UserDataFolder);
            await ChatView.EnsureCoreWebView2Async(environment);
            // Serving the folder through a virtual host gives the page an https origin instead of
            // a file URL.
            ChatView.CoreWebView2.SetVirtualHostNameToFolderMapping(VirtualHost, PageFolder,
                CoreWebView2HostResourceAccessKind.Allow);
            ChatView.CoreWebView2.Navigate("https://support.garvilio/index.html");
        }
        catch (Exception ex)
        {
            AppDialog.ShowError(Text("Support.Unavailable"), Text("Login.Brand"));
            StartupDiagnostics.Log("support_chat_failed: " + ex.Message);
            Close();
        }
    }

    private static string BuildHtml(string propertyId, string widgetId, string name, string email,
        IReadOnlyDictionary<string, string> attributes)
    {
        // Serializing turns the values into a JavaScript object literal with quotes escaped; a
        // null email becomes an empty string, while a null name stays null.
        var visitor = JsonSerializer.Serialize(new {name, email = email ?? ""});
        var userAttributes = JsonSerializer.Serialize(attributes);
        // The URL is serialized as well, so it lands in the script as a quoted string literal.
        var script = JsonSerializer.Serialize($"https://embed.tawk.to/{propertyId}/{widgetId}");
        // With a $$ raw string, single braces are literal JavaScript and only double braces mark
        // interpolation holes.
        return $$"""
            <!DOCTYPE html>
            <html>
            <head><meta charset="utf-8"><meta name="viewport" content="width=device-width, initial-scale=1"><style>html,body{margin:0;height:100%}</style></head>
            <body>
            <script type="text/javascript">
            var Tawk_API = Tawk_API || {}, Tawk_LoadStart = new Date();
            Tawk_API.visitor = {{visitor}};
            Tawk_API.onLoad = function () {
                Tawk_API.setAttributes({{userAttributes}}, function () {});
                Tawk_API.maximize();
            };
            (function () {
                var s1 = document.createElement("script"), s0 = document.getElementsByTagName("script")[0];
                s1.async = true;
                s1.src = {{script}};
                s1.charset = "UTF-8";
                s1.setAttribute("crossorigin", "*");
                s0.parentNode.insertBefore(s1, s0);
            })();
            </script>
            </body>
            </html>
            """;
    }
    /// <summary>
    /// Returns the key itself when no string resource with that key is found.
    /// </summary>
    private static string Text(string key) => Application.Current.TryFindResource(key) as string ?? key;
}
