/*
 * Resolves a panel serial number to an IP from the configuration key
 * PanelBridge:PanelEslesmeleri:{serial}; a blank serial, or a missing or blank value, returns
 * null.
 */
using Microsoft.Extensions.Configuration;

namespace BradaDex;

public class ConfigTabanliPanelAdresCozucu : IPanelAdresCozucu
{
    private readonly IConfiguration _config;

    public ConfigTabanliPanelAdresCozucu(IConfiguration config)
    {
        _config = config;
    }

    public string? IpCoz(string panelSeriNo)
    {
        if (string.IsNullOrWhiteSpace(panelSeriNo))
            return null;

        return _config[$"PanelBridge:PanelEslesmeleri:{panelSeriNo}"] is { } ip && !string.IsNullOrWhiteSpace(ip)
            ? ip
            : null;
    }
}
