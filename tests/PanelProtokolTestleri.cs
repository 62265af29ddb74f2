/*
 * Tests check the panel packet builder and parsers, and the bridge setting rules, by byte-level
 * comparison. Built packets are fed back into response parsers after their command byte is
 * swapped, so each layout is checked in both directions. Response parsers take a body start
 * offset: 9 by default, or DirektGovdeBaslangic for a body at index 0. Each test body carries its
 * own length in byte 5 (0x2D = 45, 0x26 = 38, 0x2C = 44, 0x19 = 25).
 */
using System.Text;
using VelneTor.PanelProtokol;
using static VelneTor.PanelProtokol.PanelCommandBuilder;

namespace BackEnd.Testler;

public class PanelCommandBuilderTestleri
{
    [Fact]
    public void KartYazma_BesBaytNo_TemizIsim_GenelGrup_Retler_ve_Silme()
    {
        // The number 305419896 is 0x12345678, so it is written big-endian into bytes 7..11 as 0x00
        // 0x12 0x34 0x56 0x78. The name is trimmed and transliterated to ASCII, then cut to the 16
        // bytes at offset 14, which keeps the trailing space.
        var p = CreateSetIdCommand("305419896", "  Çağrı Şükrüoğlu Yıldız ")!;
        Assert.Equal(45, p.Length);
        Assert.Equal(new byte[] { 0x55, 0x55, 0xCC, 0xCC, 0x6F, 0x2D, 1, 0x00, 0x12, 0x34, 0x56, 0x78, 0, 0 }, p[..14]);
        Assert.Equal("Cagri Sukruoglu ", Encoding.ASCII.GetString(p, 14, 16));
        Assert.Equal("GENEL\0\0\0", Encoding.ASCII.GetString(p, 30, 8));

        // Non-digit input is rejected, and so is 2^40 (1099511627776), which does not fit in five
        // bytes.
        Assert.Null(CreateSetIdCommand("12a", "Ali"));
        Assert.Null(CreateSetIdCommand("1099511627776", "Ali"));

        // 2^40 − 1 is the largest accepted number, filling all five bytes with 0xFF. Byte 6 is 0
        // here and 1 in the write packet above.
        var sil = CreateDeleteIdCommand("1099511627775")!;
        Assert.Equal(0, sil[6]);
        Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF }, sil[7..12]);
        Assert.Equal("SILINDI" + new string('\0', 9), Encoding.ASCII.GetString(sil, 14, 16));
    }

    [Fact]
    public void SaatAyari_YanitOlarakGeriOkunur_OlmayanTarihReddedilir()
    {
        var zaman = new DateTime(2026, 12, 14, 13, 45, 30);
        var yanit = CreateSetTimeCommand(zaman);
        // Only byte 4 differs, so the set-time body also serves as a read-time response.
        yanit[4] = 0xA3; // saat okuma cevabı aynı gövdeyi taşır
        Assert.True(TryParseGetTimeResponse(yanit, out var okunan, DirektGovdeBaslangic));
        Assert.Equal(zaman, okunan);

        // The parser validates the date and returns false rather than letting an impossible month
        // through.
        yanit[7] = 13; // ay 13
        Assert.False(TryParseGetTimeResponse(yanit, out _, DirektGovdeBaslangic));
    }

    [Fact]
    public void CihazKimligi_YazmaRetleri_ve_Okuma()
    {
        // A cluster id of 0xC9 (201), a blank name, a 13-character name and a non-ASCII dotted
        // capital İ are all rejected. Unlike card names, device names are not transliterated.
        Assert.Null(CreateSetDeviceIdCommand(0, 0xC9, "KAPI1"));
        Assert.Null(CreateSetDeviceIdCommand(0, 1, "  "));
        Assert.Null(CreateSetDeviceIdCommand(0, 1, "ONUCKARAKTERL"));
        Assert.Null(CreateSetDeviceIdCommand(0, 1, "KAPİ"));

        var yanit = CreateSetDeviceIdCommand(7, 2, " KAPI-1 ")!;
        yanit[4] = 0x30; // okuma cevabı yazma paketiyle aynı düzende
        Assert.True(TryParseGetDeviceIdResponse(yanit, out var kimlik, DirektGovdeBaslangic));
        // The name comes back trimmed of its surrounding spaces.
        Assert.Equal((7, 2, "KAPI-1"), (kimlik.Reserved, kimlik.ClusterId, kimlik.DeviceNameId));
    }

    [Fact]
    public void Ayar2_OkunupGeriYazilir_YalnizSunucuIpDegisir()
    {
        // The body at offset 9 is filled with its own indices, so any byte that moves or changes
        // shows up in the comparison.
        var yanit = Enumerable.Range(0, 9 + 38).Select(i => (byte)i).ToArray();
        new byte[] { 0x55, 0x55, 0xCC, 0xCC, 0xD3, 0x26 }.CopyTo(yanit, 9);
        Assert.True(TryParseDeviceSettings2Response(yanit, out var ayar));

        // The write packet equals the read body except for command byte 4, byte 8 set to 1 and the
        // server IP in bytes 9..12. Every other setting is copied back unchanged.
        var beklenen = yanit[9..];
        beklenen[4] = 0x94;
        beklenen[8] = 1;
        new byte[] { 127, 0, 0, 9 }.CopyTo(beklenen, 9);
        Assert.Equal(beklenen, CreateSetDeviceSettings2Command(ayar, [127, 0, 0, 9]));
    }

    [Fact]
    public void Ayar3_PortlarOkunur_KisaYanitReddedilir()
    {
        var yanit = new byte[44];
        // The ports are little-endian pairs from bytes 6, 8 and 10: 0x34,0x26 gives 0x2634 = 9780
        // for the command port, then 9782 for push and 9781 for UDP.
        new byte[] { 0x55, 0x55, 0xCC, 0xCC, 0xD9, 0x2C, 0x34, 0x26, 0x36, 0x26, 0x35, 0x26 }.CopyTo(yanit, 0);
        Assert.True(TryParseDeviceSettings3Response(yanit, out var komut, out var push, out var udp, DirektGovdeBaslangic));
        Assert.Equal((9780, 9782, 9781), (komut, push, udp));
        // A 43-byte body is one short of the required 44 and is rejected.
        Assert.False(TryParseDeviceSettings3Response(yanit[..43], out _, out _, out _, DirektGovdeBaslangic));
    }

    [Fact]
    public void Kesif2Yaniti_Ayrisir()
    {
        var yanit = new byte[45];
        // Key bytes 4,3,2,1 read little-endian as 0x01020304. Bytes 10..15 become an uppercase,
        // hyphen-separated MAC string.
        new byte[] { 0x55, 0x55, 0xCC, 0xCC, 0x43, 0x2D, 4, 3, 2, 1, 0x00, 0x1A, 0x2B, 0x3C, 0x4D, 0x5E }.CopyTo(yanit, 0);
        Encoding.ASCII.GetBytes("GIRIS-KAPI").CopyTo(yanit, 16);
        // IP, mask and gateway fill bytes 32..43, and the DHCP flag is byte 44. The NetBIOS name
        // at 16..31 is returned without its zero padding.
        new byte[] { 127, 0, 0, 2, 255, 255, 255, 0, 127, 0, 0, 1, 1 }.CopyTo(yanit, 32);

        Assert.True(TryParseDiscover2Response(yanit, out var b));
        Assert.Equal((0x01020304u, "00-1A-2B-3C-4D-5E", "GIRIS-KAPI"), (b.Key, b.MacAddress, b.NetBiosAdi));
        Assert.Equal(("127.0.0.2", "255.255.255.0", "127.0.0.1", (byte)1), (b.IpAdresi, b.SubnetMask, b.Gateway, b.DhcpIpGleaning));
        // The discovery request itself does not parse as a response.
        Assert.False(TryParseDiscover2Response(CreateDiscover2Command(), out _));
    }

    [Fact]
    public void CihazBilgisiYaniti_GovdeBasi9ve0()
    {
        var yanit = new byte[9 + 25];
        // With the default offset of 9, the code and length sit at 13 and 14, and the reader count
        // at body byte 14 (index 23).
        yanit[13] = 0xA0;
        yanit[14] = 0x19;
        yanit[23] = 4;
        Assert.True(TryParseDeviceInfoResponse(yanit, out var okuyucu));
        Assert.Equal(4, okuyucu);
        // Read from offset 0, the leading zeros give no valid header, so parsing fails.
        Assert.False(TryParseDeviceInfoResponse(yanit, out _, DirektGovdeBaslangic));

        Assert.True(TryParseDeviceInfoResponse(yanit[9..], out okuyucu, DirektGovdeBaslangic));
        Assert.Equal(4, okuyucu);
        // A 24-byte body is below the 25 its header declares.
        Assert.False(TryParseDeviceInfoResponse(yanit[9..33], out _, DirektGovdeBaslangic));
    }

    [Fact]
    public void GrupSeviyeOkuyucuSifirlamaYanitlari_YanlisBaslikReddedilir()
    {
        // The helper builds a 9-byte prefix and a body holding the code at byte 4, the length at
        // byte 5 and one data byte at byte 6.
        static byte[] Yanit(byte kod, byte uzunluk, byte veri)
        {
            var y = new byte[9 + uzunluk];
            (y[13], y[14], y[15]) = (kod, uzunluk, veri);
            return y;
        }
        Assert.True(TryParseSetGroupResponse(Yanit(0xB3, 10, 2), out var grup) && grup == 2);
        Assert.True(TryParseSetLevelInfoResponse(Yanit(0xAA, 7, 1), out var seviye) && seviye);
        Assert.True(TryParseSetReaderInfoResponse(Yanit(0xA8, 7, 0), out var okuyucu) && !okuyucu);
        Assert.True(TryParseResetGroupsResponse(Yanit(0xB5, 8, 3), out var silinen) && silinen == 3);

        // Each parser checks its own code and refuses a body carrying another parser's code.
        Assert.False(TryParseSetGroupResponse(Yanit(0xB5, 10, 2), out _));
        Assert.False(TryParseSetLevelInfoResponse(Yanit(0xA8, 7, 1), out _));
        Assert.False(TryParseSetReaderInfoResponse(Yanit(0xAA, 7, 1), out _));
        Assert.False(TryParseResetGroupsResponse(Yanit(0xB3, 8, 3), out _));
    }
}

