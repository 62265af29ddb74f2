// VelneTor.PanelProtokol örneği: bulutun köprü üzerinden bir panele komut verirken kütüphaneyle yaptığı işler.
// dotnet run --project protokol-ornek -- komut AD [DEĞER…]   |   cevap HEX (köprünün döndürdüğü yanitHex)
using System.Net;
using VelneTor.PanelProtokol;
using static VelneTor.PanelProtokol.PanelCommandBuilder;

const string Kullanim = "kullanım: komut kart-yaz KARTNO \"AD SOYAD\" | kart-sil KARTNO | role [ROLE] [SANIYE] | cihaz-bilgi | okuyucu OKUYUCU TIP SOKET GIRISCIKIS SEVIYE ANTIPASSBACK(0/1) ROLE SURE KAYIT(0/1) | seviye SEVIYE SAYAC(0/1) [LIMIT] | grup OKUYUCU | grup-sifirla | saat-oku | saat-yaz | kimlik-oku | kimlik-yaz RESERVED KUME AD | ayar2-oku | ayar2-yaz AYAR2CEVAPHEX YENIIP | ayar3-oku | kesif [1]   ya da   cevap HEX";
// Returned instead of throwing when a TryParse fails. ayar2-yaz also returns it when its first
// argument does not parse as a settings-2 reply.
const string Reddedildi = "Ayrıştırıcı bu cevabı reddetti: boyu, başlığı ya da bir değeri geçersiz.";
// The builders read these values by position through Bayt and d[i], so a missing value throws
// IndexOutOfRangeException and ends in the usage text.
var d = args.Skip(2).ToArray();
try
{
    // The first two arguments pick the mode. komut accepts any name, even a missing one, which
    // Komut's last arm turns into FormatException. cevap needs a hex argument, and
    // Convert.FromHexString throws FormatException on an odd length or a non-hex character. Cevap
    // then dispatches on the byte at index 4; for 0x43 it calls the parser without
    // DirektGovdeBaslangic, unlike every other arm.
    Console.WriteLine((args.ElementAtOrDefault(0), args.ElementAtOrDefault(1)) switch
    {
        ("komut", var ad) => Komut(ad),
        ("cevap", { } hex) => Cevap(Convert.FromHexString(hex)),
        _ => Kullanim,
    });
}
catch (Exception ex) when (ex is FormatException or OverflowException or IndexOutOfRangeException or ArgumentException)
{
    // Any parse or argument failure prints the usage instead: byte.Parse("300") throws
    // OverflowException and ushort.Parse("x") throws FormatException. Exceptions of other types
    // are not caught.
    Console.WriteLine(Kullanim);
}
return;

// Kurucu null döndürürse (kart no sayı değil ya da 5 bayta sığmıyor, cihaz kimliği reddedildi) komut yazılmaz.
string Komut(string? ad) => ad switch
{
    "kart-yaz" => Hex(CreateSetIdCommand(d[0], d[1])),
    "kart-sil" => Hex(CreateDeleteIdCommand(d[0])),
    "role" => Hex(CreateRelayCommand(Bayt(0, 0), Bayt(1, 3))),
    "cihaz-bilgi" => Hex(CreateGetDeviceInfoCommand()),
    "okuyucu" => Hex(CreateSetReaderInfoCommand(Bayt(0), Bayt(1), Bayt(2), Bayt(3), Bayt(4), Bayt(5) != 0, Bayt(6), Bayt(7), Bayt(8) != 0)),
    "seviye" => Hex(CreateSetLevelInfoCommand(Bayt(0), Bayt(1) != 0, d.Length > 2 ? ushort.Parse(d[2]) : (ushort)0)),
    "grup" => Hex(CreateSetGroupCommand(Bayt(0))),
    "grup-sifirla" => Hex(CreateResetGroupsCommand()),
    "saat-oku" => Hex(CreateGetTimeCommand()),
    "saat-yaz" => Hex(CreateSetTimeCommand(DateTime.Now)),
    "kimlik-oku" => Hex(CreateGetDeviceIdCommand()),
    "kimlik-yaz" => Hex(CreateSetDeviceIdCommand(Bayt(0), Bayt(1), d[2])),
    "ayar2-oku" => Hex(CreateGetDeviceSettings2Command()),
    // Okunan ayar aynen geri yazılır; yalnız sunucu IP'si değişir.
    "ayar2-yaz" => !KopruAyarKurallari.PanelIpGecerliMi(d[1], out var ip) ? throw new FormatException()
        : TryParseDeviceSettings2Response(Convert.FromHexString(d[0]), out var ayar, DirektGovdeBaslangic)
            ? Hex(CreateSetDeviceSettings2Command(ayar, IPAddress.Parse(ip).GetAddressBytes())) : Reddedildi,
    "ayar3-oku" => Hex(CreateGetDeviceSettings3Command()),
    "kesif" => Hex(CreateDiscover2Command(d.Length > 0 && Bayt(0) != 0)),
    _ => throw new FormatException(),
};

