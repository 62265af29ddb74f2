using System.Text;
using Microsoft.Extensions.Logging;

namespace BradaDex;

/// <summary>
/// Günlüğü dosyaya yazan <see cref="ILoggerProvider"/>. Köprü pencesiz bir Windows
/// Hizmeti olarak çalıştığında konsol çıktısı görünmediğinden günlük günlere ayrılmış
/// dosyalara yazılır.
/// </summary>
public sealed class DosyaGunlukcuSaglayici : ILoggerProvider
{
    private readonly string _klasor;
    private readonly LogLevel _enDusukSeviye;
    private readonly object _kilit = new();

    /// <summary>Bu kadar gün önceki günlük dosyaları silinir — disk dolmasını önler.</summary>
    private const int SaklanacakGunSayisi = 14;

    /// <summary>Tek bir günlük dosyasının üst sınırı — diski doldurma önlemi.</summary>
    private const long MaksDosyaBoyutu = 20 * 1024 * 1024;

    public DosyaGunlukcuSaglayici(string klasor, LogLevel enDusukSeviye = LogLevel.Information)
    {
        _klasor = klasor;
        _enDusukSeviye = enDusukSeviye;
    }

    public ILogger CreateLogger(string categoryName) => new DosyaGunlukcu(this, categoryName);

    /// <summary>Kapatılacak ayrık bir kaynak yok.</summary>
    public void Dispose() { }

    private string GunlukDosyaYolu(DateTime yerelZaman)
        => Path.Combine(_klasor, $"kopru-{yerelZaman:yyyy-MM-dd}.log");

    internal bool Yazilsin(LogLevel seviye)
        => seviye >= _enDusukSeviye && seviye != LogLevel.None;

    /// <summary>
    /// One lock serializes cleanup, the size check and the append for every logger of this
    /// provider. Any I/O failure loses only this line.
    /// </summary>
    internal void Yaz(string satir)
    {
        try
        {
            lock (_kilit)
            {
                Directory.CreateDirectory(_klasor);
                // Read once so the cleanup and the file name use the same day across midnight.
                var simdi = DateTime.Now;
                EskileriTemizle(simdi);
                var yol = GunlukDosyaYolu(simdi);
                var fi = new FileInfo(yol);
                // Checked before appending, so a file can pass 20 MiB by at most one line. After
                // that, lines are dropped until the next day's file starts.
                if (fi.Exists && fi.Length > MaksDosyaBoyutu)
                    return; // Aynı gün çok yoğun yazıp, disk doldurmadan sessizce durur.
                File.AppendAllText(yol, satir + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch
        {
            // Günlükleme kendi başına olay nedeni olmasın — en kötü ihtimalle yazılmaz.
        }
    }

    private string _sonTemizlenenGun = "";

    private void EskileriTemizle(DateTime simdi)
    {
        var gun = simdi.ToString("yyyy-MM-dd");
        // _sonTemizlenenGun is only touched under _kilit.
        if (_sonTemizlenenGun == gun) return; // Günde bir kez yeterli, her satırda dizin taraması yapma.
        // Set before the scan, so a failing scan is not repeated until the next day.
        _sonTemizlenenGun = gun;
        try
        {
            // A file dated exactly 14 days ago is kept; one dated 15 days ago is deleted.
            var esik = simdi.Date.AddDays(-SaklanacakGunSayisi);
            foreach (var yol in Directory.GetFiles(_klasor, "kopru-*.log"))
            {
                var ad = Path.GetFileNameWithoutExtension(yol); // kopru-2026-07-16
                // ad[6..] skips "kopru-", and 16 is 6 plus 10 date characters. Files whose date
                // does not parse are never deleted.
                if (ad.Length >= 16 && DateTime.TryParse(ad[6..], out var tarih) && tarih.Date < esik)
                    File.Delete(yol);
            }
        }
        catch
        {
        }
    }
}

internal sealed class DosyaGunlukcu : ILogger
{
    private readonly DosyaGunlukcuSaglayici _saglayici;
    private readonly string _kisaKategori;

    public DosyaGunlukcu(DosyaGunlukcuSaglayici saglayici, string kategori)
    {
        _saglayici = saglayici;
        // Keeps only the last dotted segment: "BradaDex.CloudConnectionService" becomes
        // "CloudConnectionService".
        _kisaKategori = kategori.Contains('.')
            ? kategori[(kategori.LastIndexOf('.') + 1)..]
            : kategori;
    }

    /// <summary>
    /// Scopes are not recorded.
    /// </summary>
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    public bool IsEnabled(LogLevel logLevel) => _saglayici.Yazilsin(logLevel);

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state,
                            Exception? exception, Func<TState, Exception?, string> formatter)
    {
        if (!IsEnabled(logLevel)) return;
        var mesaj = formatter(state, exception);
        if (string.IsNullOrEmpty(mesaj) && exception == null) return;

        var satir = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{Etiket(logLevel)}] {_kisaKategori}: {mesaj}";
        if (exception != null)
            satir += Environment.NewLine + "    " + exception.GetType().Name + ": " + exception.Message;

        _saglayici.Yaz(satir);
    }

    private static string Etiket(LogLevel seviye) => seviye switch
    {
        LogLevel.Trace => "izle",
        LogLevel.Debug => "aykl",
        LogLevel.Information => "bilgi",
        LogLevel.Warning => "UYARI",
        LogLevel.Error => "HATA",
        LogLevel.Critical => "KRİTİK",
        _ => "?"
    };
}