public class KopruAyarKurallariTestleri
{
    [Fact]
    public void BulutAdresi_wssKabul_wsYalnizLoopback_BozukRed_ve_PushPortu()
    {
        // wss is accepted for any host, and surrounding spaces are trimmed. Plain ws is accepted
        // only for localhost. Other schemes and a null address fail with distinct messages.
        Assert.True(KopruAyarKurallari.BulutAdresiGuvenliMi("wss://bulut.ornek.invalid/ws", out _));
        Assert.True(KopruAyarKurallari.BulutAdresiGuvenliMi(" ws://localhost:8080/ ", out _));
        Assert.False(KopruAyarKurallari.BulutAdresiGuvenliMi("ws://bulut.ornek.invalid/", out var hata));
        Assert.Contains("yalnızca localhost", hata);
        Assert.False(KopruAyarKurallari.BulutAdresiGuvenliMi("https://bulut.ornek.invalid/", out hata));
        Assert.Contains("desteklenmeyen şema", hata);
        Assert.False(KopruAyarKurallari.BulutAdresiGuvenliMi(null!, out hata));
        Assert.Equal("adres çözümlenemedi", hata);

        // A wss address yields push port 9782, while a loopback ws address or an unparsable one
        // yields null.
        Assert.Equal(9782, KopruAyarKurallari.BeklenenPushPortu("wss://bulut.ornek.invalid/ws"));
        Assert.Null(KopruAyarKurallari.BeklenenPushPortu("ws://127.0.0.1:8080/"));
        Assert.Null(KopruAyarKurallari.BeklenenPushPortu("bozuk"));
    }

