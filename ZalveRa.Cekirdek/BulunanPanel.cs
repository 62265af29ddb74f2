/*
 * Holds what was learned about one panel found on the network: the IP is fixed at creation, other
 * values are filled in later, and text fields start empty.
 */
namespace ZalveRa.Cekirdek;

/// <summary>Ağda bulunan bir panel ve ondan okunan bilgiler.</summary>
public sealed class BulunanPanel
{
    public required string Ip { get; init; }

    public bool SunucuIpAktif { get; set; }

    public ushort? PushPortu { get; set; }

    public double? SaatSapmasi { get; set; }

    public bool Okunabildi { get; set; }

    public bool AgGecidiEksik => string.IsNullOrWhiteSpace(AgGecidi) || AgGecidi.Trim() == "0.0.0.0";

    public string SeriNo { get; set; } = "";

    public string AgGecidi { get; set; } = "";

    public string Maske { get; set; } = "";

    public string Mac { get; set; } = "";

    public string SunucuIp { get; set; } = "";

    public string OkumaHatasi { get; set; } = "";
}
