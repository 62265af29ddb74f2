/*
 * These are plain data holders that the panel reply parsers fill: server settings from device
 * settings 2, the device name and cluster id, and discovery results. PanelSunucuAyari is also
 * passed back into CreateSetDeviceSettings2Command, which copies its fields into the write packet.
 */
namespace VelneTor.PanelProtokol;

public class PanelSunucuAyari
{
    public byte AccessValid { get; set; }
    public byte AccessAllId { get; set; }
    public byte ServerIpValid { get; set; }
    public byte[] ServerIp { get; set; } = new byte[4];
    public byte DisplayType { get; set; }
    public string Name { get; set; } = string.Empty;
    public byte ButtonType { get; set; }
    public byte ButtonCardModeValid { get; set; }
    public byte MasterCardModeValid { get; set; }
    public byte[] MasterCard { get; set; } = new byte[5];

    public string ServerIpMetin => $"{ServerIp[0]}.{ServerIp[1]}.{ServerIp[2]}.{ServerIp[3]}";
}

public class PanelKimlikBilgisi
{
    public byte Reserved { get; set; }
    public byte ClusterId { get; set; }
    public string DeviceNameId { get; set; } = string.Empty;
}

public class PanelDiscoverBilgisi
{
    public uint Key { get; set; }
    public string MacAddress { get; set; } = string.Empty;
    public string NetBiosAdi { get; set; } = string.Empty;
    public string IpAdresi { get; set; } = string.Empty;
    public string SubnetMask { get; set; } = string.Empty;
    public string Gateway { get; set; } = string.Empty;
    public byte DhcpIpGleaning { get; set; }
}