    [Fact]
    public void Token_SeriNo_PanelIp()
    {
        Assert.Contains("boş", KopruAyarKurallari.TokenHatasi("  "));
        Assert.Contains("boşluk", KopruAyarKurallari.TokenHatasi("ab cd"));
        Assert.Contains("geçersiz karakter", KopruAyarKurallari.TokenHatasi("abçd"));
        // 42 letters are rejected, yet 41 letters plus '-' and '_' (43 characters after trimming)
        // pass.
        Assert.Contains("42 karakter", KopruAyarKurallari.TokenHatasi(new string('a', 42)));
        Assert.Null(KopruAyarKurallari.TokenHatasi(" " + new string('a', 41) + "-_ "));

        Assert.Contains("boş", KopruAyarKurallari.SeriNoHatasi(null));
        // Serial numbers allow at most 12 characters, and only letters, digits, '-' and '_',
        // checked after trimming. Mixed case is accepted.
        Assert.Contains("en fazla 12", KopruAyarKurallari.SeriNoHatasi("ABCDEFGHIJKLM"));
        Assert.Contains("yalnızca harf", KopruAyarKurallari.SeriNoHatasi("AB.12"));
        Assert.Null(KopruAyarKurallari.SeriNoHatasi(" AB-12_c "));

        // Only a full dotted-quad IPv4 passes, returned trimmed. Short forms, octets with leading
        // zeros and IPv6-mapped forms fail.
        Assert.True(KopruAyarKurallari.PanelIpGecerliMi(" 127.0.0.2 ", out var temiz) && temiz == "127.0.0.2");
        Assert.False(KopruAyarKurallari.PanelIpGecerliMi("127.1", out _));
        Assert.False(KopruAyarKurallari.PanelIpGecerliMi("127.0.0.010", out _));
        Assert.False(KopruAyarKurallari.PanelIpGecerliMi("::ffff:127.0.0.2", out _));
    }

