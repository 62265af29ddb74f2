/*
 * Tests KopruAyarlari (writing, finding and folder redirection) and GunlukOkuyucu (listing and
 * reading) against real files. OrtamiAyarla sets static state, so the constructor moves the
 * ProgramData folder to ZalveRaTest before each test. Dispose then deletes that folder and
 * restores the default name. Files chosen by hand are written to a fresh temporary folder for each
 * instance, and Dosya always rewrites the same appsettings.json there.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ZalveRa.Cekirdek;

namespace BackEnd.Testler;

/// <summary>ProgramData'ya dokunan testler tek sınıfta: --veri= ile kendi klasörleri, sonunda silinir.</summary>
public sealed class CekirdekTestleri : IDisposable
{
    private readonly string _gecici = Directory.CreateTempSubdirectory("ayar-").FullName;

    /// <summary>
    /// The quotes around the value are stripped: the third test asserts that the folder ends with
    /// ZalveRaTest.
    /// </summary>
    public CekirdekTestleri() => KopruAyarlari.OrtamiAyarla(["--veri=\"ZalveRaTest\""]);

    public void Dispose()
    {
        // Deletes first and resets second, because after the reset ProgramDataKlasoru names the
        // real service folder.
        if (Directory.Exists(KopruAyarlari.ProgramDataKlasoru)) Directory.Delete(KopruAyarlari.ProgramDataKlasoru, true);
        KopruAyarlari.OrtamiAyarla(["--veri=RenvetiaPanelKoprusu"]);
    }

    private KopruAyarlari Dosya(string icerik)
    {
        var yol = Path.Combine(_gecici, "appsettings.json");
        File.WriteAllText(yol, icerik);
        var ayarlar = new KopruAyarlari();
        ayarlar.ElleSec(yol);
        return ayarlar;
    }

    [Fact]
    public void Yazma_GeriOkunur_DosyaninGerisiKorunur_BakKalir()
    {
        var ayarlar = Dosya("""{ "Logging": { "Seviye": "Information" }, "PanelBridge": { "Token": "", "TestPanelIp": "127.0.0.2" } }""");
        // Both values carry spaces, and the asserts below show they are stored trimmed.
        ayarlar.TokenYaz("  yeni-token  ");
        ayarlar.BulutAdresiYaz(" wss://bulut.ornek.invalid/ws ");
        ayarlar.PanelleriYaz([new("SN2", "127.0.0.3"), new("SN1", "127.0.0.9"), new("sn1", "127.0.0.2"), new("SN3", " ")]);

        Assert.True(ayarlar.TokenTanimliMi());
        Assert.Equal("wss://bulut.ornek.invalid/ws", ayarlar.BulutAdresi());
        Assert.Equal([new("SN1", "127.0.0.2"), new("SN2", "127.0.0.3")], ayarlar.PanelleriOku());
        var kok = JsonNode.Parse(File.ReadAllText(ayarlar.DosyaYolu!))!;
        Assert.Equal("yeni-token", kok["PanelBridge"]!["Token"]!.ToString());
        Assert.Equal("127.0.0.2", kok["PanelBridge"]!["TestPanelIp"]!.ToString());
        Assert.Equal("Information", kok["Logging"]!["Seviye"]!.ToString());
        // The .bak holds the file as it was before the last write (PanelleriYaz), which already
        // had the cloud address. No .tmp is left behind.
        Assert.Contains("wss://bulut.ornek.invalid/ws", File.ReadAllText(ayarlar.DosyaYolu + ".bak"));
        Assert.False(File.Exists(ayarlar.DosyaYolu + ".tmp"));
    }

    [Fact]
    public void Yazma_BozukDosya_PanelBridgeYok_BosToken_DosyayiEzmez()
    {
        const string bozuk = """{ "PanelBridge": { "Token": "eski" """;
        var ayarlar = Dosya(bozuk);
        // A file that does not parse makes the write throw JsonException and stay unchanged, while
        // BulutAdresi reads it as empty.
        Assert.ThrowsAny<JsonException>(() => ayarlar.TokenYaz("yeni"));
        Assert.Equal(bozuk, File.ReadAllText(ayarlar.DosyaYolu!));
        Assert.Equal("", ayarlar.BulutAdresi());

        ayarlar = Dosya("""{ "Baska": {} }""");
        Assert.Contains("PanelBridge", Assert.Throws<InvalidOperationException>(() => ayarlar.BulutAdresiYaz("wss://a.invalid/")).Message);

        ayarlar = Dosya("""{ "PanelBridge": { "Token": "eski" } }""");
        // A blank token throws ArgumentException before anything is written, so the old token
        // stays and no .bak appears.
        Assert.Throws<ArgumentException>(() => ayarlar.TokenYaz("  "));
        Assert.True(ayarlar.TokenTanimliMi());
        Assert.False(File.Exists(ayarlar.DosyaYolu + ".bak"));
    }

    [Fact]
    public void Bulma_ProgramDataOnce_BasarisizBulmaElleSecileniSiler_GecersizVeriYokSayilir()
    {
        // A value containing '/' is ignored, so the folder set by the constructor stays and
        // VarsayilanKurulumMu is false.
        KopruAyarlari.OrtamiAyarla(["--veri=ZalveRa/Baska"]);
        Assert.EndsWith("ZalveRaTest", KopruAyarlari.ProgramDataKlasoru);
        Assert.False(KopruAyarlari.VarsayilanKurulumMu);

        var ayarlar = new KopruAyarlari();
        // elle.json is never created. Once Bul fails, the path chosen by hand is dropped too.
        ayarlar.ElleSec(Path.Combine(_gecici, "elle.json"));
        Assert.False(ayarlar.Bul());
        Assert.Null(ayarlar.DosyaYolu);

        Directory.CreateDirectory(KopruAyarlari.ProgramDataKlasoru);
        var yol = Path.Combine(KopruAyarlari.ProgramDataKlasoru, "appsettings.json");
        File.WriteAllText(yol, "{}");
        Assert.True(ayarlar.Bul());
        Assert.Equal((yol, "ProgramData"), (ayarlar.DosyaYolu, ayarlar.KaynakAciklamasi));
    }

    [Fact]
    public void GunlukOkuyucu_DosyalarSatirlarSorunlarKuyrukOkunamayan()
    {
        GunlukOkuyucu.KlasoruAc();
        string Yol(string ad) => Path.Combine(GunlukOkuyucu.Klasor, $"kopru-{ad}.log");
        File.WriteAllText(Yol("2026-12-01"), "");
        File.WriteAllText(Yol("bozuk-ad!!"), "");
        File.WriteAllText(Yol("2026-13-45"), "");
        File.WriteAllLines(Yol("2026-12-03"), ["t [bilgi] Worker: a", "t [UYARI] Worker: b", "t [HATA] Bulut: c",
            "    SocketException: d", "", "t [KRİTİK] Bulut: e", "t [bilgi] Worker: son"]);

        // bozuk-ad!! and the impossible date 2026-13-45 are left out, and the remaining files are
        // listed newest first.
        Assert.Equal(["2026-12-03", "2026-12-01"], GunlukOkuyucu.Dosyalar().Select(d => $"{d.Tarih:yyyy-MM-dd}"));
        var bugun = GunlukOkuyucu.Bugun()!;
        Assert.Equal(Yol("2026-12-03"), bugun.Yol);
        Assert.Equal(["t [KRİTİK] Bulut: e", "t [bilgi] Worker: son"], GunlukOkuyucu.Satirlar(bugun.Yol, 2));
        // Problem lines are UYARI, HATA and KRİTİK plus the indented exception line under them;
        // bilgi lines and the empty line are not.
        Assert.Equal(["t [UYARI] Worker: b", "t [HATA] Bulut: c", "    SocketException: d", "t [KRİTİK] Bulut: e"],
            GunlukOkuyucu.Satirlar(bugun.Yol, yalnizcaSorun: true));

        // 100 baytlık satırlar: 512 KiB'lık kuyruk bir satırın ortasından başlar, o yarım satır atılır.
        var buyuk = Enumerable.Range(0, 6000).Select(i => $"satir-{i:D6}-" + new string('x', 86)).ToArray();
        File.WriteAllLines(Yol("2026-11-30"), buyuk);
        // Each line is 13 + 86 characters plus a one-byte newline. 524288 / 100 = 5242.88, so 5242
        // whole lines follow the dropped fragment. Passing int.MaxValue leaves the tail size as
        // the only limit.
        Assert.Equal(buyuk[^5242..], GunlukOkuyucu.Satirlar(Yol("2026-11-30"), int.MaxValue));

        // A missing file gives a single line starting with Günlük okunamadı: rather than an
        // exception.
        Assert.StartsWith("Günlük okunamadı:", Assert.Single(GunlukOkuyucu.Satirlar(Yol("yok"))));
    }
}