// Köprünün yanitHex'i sarmalayıcısızdır: gövde 0'dan başlar, kod baytı 4'tedir.
string Cevap(byte[] c) => (c.Length > 4 ? c[4] : -1) switch
{
    -1 => "Cevap kod baytına (4) kadar uzanmıyor.",
    0xA0 => TryParseDeviceInfoResponse(c, out var okuyucu, DirektGovdeBaslangic) ? $"Cihaz bilgisi: {okuyucu} okuyucu." : Reddedildi,
    0xA3 => TryParseGetTimeResponse(c, out var saat, DirektGovdeBaslangic) ? $"Panel saati: {saat:yyyy-MM-dd HH:mm:ss}" : Reddedildi,
    0xA4 => TryParseSetTimeResponse(c, DirektGovdeBaslangic) ? "Saat yazıldı." : Reddedildi,
    0x30 => TryParseGetDeviceIdResponse(c, out var k, DirektGovdeBaslangic)
        ? $"Cihaz kimliği: reserved {k.Reserved}, küme {k.ClusterId}, ad '{k.DeviceNameId}'" : Reddedildi,
    0x31 => TryParseSetDeviceIdResponse(c, DirektGovdeBaslangic) ? "Cihaz kimliği yazıldı." : Reddedildi,
    0xD3 => TryParseDeviceSettings2Response(c, out var a, DirektGovdeBaslangic)
        ? $"Ayar 2: erişim {a.AccessValid}, tüm kartlar {a.AccessAllId}, sunucu IP {a.ServerIpMetin} (geçerli {a.ServerIpValid}), ekran {a.DisplayType}, " +
          $"ad '{a.Name}', buton {a.ButtonType}, buton kart modu {a.ButtonCardModeValid}, ana kart modu {a.MasterCardModeValid}, ana kart {Convert.ToHexString(a.MasterCard)}"
        : Reddedildi,
    0xD4 => TryParseSetDeviceSettings2Response(c, DirektGovdeBaslangic) ? "Ayar 2 yazıldı." : Reddedildi,
    0xD9 => TryParseDeviceSettings3Response(c, out var komutPortu, out var pushPortu, out var udpPortu, DirektGovdeBaslangic)
        ? $"Portlar: komut {komutPortu}, push {pushPortu}, UDP {udpPortu}" : Reddedildi,
    0x43 => TryParseDiscover2Response(c, out var b)
        ? $"Keşif: {b.NetBiosAdi} {b.IpAdresi}, maske {b.SubnetMask}, ağ geçidi {b.Gateway}, MAC {b.MacAddress}, anahtar {b.Key}, DHCP {b.DhcpIpGleaning}" : Reddedildi,
    0xB3 => TryParseSetGroupResponse(c, out var sonuc, DirektGovdeBaslangic) ? $"Grup ayarı sonucu: {sonuc}" : Reddedildi,
    0xAA => TryParseSetLevelInfoResponse(c, out var seviye, DirektGovdeBaslangic) ? $"Seviye ayarı: {Sonuc(seviye)}" : Reddedildi,
    0xA8 => TryParseSetReaderInfoResponse(c, out var okuyucuAyari, DirektGovdeBaslangic) ? $"Okuyucu ayarı: {Sonuc(okuyucuAyari)}" : Reddedildi,
    0xB5 => TryParseResetGroupsResponse(c, out var silinen, DirektGovdeBaslangic) ? $"Silinen grup sayısı: {silinen}" : Reddedildi,
    var kod => $"Kod {kod:X2}: bu kodu okuyan bir ayrıştırıcı yok.",
};

// A null packet from a builder is reported as text rather than thrown. Otherwise the packet
// becomes uppercase hex without separators, the form that cevap reads back and that lines such as
// 5555CCCC6306 use.
string Hex(byte[]? paket) => paket is null ? "Komut oluşturulmadı: kütüphane bu değerleri reddetti." : Convert.ToHexString(paket);
// The default applies only when argument i is absent; an argument that is present is always
// parsed. For role alone, Bayt(0,0) is 0 and Bayt(1,3) is 3. For role 2 they are 2 and 3. Bayt(0)
// with no arguments throws IndexOutOfRangeException.
byte Bayt(int i, byte? varsayilan = null) => varsayilan is { } v && d.Length <= i ? v : byte.Parse(d[i]);
string Sonuc(bool basarili) => basarili ? "başarılı" : "başarısız";
