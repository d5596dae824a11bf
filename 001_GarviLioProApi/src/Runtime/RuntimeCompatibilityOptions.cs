/*
 * Defaults bound from the RuntimeCompatibility configuration section; RuntimeCompatibilityService
 * trims these strings and raises a contract version below 1 to 1.
 */
namespace GarviLio.Pro.Api.Runtime;

public sealed class RuntimeCompatibilityOptions
{
    public int ApiContractVersion { get; set; } = 1;
    public string MinimumClientVersion { get; set; } = "1.0.19";
    public string DatabaseSchemaVersion { get; set; } = "20260512_002_sales_line_unit_cost_reports";
    public string MutationPolicy { get; set; } = "block_on_incompatible_client";
}
