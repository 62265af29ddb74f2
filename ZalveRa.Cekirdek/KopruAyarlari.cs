using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZalveRa.Cekirdek;

/// <summary>Köprünün appsettings.json'ındaki bir panel eşlemesi (seri ↔ ip).</summary>
public sealed record PanelEslemesi(string SeriNo, string Ip);

/// <summary>
/// Köprünün ayar dosyasını TOLERANSLI okur/yazar.
/// Yazma: geçici dosyaya yaz → dosyayı değiştir; .bak yedeği her yazımda.
/// </summary>
public sealed class KopruAyarlari
{
    /// <summary>Varsayılan servis adı; kurulum başka adla yapıldıysa --servis= ile değişir.</summary>
    public static string ServisAdi { get; private set; } = VarsayilanAd;

    /// <summary>
    /// The same default name serves as both the service name and the data folder name; each can be
    /// overridden on its own.
    /// </summary>
    private const string VarsayilanAd = "RenvetiaPanelKoprusu";
    private static string _veriKlasoruAdi = VarsayilanAd;

    public static string ProgramDataKlasoru =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), _veriKlasoruAdi);

    /// <summary>Kurulum varsayılan adlarla yapılmış mı (servis + veri klasörü).</summary>
    public static bool VarsayilanKurulumMu => ServisAdi == VarsayilanAd && _veriKlasoruAdi == VarsayilanAd;

    /// <summary>
    /// Başlangıçta bir kez — --servis= ve --veri= argümanlarını uygular.
    /// </summary>
    public static void OrtamiAyarla(string[] argumanlar)
    {
        foreach (string arg in argumanlar)
        {
            string? servis = DegeriAl(arg, "--servis=");
            if (servis is not null)
            {
                // A value matched as --servis= is not also checked against --veri=.
                ServisAdi = servis;
                continue;
            }
            string? veri = DegeriAl(arg, "--veri=");
            if (veri is not null)
            {
                _veriKlasoruAdi = veri;
            }
        }
    }

    private static string? DegeriAl(string arguman, string onek)
    {
        if (!arguman.StartsWith(onek, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // Surrounding quotes and spaces are removed; an empty result or one holding a character
        // not valid in a file name is ignored, which keeps --veri= to a single folder name under
        // ProgramData.
        string deger = arguman[onek.Length..].Trim().Trim('"');
        if (deger.Length == 0 || deger.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            return null;
        }
        return deger;
    }

    public string? DosyaYolu { get; private set; }
    public string KaynakAciklamasi { get; private set; } = "";
    public bool Bulundu => !string.IsNullOrEmpty(DosyaYolu);

    public bool Bul()
    {
        // Önce ProgramData, sonra servisin exe klasörü.
        string programData = Path.Combine(ProgramDataKlasoru, "appsettings.json");
        // The ProgramData copy takes priority even when the service folder also has a settings
        // file.
        if (File.Exists(programData))
        {
            DosyaYolu = programData;
            KaynakAciklamasi = "ProgramData";
            return true;
        }
        string? servisKlasoru = ServisExeKlasoru();
        if (servisKlasoru is not null)
        {
            string yol = Path.Combine(servisKlasoru, "appsettings.json");
            if (File.Exists(yol))
            {
                DosyaYolu = yol;
                KaynakAciklamasi = "servis klasörü";
                return true;
            }
        }
        // A failed search clears any path set earlier, including one chosen by hand.
        DosyaYolu = null;
        KaynakAciklamasi = "";
        return false;
    }

    public void ElleSec(string yol)
    {
        DosyaYolu = yol;
        KaynakAciklamasi = "elle seçildi";
    }

    /// <summary>Servisin çalıştırdığı exe'nin klasörü — sistemden okunur.</summary>
    public static string? ServisExeKlasoru()
    {
        string? exe = ServisExeYolu();
        return exe is null ? null : Path.GetDirectoryName(exe);
    }

    /// <summary>
    /// Servisin çalıştırdığı exe'nin tam yolu (tırnaklar ve argümanlar
    /// soyulmuş). Kayıt defteri okunamazsa null.
    /// </summary>
    public static string? ServisExeYolu()
    {
        try
        {
            using Microsoft.Win32.RegistryKey? anahtar = Microsoft.Win32.Registry.LocalMachine
                .OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{ServisAdi}");
            string? imagePath = anahtar?.GetValue("ImagePath") as string;
            if (string.IsNullOrWhiteSpace(imagePath))
            {
                return null;
            }
            // ImagePath may be quoted and followed by arguments, so the executable path has to be
            // pulled out before its folder is taken.
            return ImagePathtenExeYoluCikar(imagePath.Trim());
        }
        catch
        {
            return null;
        }
    }

    private static string ImagePathtenExeYoluCikar(string imagePath)
    {
        if (imagePath.StartsWith('"'))
        {
            // A quoted path runs up to the closing quote; for "C:\A B\x.exe" -k, the result is
            // C:\A B\x.exe. With no closing quote, the whole string is returned.
            int kapanis = imagePath.IndexOf('"', 1);
            if (kapanis > 0)
            {
                return imagePath.Substring(1, kapanis - 1);
            }
        }
        // Tırnaksız yol olduğu gibi döner.
        return imagePath;
    }

    /// <summary>
    /// Tolerans: hata fırlatmaz — okunamazsa null döner.
    /// </summary>
    private JsonNode? Oku()
    {
        if (!Bulundu)
        {
            return null;
        }
        try
        {
            string icerik = File.ReadAllText(DosyaYolu!);
            return JsonNode.Parse(icerik);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Every getter reads the file from disk again, so outside edits show up without a reload.
    /// </summary>
    public string BulutAdresi()
        => Oku()?["PanelBridge"]?["BulutWsUrl"]?.ToString() ?? "";

    public bool TokenTanimliMi()
        => !string.IsNullOrWhiteSpace(Oku()?["PanelBridge"]?["Token"]?.ToString());

    public List<PanelEslemesi> PanelleriOku()
    {
        List<PanelEslemesi> liste = [];
        if (Oku()?["PanelBridge"]?["PanelEslesmeleri"] is not JsonObject sozluk)
        {
            return liste;
        }
        // Entries whose serial or IP is blank are skipped while reading.
        foreach ((string seriNo, JsonNode? ipNode) in sozluk)
        {
            string? ip = ipNode?.ToString();
            if (!string.IsNullOrWhiteSpace(seriNo) && !string.IsNullOrWhiteSpace(ip))
            {
                liste.Add(new PanelEslemesi(seriNo, ip));
            }
        }
        // Seri sırasıyla — kaydettikten sonra satır sırası zıplamasın.
        return liste.OrderBy(p => p.SeriNo, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public void TokenYaz(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            // A blank key is refused, so the existing key is never replaced by an empty one.
            throw new ArgumentException("Boş anahtar yazılamaz.", nameof(token));
        }
        Degistir(panelBridge => panelBridge["Token"] = token.Trim());
    }

    public void BulutAdresiYaz(string adres)
        => Degistir(panelBridge => panelBridge["BulutWsUrl"] = adres.Trim());

    public void PanelleriYaz(IEnumerable<PanelEslemesi> paneller)
    {
        Degistir(panelBridge =>
        {
            // The whole mapping is rebuilt, so entries missing from the argument are removed; a
            // repeated serial, in any letter case, keeps its last IP, since the bridge's settings
            // refuse two keys that differ only in case.
            JsonObject sozluk = new(new JsonNodeOptions { PropertyNameCaseInsensitive = true });
            foreach ((string seriNo, string ip) in paneller)
            {
                sozluk[seriNo] = ip;
            }
            panelBridge["PanelEslesmeleri"] = sozluk;
        });
    }

    /// <summary>
    /// Diski okur, değişiklikle üretip yazar. Bozuk dosyada
    /// hiçbir şeyi ezmez (Parse istisna fırlatır, yazıma gelmez).
    /// </summary>
    private void Degistir(Action<JsonObject> islem)
    {
        if (!Bulundu)
        {
            throw new InvalidOperationException("Ayar dosyası bulunamadı.");
        }
        // The file is read again here instead of using any earlier read, so only the one property
        // changes and everything else in the file is kept.
        string icerik = File.ReadAllText(DosyaYolu!);
        JsonNode kok = JsonNode.Parse(icerik) ?? throw new InvalidOperationException("Ayar dosyası okunamadı (boş).");
        // The file must already contain a PanelBridge object; the section is never created.
        if (kok["PanelBridge"] is not JsonObject panelBridge)
        {
            throw new InvalidOperationException("Dosyada \"PanelBridge\" bölümü bulunamadı — dosya bozuk olabilir.");
        }
        islem(panelBridge);
        GuvenliYaz(DosyaYolu!, kok.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Geçici dosyaya yaz → dosyayı değiştir → .bak alınır.
    /// </summary>
    public static void GuvenliYaz(string yol, string icerik)
    {
        string gecici = yol + ".tmp";
        string yedek = yol + ".bak";
        // UTF-8 BOM'suz.
        using (FileStream akim = new(gecici, FileMode.Create, FileAccess.Write, FileShare.None))
        using (StreamWriter yazici = new(akim, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)))
        {
            yazici.Write(icerik);
            yazici.Flush();
            akim.Flush(flushToDisk: true);   // dosya tam disk üstünde olsun
        }
        // The replace swaps in the temporary file and moves the old content to .bak in one step,
        // so a failed write leaves the original in place. It needs the target file to exist
        // already.
        File.Replace(gecici, yol, yedek, ignoreMetadataErrors: true);
    }
}
