/*
 * Wraps network node records and diagnostic records as read-only rows for the settings screen. A
 * node row copies its source fields once in the constructor, turns a missing API URL or IP into an
 * empty string, and works out localized role and status text on every read. A diagnostic row maps
 * its severity and code to localized text up front, and puts the item's detail into the message
 * when the chosen template has a {0} placeholder.
 */
using System;
using System.Globalization;
using GarviLio.Pro.Core.Lists;
using GarviLio.Pro.Core.Settings;
using DorleRa.Shared;

namespace DorleRa.Settings;

public sealed class NetworkNodeViewModel
{
    /// <summary>
    /// Copies a NetworkNodeItem into a NetworkNodeGridItem and chains to the other constructor, so
    /// both sources pass through the same null handling.
    /// </summary>
    public NetworkNodeViewModel(NetworkNodeItem item)
        : this(new NetworkNodeGridItem
        {
            Id = item.Id,
            Role = item.Role,
            Status = item.Status,
            MachineName = item.MachineName,
            DisplayName = item.DisplayName,
            ApiBaseUrl = item.ApiBaseUrl,
            LastSeenAt = item.LastSeenAt,
            LastIp = item.LastIp,
            AppVersion = item.AppVersion
        })
    {
    }

    public NetworkNodeViewModel(NetworkNodeGridItem item)
    {
        Id = item.Id;
        Role = item.Role;
        Status = item.Status;
        MachineName = item.MachineName;
        DisplayName = item.DisplayName;
        // Only ApiBaseUrl and LastIp are turned into empty strings; the other strings keep any
        // null from the source.
        ApiBaseUrl = item.ApiBaseUrl ?? "";
        LastSeenAt = item.LastSeenAt;
        LastIp = item.LastIp ?? "";
        AppVersion = item.AppVersion;
    }

    public long Id { get; }
    public string Role { get; }
    public string Status { get; }
    /// <summary>
    /// Worked out from Role on every read, so it always matches the stored code; the attribute
    /// carries the source property name and a key prefix.
    /// </summary>
    [GridReadField("Role", "Catalog.NetworkRole.")]
    public string RoleDisplay => CatalogDisplayText.NetworkRole(Role);
    [GridReadField("Status", "Catalog.NetworkNodeStatus.")]
    public string StatusDisplay => CatalogDisplayText.NetworkNodeStatus(Status);
    public string MachineName { get; }
    public string DisplayName { get; }
    public string ApiBaseUrl { get; }
    public DateTimeOffset LastSeenAt { get; }
    public string LastIp { get; }
    public string AppVersion { get; }
}

public sealed class NetworkDiagnosticViewModel
{
    public NetworkDiagnosticViewModel(NetworkDiagnosticItem item)
    {
        Severity = item.Severity;
        // Known severities get localized labels, and any other value, such as "info", is shown as
        // given; Severity keeps the raw code either way.
        SeverityText = item.Severity switch
        {
            "ok" => SettingsView.Text("Settings.NetworkDiagnosticOk"),
            "warning" => SettingsView.Text("Settings.NetworkDiagnosticWarning"),
            "error" => SettingsView.Text("Settings.NetworkDiagnosticError"),
            _ => item.Severity
        };
        Message = FormatDiagnostic(item.Code, item.Detail);
    }

    public string Severity { get; }
    public string SeverityText { get; }
    public string Message { get; }

    private static string FormatDiagnostic(string code, string detail)
    {
        // Each known code picks a resource key, and anything else, null included, falls to the
        // Unknown key, so a message is always produced.
        var key = code switch
        {
            "network_diagnostics_ok" => "Settings.NetworkDiagnostic.AllOk",
            "network_diagnostics_standalone" => "Settings.NetworkDiagnostic.Standalone",
            "network_diagnostics_missing_configuration" => "Settings.NetworkDiagnostic.MissingConfiguration",
            "network_diagnostics_license_required" => "Settings.NetworkDiagnostic.LicenseRequired",
            "network_diagnostics_discovery_disabled" => "Settings.NetworkDiagnostic.DiscoveryDisabled",
            "network_diagnostics_no_server_registered" => "Settings.NetworkDiagnostic.NoServerRegistered",
            "network_diagnostics_server_not_active" => "Settings.NetworkDiagnostic.ServerNotActive",
            "network_diagnostics_server_url_missing" => "Settings.NetworkDiagnostic.ServerUrlMissing",
            "network_diagnostics_active_server_count" => "Settings.NetworkDiagnostic.ActiveServerCount",
            "network_diagnostics_client_limit_reached" => "Settings.NetworkDiagnostic.ClientLimitReached",
            "network_diagnostics_client_limit_near" => "Settings.NetworkDiagnostic.ClientLimitNear",
            "network_diagnostics_stale_clients" => "Settings.NetworkDiagnostic.StaleClients",
            "network_diagnostics_discovery_none" => "Settings.NetworkDiagnostic.DiscoveryNone",
            "network_diagnostics_discovery_found" => "Settings.NetworkDiagnostic.DiscoveryFound",
            "network_diagnostics_discovery_multiple" => "Settings.NetworkDiagnostic.DiscoveryMultiple",
            "network_diagnostics_discovery_failed" => "Settings.NetworkDiagnostic.DiscoveryFailed",
            "network_diagnostics_load_failed" => "Settings.NetworkDiagnostic.LoadFailed",
            _ => "Settings.NetworkDiagnostic.Unknown"
        };

        var template = SettingsView.Text(key);
        // Formats only when the template holds {0}, so a template without it is returned as is and
        // its braces are never parsed; for example, a template "Found {0} servers" with detail "3"
        // gives "Found 3 servers", and a null detail becomes empty.
        return template.Contains("{0}", StringComparison.Ordinal)
            ? string.Format(CultureInfo.CurrentCulture, template, detail ?? "")
            : template;
    }
}

/// <summary>
/// Pairs a code with the label shown for it.
/// </summary>
public sealed record SettingsOption(string Code, string Label);
