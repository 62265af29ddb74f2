using System.Net.Sockets;

namespace BradaDex;

/// <summary>
/// Panele ham TCP bağlantısı üzerinden komut gönderir ve aynı bağlantı üzerinden yanıt alır.
/// </summary>
public class PanelDirectClient
{
    public const int VarsayilanPort = 9780;

    /// <summary>
    /// Geçici bağlantı hatalarında toplam deneme sayısı.
    /// </summary>
    private const int EnFazlaDeneme = 3;
    private const int DenemelerArasiMs = 120;

    private const int ParcaBeklemeMs = 150; // Parça gelmediğinde toplamayı bitirme süresi
    private const int MaksYanitBoyutu = 4096;

    /// <summary>
    /// Komutu panele gönderir ve yanıt byte'larını döner.
    /// Geçici bağlantı hatalarında (G/Ç, zaman aşımı, soket) artan beklemeyle yeniden dener.
    /// iptalToken: dışarıdan (ör. köprü kapatılınca) gelen iptal — tüm beklemeler buna
    /// karşı iptal edilebilir.
    /// </summary>
    public async Task<byte[]> KomutGonderVeYanitAlAsync(
        string panelIp,
        byte[] komut,
        int port = VarsayilanPort,
        TimeSpan? zamanAsimi = null,
        CancellationToken iptalToken = default)
    {
        Exception? sonHata = null;
        // Three attempts with waits of 120 ms then 240 ms. A failure on the last attempt, or any
        // non-transient exception, escapes the filter and propagates as is.
        for (var deneme = 1; deneme <= EnFazlaDeneme; deneme++)
        {
            iptalToken.ThrowIfCancellationRequested();
            try
            {
                return await TekDenemeAsync(panelIp, komut, port, zamanAsimi, iptalToken);
            }
            catch (Exception ex) when (GecerliBirTekrarMi(ex) && deneme < EnFazlaDeneme)
            {
                sonHata = ex;
                await Task.Delay(DenemelerArasiMs * deneme, iptalToken);
            }
        }
        throw sonHata ?? new IOException($"Panel ({panelIp}:{port}) yanıt vermedi.");
    }

    private static bool GecerliBirTekrarMi(Exception ex) => ex
        is IOException            // geçici G/Ç hatası
            or TimeoutException   // zaman aşımı
            or SocketException;   // soket hatası (ör. bağlantı reddedildi)

    private async Task<byte[]> TekDenemeAsync(
        string panelIp,
        byte[] komut,
        int port,
        TimeSpan? zamanAsimi,
        CancellationToken iptalToken)
    {
        // Bağlan + gönder + yanıtı topla zamanı toplam olarak üst sınırlansın.
        using var zamanAsimiKaynagi = CancellationTokenSource.CreateLinkedTokenSource(iptalToken);
        // Each attempt has its own budget, 5 s by default. The worst case is about 3 × 5 s + 0.36
        // s ≈ 15.4 s.
        zamanAsimiKaynagi.CancelAfter(zamanAsimi ?? TimeSpan.FromSeconds(5));
        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync(panelIp, port, zamanAsimiKaynagi.Token);

            using var stream = client.GetStream();
            await stream.WriteAsync(komut, zamanAsimiKaynagi.Token);
            return await YanitiTopla(stream, panelIp, port, zamanAsimiKaynagi.Token);
        }
        catch (OperationCanceledException) when (!iptalToken.IsCancellationRequested)
        {
            throw new TimeoutException($"Panel ({panelIp}:{port}) zaman aşımına uğradı.");
        }
    }

    /// <summary>
    /// Yanıtı toplar: başlıktaki uzunluk biliniyorsa o kadar bayt okunur; bilinmiyorsa
    /// ParcaBeklemeMs içinde yeni parça gelmeyene kadar (en çok MaksYanitBoyutu) okunur.
    /// </summary>
    private static async Task<byte[]> YanitiTopla(
        NetworkStream stream,
        string panelIp,
        int port,
        CancellationToken ct)
    {
        var arabellek = new byte[256];
        using var toplam = new MemoryStream();

        var r = await stream.ReadAsync(arabellek.AsMemory(), ct);
        if (r <= 0)
            throw new IOException($"Panel ({panelIp}:{port}) bağlantıyı yanıtsız kapattı.");
        toplam.Write(arabellek, 0, r);

        // Uzunluk biliniyorsa tam o kadarını oku, parça beklemesine gerek yok.
        var beklenen = BeklenenUzunluk(toplam);
        if (beklenen > 0)
        {
            // A read can overshoot beklenen; all bytes read are returned. An early close returns a
            // shorter packet.
            while (toplam.Length < beklenen)
            {
                r = await stream.ReadAsync(arabellek.AsMemory(), ct);
                if (r <= 0) break;
                toplam.Write(arabellek, 0, r);
            }
            return toplam.ToArray();
        }

        // Uzunluk bilinmiyor: parça gelmeyene kadar topla.
        while (toplam.Length < MaksYanitBoyutu)
        {
            using var parcaKaynagi = CancellationTokenSource.CreateLinkedTokenSource(ct);
            parcaKaynagi.CancelAfter(ParcaBeklemeMs);
            try
            {
                r = await stream.ReadAsync(arabellek.AsMemory(), parcaKaynagi.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                break; // Parça gelmedi — topladığımız yetiyor.
            }
            if (r <= 0) break;
            toplam.Write(arabellek, 0, r);
        }

        return toplam.ToArray();
    }

    /// <summary>
    /// Başlık tanınırsa paketin toplam uzunluğunu, aksi halde 0 döner.
    /// </summary>
    private static int BeklenenUzunluk(MemoryStream toplam)
    {
        // Four header bytes plus the length byte at index 5 need at least 6 bytes.
        if (toplam.Length < 6) return 0;
        // GetBuffer avoids a copy. Only indices below Length are read.
        var tampon = toplam.GetBuffer();
        // Başlık 55 55 CC CC; 6. bayt tüm paketin uzunluğu.
        if (tampon[0] != 0x55 || tampon[1] != 0x55 || tampon[2] != 0xCC || tampon[3] != 0xCC) return 0;
        // The length fits in one byte, so at most 255. Values under 6, shorter than the header
        // itself, are treated as unknown.
        int len = tampon[5];
        return len is >= 6 and <= MaksYanitBoyutu ? len : 0;
    }
}
