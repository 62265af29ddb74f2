// ZalveRa.Cekirdek örneği: köprünün ayar aracının kütüphaneyle yaptığı işler.
// dotnet run --project ornek -- [--servis=AD] [--veri=KLASOR] [dosya=YOL] [token=…] [bulut=…] [panel=SERINO=IP]…
using System.Text.Json;
using VelneTor.PanelProtokol;
using ZalveRa.Cekirdek;

// Runs before KopruAyarlari is built so that a --veri= argument has already moved the ProgramData
// folder that Bul searches. The tests show that a value containing '/' is ignored.
KopruAyarlari.OrtamiAyarla(args);
var ayarlar = new KopruAyarlari();
// A dosya= argument fixes the file by hand; otherwise Bul searches for one.
if (Deger("dosya=") is { } dosya)
    ayarlar.ElleSec(dosya);
else
    ayarlar.Bul();
Console.WriteLine(ayarlar.Bulundu ? $"Ayar dosyası: {ayarlar.DosyaYolu} ({ayarlar.KaynakAciklamasi})" : "Ayar dosyası bulunamadı.");

// Her değer önce kendi kuralından geçer; geçemeyen yazılmaz.
if (Deger("token=") is { } token)
{
    // TokenHatasi gives null for an acceptable token and an error text otherwise, so the
    // is-pattern both tests the token and captures the message.
    if (KopruAyarKurallari.TokenHatasi(token) is { } hata)
        Console.WriteLine($"Token yazılmadı: {hata}");
    else
        Yaz(() => ayarlar.TokenYaz(token), "Token yazıldı.");
}
if (Deger("bulut=") is { } bulut)
{
    if (!KopruAyarKurallari.BulutAdresiGuvenliMi(bulut, out var hata))
        Console.WriteLine($"Bulut adresi yazılmadı: {hata}");
    else
        Yaz(() => ayarlar.BulutAdresiYaz(bulut), "Bulut adresi yazıldı.");
}
// Every panel= argument is collected, unlike dosya=, token= and bulut=, where Deger keeps only the
// last one.
List<PanelEslemesi> yeniPaneller = [];
foreach (var panel in args.Where(a => a.StartsWith("panel=")).Select(a => a["panel=".Length..]))
{
    var parca = panel.Split('=', 2);
    if (KopruAyarKurallari.SeriNoHatasi(parca[0]) is { } hata)
        Console.WriteLine($"Panel '{panel}' yazılmadı: {hata}");
    else if (!KopruAyarKurallari.PanelIpGecerliMi(parca.ElementAtOrDefault(1), out var ip))
        Console.WriteLine($"Panel '{panel}' yazılmadı: IP geçerli bir IPv4 adresi değil.");
    else
        yeniPaneller.Add(new PanelEslemesi(parca[0].Trim(), ip));
}
// Existing mappings are read and put in front, and the whole list is written at once. The tests
// show that a later entry with the same serial, in any letter case, supplies the IP, so panel= can
// change an existing serial.
if (yeniPaneller.Count > 0)
    Yaz(() => ayarlar.PanelleriYaz(ayarlar.PanelleriOku().Concat(yeniPaneller)), $"{yeniPaneller.Count} panel yazıldı.");

// Read back after the writes, so the output shows what the file now holds rather than what was
// passed in.
Console.WriteLine($"Bulut adresi: {ayarlar.BulutAdresi()}");
Console.WriteLine($"Token tanımlı: {(ayarlar.TokenTanimliMi() ? "evet" : "hayır")}");
foreach (var p in ayarlar.PanelleriOku())
    Console.WriteLine($"Panel {p.SeriNo} → {p.Ip}");

Console.WriteLine($"Günlük klasörü: {GunlukOkuyucu.Klasor}");
foreach (var d in GunlukOkuyucu.Dosyalar())
    Console.WriteLine($"  {d.Tarih:yyyy-MM-dd}  {d.Boyut} bayt");
if (GunlukOkuyucu.Bugun() is { } bugun)
{
    Console.WriteLine($"Son sorunlar ({bugun.Tarih:yyyy-MM-dd}):");
    foreach (var satir in GunlukOkuyucu.Satirlar(bugun.Yol, 20, yalnizcaSorun: true))
        Console.WriteLine("  " + satir);
    // Every line of that log is classified, and the last one that is not Ilgisiz gives the printed
    // state. With no such line, the enum's default value is printed.
    var durum = GunlukOkuyucu.Satirlar(bugun.Yol).Select(KopruAyarKurallari.GunlukSatiriniSiniflandir)
        .LastOrDefault(d => d != BulutGunlukDurumu.Ilgisiz);
    Console.WriteLine($"Bulut durumu: {durum}");
}
return;

// Takes the text after the prefix from the last matching argument, so token=a token=b yields b;
// gives null when none matches.
string? Deger(string onek) => args.LastOrDefault(a => a.StartsWith(onek))?[onek.Length..];

// Only these three exception types become a message, and any other exception propagates. The tests
// show that an unparsable file raises JsonException and is left unchanged, and that a missing
// PanelBridge section raises InvalidOperationException.
void Yaz(Action islem, string tamam)
{
    try
    {
        islem();
        Console.WriteLine(tamam);
    }
    catch (Exception ex) when (ex is InvalidOperationException or IOException or JsonException)
    {
        Console.WriteLine($"Yazılamadı: {ex.Message}");
    }
}
