/*
 * Integration tests wire the bridge's classes by hand through Kopru and run them against
 * SahtePanelSunucusu and SahteBulutSunucusu on loopback addresses. They then assert on the lines
 * the file logger wrote, using BekleAsync to poll until a phrase appears. Kopru gives each test
 * its own log folder and an in-memory configuration under PanelBridge:. Other tests drive
 * PanelDirectClient against a scripted TcpListener to check when a reply counts as complete, and
 * check the logger's line format and old-file cleanup.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using BradaDex;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using SahteBulut;
using SahtePanel;
using ZalveRa.Cekirdek;

namespace BackEnd.Testler;

/// <summary>Köprünün sınıfları Program.cs'teki gibi birleşir; günlük DosyaGunlukcuSaglayici ile geçici klasöre yazılır.</summary>
internal sealed class Kopru
{
    public readonly string Klasor = Directory.CreateTempSubdirectory("kopru-").FullName;
    public readonly ILoggerFactory Gunluk;
    public readonly IConfiguration Ayar;
    public readonly CloudConnectionService Bulut;
    public readonly PanelDirectClient PanelIstemcisi = new();

    public Kopru(params (string Anahtar, string Deger)[] ayarlar)
    {
        Gunluk = LoggerFactory.Create(b => b.AddProvider(new DosyaGunlukcuSaglayici(Klasor)));
        Ayar = new ConfigurationBuilder().AddInMemoryCollection(ayarlar.Select(a => KeyValuePair.Create("PanelBridge:" + a.Anahtar, (string?)a.Deger))).Build();
        Bulut = new CloudConnectionService(Gunluk.CreateLogger<CloudConnectionService>(), PanelIstemcisi, new ConfigTabanliPanelAdresCozucu(Ayar));
    }

    /// <summary>
    /// Reads every log file in the folder in full and joins them, so a phrase is found whichever
    /// dated file it landed in.
    /// </summary>
    public string Oku() => string.Join('\n', Directory.GetFiles(Klasor).SelectMany(y => GunlukOkuyucu.Satirlar(y, int.MaxValue)));

    public async Task<string> BekleAsync(string parca)
    {
        // Polls at most 200 × 50 ms, about 10 s. The log is returned even on timeout, so a failing
        // Assert.Contains shows what was written.
        for (var i = 0; i < 200 && !Oku().Contains(parca); i++) await Task.Delay(50);
        return Oku();
    }
}

public class KopruTestleri
{
    private const string Token = "test-token-0123456789abcdefghijklmnopqrstuv";

    [Fact]
    public async Task Worker_Tarama_Eslemeler_KanitTesti_BostaBekleme()
    {
        using var dur = new CancellationTokenSource();
        _ = SahtePanelSunucusu.CalistirAsync(IPAddress.Parse("127.0.0.21"), "DENEME", 4, IPAddress.Any, dur.Token);
        // P1 points at the running panel and P2 at an address with none, giving one verified and
        // one suspect mapping. TestPanelIp selects the panel for the proof test, which reads 4
        // readers.
        var kopru = new Kopru(("TestPanelIp", "127.0.0.21"), ("PanelEslesmeleri:P1", "127.0.0.21"), ("PanelEslesmeleri:P2", "127.0.0.29"));
        var worker = new Worker(kopru.Gunluk.CreateLogger<Worker>(), kopru.Ayar, kopru.PanelIstemcisi, new PanelDiscoveryService(), kopru.Bulut);

        await worker.StartAsync(default);
        var gunluk = await kopru.BekleAsync("köprü boşta bekliyor");
        await worker.StopAsync(default);
        dur.Cancel();

        Assert.Contains("[bilgi] Worker: Panel bulundu: 127.0.0.21 (DENEME, MAC 02-00-00-00-00-15)", gunluk);
        Assert.Contains("[UYARI] Worker: Panel 127.0.0.21 için AĞ GEÇİDİ TANIMSIZ (0.0.0.0)", gunluk);
        Assert.Contains("Eşleme doğrulandı: P1 → 127.0.0.21", gunluk);
        Assert.Contains("[UYARI] Worker: Eşleme ŞÜPHELİ: P2 → 127.0.0.29", gunluk);
        Assert.Contains("Kanıt testi BAŞARILI — panel yanıt verdi, okuyucu sayısı: 4", gunluk);
        Assert.Contains("[UYARI] Worker: PanelBridge:BulutWsUrl / Token ayarlı değil", gunluk);
    }

    [Fact]
    public async Task PanelKomutu_PaneleGidipDoner_EslemesizUzunBozukHataIleDoner()
    {
        using var dur = new CancellationTokenSource();
        var mesajlar = new ConcurrentQueue<string>();
        var bulut = new SahteBulutSunucusu(18801, Token, mesajlar.Enqueue);
        _ = bulut.CalistirAsync(dur.Token);
        _ = SahtePanelSunucusu.CalistirAsync(IPAddress.Parse("127.0.0.31"), "P", 1, IPAddress.Loopback, dur.Token);
        var kopru = new Kopru(("PanelEslesmeleri:SN1", "127.0.0.31"));
        var baglanti = kopru.Bulut.BaglanVeDinleAsync("ws://127.0.0.1:18801/", Token, dur.Token);
        await kopru.BekleAsync("kimlik doğrulaması BAŞARILI");

        IEnumerable<JsonNode> Json(string cmd) => mesajlar.Where(m => m.StartsWith('{')).Select(m => JsonNode.Parse(m)!).Where(m => m["cmd"]?.ToString() == cmd);
        var kimlik = Json("kimlik").Single();
        Assert.Equal(Token, kimlik["token"]?.ToString());
        // Code 0x63 is answered by the panel with a time packet coded A3. SN9 has no mapping. 514
        // hex digits are 257 bytes, which the bridge refuses as too long. CCZZ is not hex.
        var tamam = await bulut.KomutGonderAsync("SN1", "5555CCCC6306");
        var eslemesiz = await bulut.KomutGonderAsync("SN9", "5555CCCC6306");
        var uzun = await bulut.KomutGonderAsync("SN1", new string('0', 514));
        var bozuk = await bulut.KomutGonderAsync("SN1", "5555CCZZ");
        // Waits for all four results, which are matched by istekId rather than by order of
        // arrival.
        for (var i = 0; i < 200 && Json("panelKomutSonuc").Count() < 4; i++) await Task.Delay(50);
        JsonNode Sonuc(int istekId) => Json("panelKomutSonuc").Single(m => m["istekId"]?.ToString() == istekId.ToString());

        Assert.True(Sonuc(tamam)["basarili"]!.GetValue<bool>());
        Assert.StartsWith("5555CCCCA30D", Sonuc(tamam)["yanitHex"]!.ToString());
        Assert.Contains("IP eşlemesi tanımlı değil", Sonuc(eslemesiz)["hata"]!.ToString());
        Assert.Contains("Komut çok uzun", Sonuc(uzun)["hata"]!.ToString());
        Assert.False(Sonuc(bozuk)["basarili"]!.GetValue<bool>());
        Assert.False(string.IsNullOrEmpty(Sonuc(bozuk)["hata"]?.ToString()));

        dur.Cancel();
        // Cancelling ends BaglanVeDinleAsync with an OperationCanceledException, not a normal
        // return.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => baglanti);
    }

    [Fact]
    public async Task ReddedilenKimlik_BasarisizLoglanir_SonrakiKomutYanitsiz()
    {
        using var dur = new CancellationTokenSource();
        var mesajlar = new ConcurrentQueue<string>();
        // Only baska-token is accepted here, so the bridge's Token is refused with the message
        // Token tanınmadı.
        var bulut = new SahteBulutSunucusu(18802, "baska-token", mesajlar.Enqueue);
        _ = bulut.CalistirAsync(dur.Token);
        var kopru = new Kopru(("PanelEslesmeleri:SN1", "127.0.0.32"));
        var baglanti = kopru.Bulut.BaglanVeDinleAsync("ws://127.0.0.1:18802/", Token, dur.Token);

        await kopru.BekleAsync("BAŞARISIZ");
        // The command is sent despite the failed authentication. The bridge must log it as ignored
        // and send no panelKomutSonuc.
        await bulut.KomutGonderAsync("SN1", "5555CCCC6306");
        var gunluk = await kopru.BekleAsync("yok sayıldı");
        dur.Cancel();

        Assert.Contains("[HATA] CloudConnectionService: Bulut kimlik doğrulaması BAŞARISIZ: Token tanınmadı.", gunluk);
        Assert.Contains("[UYARI] CloudConnectionService: Kimlik doğrulanmadan panelKomut geldi — yok sayıldı.", gunluk);
        Assert.DoesNotContain(mesajlar, m => m.Contains("panelKomutSonuc"));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => baglanti);
    }

    [Fact]
    public async Task SifresizUzakAdres_HicBaglanmaz()
    {
        var kopru = new Kopru();
        await kopru.Bulut.BaglanVeDinleAsync("ws://bulut.ornek.invalid/", Token, default);
        var gunluk = kopru.Oku();
        Assert.Contains("[KRİTİK] CloudConnectionService: Bulut adresi güvenli değil, bağlantı KURULMAYACAK", gunluk);
        Assert.DoesNotContain("Buluta bağlanıldı", gunluk);
    }

    /// <summary>Tek bağlantı kabul eden dinleyici: komutu okur, parçaları verilen aralıklarla yazar.</summary>
    private static async Task<byte[]> PanelYanitiAsync(params (int OnceMs, byte[] Parca)[] parcalar)
    {
        var dinleyici = new TcpListener(IPAddress.Loopback, 0);
        dinleyici.Start();
        var sunucu = Task.Run(async () =>
        {
            using var istemci = await dinleyici.AcceptTcpClientAsync();
            var akim = istemci.GetStream();
            // Reads the command once. The 300 ms hold after the last chunk keeps the socket open,
            // so closing does not end the client's read.
            await akim.ReadAsync(new byte[64]);
            foreach (var (onceMs, parca) in parcalar)
            {
                await Task.Delay(onceMs);
                await akim.WriteAsync(parca);
            }
            await Task.Delay(300);
        });
        var yanit = await new PanelDirectClient().KomutGonderVeYanitAlAsync("127.0.0.1", [0x55, 0x55, 0xCC, 0xCC, 0x60, 0x06], ((IPEndPoint)dinleyici.LocalEndpoint).Port);
        await sunucu;
        dinleyici.Stop();
        return yanit;
    }

    [Fact]
    public async Task PanelIstemcisi_BilinenUzunlukBeklenir_BilinmeyenSessizlikteBiter_ReddeUcDeneme()
    {
        // Başlıktaki uzunluk (10) gelene kadar beklenir; 150 ms'lik parça beklemesi burada kesmez.
        byte[] bilinen = [0x55, 0x55, 0xCC, 0xCC, 0xA0, 0x0A, 1, 2, 3, 4];
        // Byte 5, 0x0A, gives the total length 10, so the client waits through the 400 ms gap for
        // the last two bytes.
        Assert.Equal(bilinen, await PanelYanitiAsync((0, bilinen[..8]), (400, bilinen[8..])));

        // Başlıksız yanıt: parça gelmeyene kadar toplanır, sessizlikten sonrası alınmaz.
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, await PanelYanitiAsync((0, [1, 2, 3]), (50, [4, 5]), (500, [6])));

        var sure = System.Diagnostics.Stopwatch.StartNew();
        await Assert.ThrowsAsync<SocketException>(() => new PanelDirectClient().KomutGonderVeYanitAlAsync("127.0.0.41", [0x60]));
        Assert.True(sure.ElapsedMilliseconds >= 355); // 120 + 240 ms bekleme: üç deneme
    }

    [Fact]
    public void DosyaGunlukcu_SatirBicimi_IcHata_GunlukDosya_EskiSilinir()
    {
        var klasor = Directory.CreateTempSubdirectory("gunluk-").FullName;
        string Yol(int gunOnce) => Path.Combine(klasor, $"kopru-{DateTime.Today.AddDays(-gunOnce):yyyy-MM-dd}.log");
        File.WriteAllText(Yol(15), "eski");
        File.WriteAllText(Yol(14), "sınırda");

        // Category BradaDex.Worker is written as Worker.
        var gunlukcu = new DosyaGunlukcuSaglayici(klasor).CreateLogger("BradaDex.Worker");
        // Debug is not written. The error adds an indented line with the exception type and
        // message, which makes three lines in all.
        gunlukcu.LogDebug("yazılmaz");
        gunlukcu.LogInformation("merhaba {Ad}", "dünya");
        gunlukcu.LogError(new InvalidOperationException("iç hata"), "olmadı");

        var satirlar = File.ReadAllLines(Yol(0));
        Assert.Equal(3, satirlar.Length);
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d \[bilgi\] Worker: merhaba dünya$", satirlar[0]);
        Assert.EndsWith(" [HATA] Worker: olmadı", satirlar[1]);
        Assert.Equal("    InvalidOperationException: iç hata", satirlar[2]);
        // Once the logger has run, the 15-day-old file is gone and the 14-day-old file is kept.
        Assert.False(File.Exists(Yol(15)));
        Assert.True(File.Exists(Yol(14)));
    }
}
