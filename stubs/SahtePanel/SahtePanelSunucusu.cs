// STAND-IN: a door-access panel, which is not on this machine. It answers the bridge's Discover2
// broadcast on UDP 9781 and its commands on TCP 9780 with the plain replies below; nothing more of a
// panel is here (no cards, relays or push log).
using System.Net;
using System.Net.Sockets;
using System.Text;
using VelneTor.PanelProtokol;

namespace SahtePanel;

public static class SahtePanelSunucusu
{
    public const int KomutPortu = 9780;
    public const int KesifPortu = 9781;

    public static Task CalistirAsync(IPAddress adres, string ad, byte okuyucuSayisi, IPAddress agGecidi, CancellationToken ct)
        => Task.WhenAll(KesfeYanitVerAsync(adres, ad, agGecidi, ct), KomutlaraYanitVerAsync(adres, okuyucuSayisi, ct));

    /// <summary>Discover2 komutuna (55 55 CC CC 40 07 x) 45 baytlık 43 2D cevabını yayınlar.</summary>
    private static async Task KesfeYanitVerAsync(IPAddress adres, string ad, IPAddress agGecidi, CancellationToken ct)
    {
        var ip = adres.GetAddressBytes();
        var yanit = new byte[45];
        new byte[] { 0x55, 0x55, 0xCC, 0xCC, 0x43, 0x2D }.CopyTo(yanit, 0);
        new byte[] { 0x02, 0x00, 0x00, ip[1], ip[2], ip[3] }.CopyTo(yanit, 10); // MAC adresten türetilir
        Encoding.ASCII.GetBytes(PanelCommandBuilder.CihazIcinIsimTemizle(ad)).CopyTo(yanit, 16);
        ip.CopyTo(yanit, 32);
        new byte[] { 255, 0, 0, 0 }.CopyTo(yanit, 36);
        agGecidi.GetAddressBytes().CopyTo(yanit, 40);

        // Köprü ve diğer sahte paneller aynı portu paylaşır: ReuseAddress Bind'den önce.
        using var udp = new UdpClient();
        udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        udp.Client.Bind(new IPEndPoint(IPAddress.Any, KesifPortu));
        udp.EnableBroadcast = true;
        var kesif = PanelCommandBuilder.CreateDiscover2Command()[..6];
        while (true)
        {
            var paket = (await udp.ReceiveAsync(ct)).Buffer;
            if (paket.Length == 7 && paket.AsSpan(0, 6).SequenceEqual(kesif))
                await udp.SendAsync(yanit, new IPEndPoint(IPAddress.Broadcast, KesifPortu), ct);
        }
    }

    private static async Task KomutlaraYanitVerAsync(IPAddress adres, byte okuyucuSayisi, CancellationToken ct)
    {
        var dinleyici = new TcpListener(adres, KomutPortu);
        dinleyici.Start();
        try
        {
            while (true)
                _ = BaglantiyaYanitVerAsync(await dinleyici.AcceptTcpClientAsync(ct), adres, okuyucuSayisi, ct);
        }
        finally
        {
            dinleyici.Stop();
        }
    }

    private static async Task BaglantiyaYanitVerAsync(TcpClient istemci, IPAddress adres, byte okuyucuSayisi, CancellationToken ct)
    {
        using var _ = istemci;
        var akim = istemci.GetStream();
        var tampon = new byte[512];
        try
        {
            int okunan;
            while ((okunan = await akim.ReadAsync(tampon, ct)) > 0)
            {
                Console.WriteLine($"panel {adres} ← {Convert.ToHexString(tampon, 0, okunan)}");
                await akim.WriteAsync(Yanit(okunan > 4 ? tampon[4] : (byte)0, okuyucuSayisi), ct);
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException) { }
    }

    /// <summary>
    /// Cihaz bilgisi (60) → A0 19, bayt 14 okuyucu sayısı; saat okuma (63) → A3 0D kendi saatiyle;
    /// diğer her komut → 55 55 CC CC (komut + 0x40) 06.
    /// </summary>
    private static byte[] Yanit(byte komut, byte okuyucuSayisi)
    {
        switch (komut)
        {
            case 0x60:
                var bilgi = new byte[25];
                new byte[] { 0x55, 0x55, 0xCC, 0xCC, 0xA0, 0x19 }.CopyTo(bilgi, 0);
                bilgi[14] = okuyucuSayisi;
                return bilgi;
            case 0x63:
                var saat = PanelCommandBuilder.CreateSetTimeCommand(DateTime.Now); // saat okuma cevabıyla aynı gövde
                saat[4] = 0xA3;
                return saat;
            default:
                return [0x55, 0x55, 0xCC, 0xCC, (byte)(komut + 0x40), 0x06];
        }
    }
}