    [Theory]
    [InlineData("[bilgi] CloudConnectionService: Bulut kimlik doğrulaması BAŞARILI.", BulutGunlukDurumu.Basarili)]
    [InlineData("[HATA] CloudConnectionService: Bulut kimlik doğrulaması BAŞARISIZ: geçersiz token", BulutGunlukDurumu.Basarisiz)]
    [InlineData("[KRİTİK] CloudConnectionService: Köprü ÇALIŞMIYOR: sunucu token'ı reddediyor.", BulutGunlukDurumu.AnahtarReddedildi)]
    [InlineData("[UYARI] CloudConnectionService: Bulut bağlantısı koptu/kurulamadı, tekrar denenecek.", BulutGunlukDurumu.Koptu)]
    [InlineData("[UYARI] CloudConnectionService: Bulut el sıkışması 20 sn içinde tamamlanmadı", BulutGunlukDurumu.Koptu)]
    [InlineData("[KRİTİK] CloudConnectionService: Bulut adresi güvenli değil, bağlantı KURULMAYACAK", BulutGunlukDurumu.AyarEksik)]
    [InlineData("[UYARI] Worker: PanelBridge:BulutWsUrl / Token ayarlı değil — köprü boşta bekliyor.", BulutGunlukDurumu.AyarEksik)]
    [InlineData("[bilgi] CloudConnectionService: Buluta bağlanıldı: ws://127.0.0.1:9/", BulutGunlukDurumu.Ilgisiz)]
    [InlineData(null, BulutGunlukDurumu.Ilgisiz)]
    public void GunlukSatiriSiniflandirilir(string? satir, BulutGunlukDurumu beklenen)
        => Assert.Equal(beklenen, KopruAyarKurallari.GunlukSatiriniSiniflandir(satir));
}
