/*
 * Settings bound from the MobileConnector section: an on/off switch and the address domain handed
 * to the API client.
 */
namespace GarviLio.Pro.Api.Mobile;

public sealed class MobileConnectorOptions
{
    public bool Enabled { get; set; }
    public string AddressDomain { get; set; } = "";
}
