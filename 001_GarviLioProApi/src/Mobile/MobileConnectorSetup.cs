/*
 * Plain record that MobileConnectorSetupStore serializes to JSON and stores encrypted; all
 * properties are init-only, and the strings and Credentials default to empty values rather than
 * null.
 */
using GarviLio.Pro.Core.Ops;

namespace GarviLio.Pro.Api.Mobile;

public sealed class MobileConnectorSetup
{
    public int Version { get; init; } = 1;
    public string SettingsSha256 { get; init; } = "";
    public string LicenseToken { get; init; } = "";
    public MobileConnectorCredentials Credentials { get; init; } = new();
    public DateTimeOffset CreatedAtUtc { get; init; }
}
