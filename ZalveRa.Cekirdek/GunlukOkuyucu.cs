/*
 * Lists the bridge's daily log files from the gunluk folder under the ProgramData folder that
 * KopruAyarlari chooses, and reads their tails for display. Dosyalar turns each kopru-*.log name
 * into a date and sorts the files newest first. Bugun picks one file from that list, and Satirlar
 * reads the end of a file without blocking the bridge while it writes. File system errors are
 * either swallowed or returned as text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace ZalveRa.Cekirdek;

/// <summary>Köprünün bir günlük dosyası (yol, günü, bayt boyu).</summary>
public sealed record GunlukDosyasi(string Yol, DateTime Tarih, long Boyut);

/// <summary>
/// Köprünün günlük dosyalarını okur. Okuyucunun kilidi köprünün
/// yazımını engellemez: dosya paylaşımlı açılır.
/// </summary>
public static class GunlukOkuyucu
{
    /// <summary>
    /// This caps the tail at 524288 bytes, so a 2 MB log is read only from its last 524288 bytes
    /// and its older lines are not returned.
    /// </summary>
    private const int OkunacakSonBayt = 512 * 1024;

    public static string Klasor =>
        Path.Combine(KopruAyarlari.ProgramDataKlasoru, "gunluk");

    /// <summary>Günlük dosyaları, yeniden eskiye.</summary>
    public static List<GunlukDosyasi> Dosyalar()
    {
        List<GunlukDosyasi> liste = [];
        try
        {
            if (!Directory.Exists(Klasor))
            {
                return liste;
            }
            foreach (string yol in Directory.GetFiles(Klasor, "kopru-*.log"))
            {
                string ad = Path.GetFileNameWithoutExtension(yol);  // kopru-2026-05-29
                // The length check rejects names too short to hold a date. The text after the
                // six-character prefix must then parse as a date, or the file is left out.
                if (ad.Length >= "kopru-2026-05-29".Length
                    && DateTime.TryParse(ad["kopru-".Length..], out DateTime tarih))
                {
                    liste.Add(new GunlukDosyasi(yol, tarih, new FileInfo(yol).Length));
                }
            }
        }
        catch
        {
            // dosya silinip tükenmiş olabilir — elimizdekiyle devam
        }
        // Sorting happens after the catch, so files gathered before an error are still returned.
        return liste.OrderByDescending(d => d.Tarih).ToList();
    }

    public static GunlukDosyasi? Bugun()
    {
        List<GunlukDosyasi> dosyalar = Dosyalar();
        // Returns today's file if there is one, else the newest; null only when no log file was
        // found.
        return dosyalar.FirstOrDefault(d => d.Tarih.Date == DateTime.Today) ?? dosyalar.FirstOrDefault();
    }

    /// <summary>
    /// Dosyanın SONUNDAN okur (en fazla <see cref="OkunacakSonBayt"/>).
    /// Paylaşımlı açar: köprü canlı yazarken okuyucu bloklamasın.
    /// </summary>
    public static List<string> Satirlar(string yol, int enFazla = 500, bool yalnizcaSorun = false)
    {
        try
        {
            using FileStream akim = new(yol, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            bool ortadanBasladik = false;
            if (akim.Length > OkunacakSonBayt)
            {
                akim.Seek(-OkunacakSonBayt, SeekOrigin.End);
                ortadanBasladik = true;
            }
            using StreamReader okuyucu = new(akim, Encoding.UTF8);
            // The seek lands inside a line, possibly inside a multi-byte character, so that first
            // fragment is dropped.
            if (ortadanBasladik)
            {
                okuyucu.ReadLine();   // yarım kalmış ilk satır
            }
            List<string> tumu = [];
            string? satir;
            while ((satir = okuyucu.ReadLine()) is not null)
            {
                if (satir.Length == 0)
                {
                    continue;
                }
                if (yalnizcaSorun && !SorunSatiriMi(satir))
                {
                    continue;
                }
                tumu.Add(satir);
            }
            // Keeps the newest lines: with 800 matches and enFazla 500, GetRange(300, 500) returns
            // the last 500.
            return tumu.Count <= enFazla ? tumu : tumu.GetRange(tumu.Count - enFazla, enFazla);
        }
        catch (Exception ex)
        {
            return [$"Günlük okunamadı: {ex.Message}"];
        }
    }

    /// <summary>
    /// "Sorun var mı?" rozeti için ciddi olanlar — denetimdeki
    /// [UYARI]/[HATA]/[KRİTİK] kalıpları ve hatalarındaki girintili
    /// iç hata satırları.
    /// </summary>
    private static bool SorunSatiriMi(string satir)
        => satir.Contains("[UYARI]", StringComparison.Ordinal)
        || satir.Contains("[HATA]", StringComparison.Ordinal)
        || satir.Contains("[KRİTİK]", StringComparison.Ordinal)
        || satir.StartsWith("    ", StringComparison.Ordinal);

    public static void KlasoruAc()
    {
        try
        {
            Directory.CreateDirectory(Klasor);
            Process.Start(new ProcessStartInfo { FileName = Klasor, UseShellExecute = true });
        }
        catch
        {
        }
    }
}
