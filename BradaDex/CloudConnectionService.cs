/*
 * Keeps a WebSocket connection to the cloud open, authenticates with a token, and answers each
 * authenticated panelKomut request by sending its hex-decoded bytes to a panel and returning a
 * panelKomutSonuc reply matched by istekId. BaglanVeDinleAsync runs the reconnect loop and a
 * handshake watchdog, and hands each connection to DinleAsync. DinleAsync sets the two flags the
 * loop and the watchdog read, and starts command tasks without awaiting them. All outgoing
 * messages pass through one semaphore, and panel round-trip times are summed under a separate
 * lock.
 */
using System.Diagnostics;
using System.Net.WebSockets;
using Microsoft.Extensions.Logging;
using VelneTor.PanelProtokol;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BradaDex;

/// <summary>
/// Buluta WebSocket ile kalıcı bağlan; gelen panelKomut isteklerini panele ilet, yanıtı geri gönder.
/// Herhangi bir bağlantı kesilirse 5 sn sonra otomatik yeniden bağlanır.
/// </summary>
public class CloudConnectionService
{
    private readonly ILogger<CloudConnectionService> _logger;
    private readonly PanelDirectClient _panelClient;
    /// <summary>
    /// Maps a panel serial number to an IP; a null result makes the request fail with an error
    /// reply.
    /// </summary>
    private readonly IPanelAdresCozucu _adresCozucu;

    public CloudConnectionService(
        ILogger<CloudConnectionService> logger,
        PanelDirectClient panelClient,
        IPanelAdresCozucu adresCozucu)
    {
        _logger = logger;
        _panelClient = panelClient;
        _adresCozucu = adresCozucu;
    }

    // Aynı ws'e eşzamanlı SendAsync desteklenmez — tüm gönderimleri kilitle.
    private readonly SemaphoreSlim _gonderKilidi = new(1, 1);

    // Buluttan gelen komut hex'i için üst sınır; bundan uzun komut reddedilir.
    private const int MaksKomutHexUzunlugu = 512;

    /// <summary>
    /// Set only by a kimlikSonuc reply and never reset on reconnect, so after a rejection every
    /// retry waits five minutes until a later reply succeeds.
    /// </summary>
    private bool _tokenReddedildi;
    /// <summary>
    /// Written by the listener and read by the watchdog task on another thread; it also blocks
    /// panelKomut until the cloud accepts the token.
    /// </summary>
    private bool _kimlikDogrulandi;

    private static readonly TimeSpan YenidenDenemeAraligi = TimeSpan.FromSeconds(5);

    /// <summary>Bulut token'ı reddederken kullanılan (daha uzun) bekleme aralığı.</summary>
    private static readonly TimeSpan TokenReddedildiAraligi = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Bağlantı kurulmaya başladıktan sonra kimlik onayı bu süre içinde gelmezse
    /// bağlantı düşürülüp yeniden kurulur.
    /// </summary>
    private static readonly TimeSpan ElSikismaZamanAsimi = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Boşta kalan bağlantının ara ağ cihazlarınca (NAT/güvenlik duvarı) bırakılmaması için
    /// canlılık kontrolü aralığı ve yanıt bekleme süresi.
    /// </summary>
    private static readonly TimeSpan CanlilikAraligi = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan CanlilikZamanAsimi = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Returns at once when the address is rejected, otherwise keeps reconnecting; cancellation
    /// during the wait or connect ends it with an OperationCanceledException, not a normal return.
    /// </summary>
    public async Task BaglanVeDinleAsync(
        string bulutWsUrl,
        string token,
        CancellationToken ct)
    {
        // Bağlantı adresi güvenli (şifreli) değilse hiç bağlanma.
        if (!KopruAyarKurallari.BulutAdresiGuvenliMi(bulutWsUrl, out var adresHatasi))
        {
            _logger.LogCritical(
                "Bulut adresi güvenli değil, bağlantı KURULMAYACAK: {Hata} (adres: {Url}). " +
                "appsettings.json'daki PanelBridge:BulutWsUrl alanını 'wss://' ile düzeltin.",
                adresHatasi, bulutWsUrl);
            // A bad address is a configuration error that retrying cannot cure, so the loop never
            // starts.
            return;
        }

        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Cleared so the previous connection's successful authentication cannot open the
                // gate or satisfy the watchdog.
                _kimlikDogrulandi = false;
                // A new socket is needed each round because a ClientWebSocket cannot connect a
                // second time.
                using var ws = new ClientWebSocket();

                ws.Options.KeepAliveInterval = CanlilikAraligi;
                ws.Options.KeepAliveTimeout = CanlilikZamanAsimi;

                // Kimlik onayı ElSikismaZamanAsimi içinde gelmezse soket kapatılır
                // (ConnectAsync'in kendisi takılı kalsa bile).
                using var elSikismaGozcusu = new CancellationTokenSource();
                // Runs without being awaited. If 20 seconds pass without a successful kimlikSonuc,
                // Abort makes the pending connect or receive throw, the catch logs it, and the
                // loop retries.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await Task.Delay(ElSikismaZamanAsimi, elSikismaGozcusu.Token);
                        // A failed kimlikSonuc also leaves this false, so a rejected connection is
                        // aborted here after 20 seconds and then waits five minutes.
                        if (!_kimlikDogrulandi)
                        {
                            _logger.LogWarning(
                                "Bulut el sıkışması {Saniye} sn içinde tamamlanmadı (kimlik onayı gelmedi) — bağlantı " +
                                "sunucuya gerçekte ulaşmıyor olabilir; araya giren vekil sunucu el sıkışmayı kendi " +
                                "yanıtlamış olabilir. Bağlantı atılıp yeniden kurulacak.",
                                ElSikismaZamanAsimi.TotalSeconds);
                            ws.Abort();
                        }
                    }
                    catch (OperationCanceledException) { }
                });

                try
                {
                    await ws.ConnectAsync(new Uri(bulutWsUrl), ct);
                    _logger.LogInformation("Buluta bağlanıldı: {Url}", bulutWsUrl);

                    // Kimlik doğrulama gönder
                    await GonderAsync(ws, new { cmd = "kimlik", token = token, surum = Surum }, ct);

                    // Returns when a close frame arrives or the socket leaves Open; receive or
                    // parse errors surface in the catch below.
                    await DinleAsync(ws, ct);
                }
                finally
                {
                    // Stops the watchdog before the socket is disposed, so it cannot abort or warn
                    // about a connection that has already ended.
                    elSikismaGozcusu.Cancel();
                }
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // Only failures that are not cancellations are logged; once ct is cancelled the
                // exception leaves the method.
                _logger.LogWarning(ex, "Bulut bağlantısı koptu/kurulamadı, tekrar denenecek.");
            }

            // Breaking here keeps Task.Delay from throwing on an already cancelled token.
            if (ct.IsCancellationRequested) break;
            if (_tokenReddedildi)
            {
                _logger.LogCritical(
                    "Köprü ÇALIŞMIYOR: sunucu token'ı reddediyor. School panelinden yeni bir " +
                    "token üretip KöprüAyarlayıcı ile kaydedin. {Dakika} dk sonra tekrar denenecek.",
                    TokenReddedildiAraligi.TotalMinutes);
            }
            // For example, a rejected token gives a five-minute pause; any other drop gives five
            // seconds.
            await Task.Delay(_tokenReddedildi ? TokenReddedildiAraligi : YenidenDenemeAraligi, ct);
        }
    }

    /// <summary>
    /// Çalışan köprünün derleme sürümü; kimlik mesajıyla buluta bildirilir.
    /// </summary>
    public static string Surum =>
        typeof(CloudConnectionService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// Adds one successful round trip to the current window. Each 100th call logs a summary and
    /// resets the window; for example, 100 calls totalling 25000 ms log an average of 250 ms.
    /// </summary>
    private void PanelSuresiniKaydet(long panelMs, string panelSeriNo)
    {
        if (panelMs >= YavasKomutEsigiMs)
        {
            _logger.LogWarning(
                "Panel YAVAŞ yanıtladı: {Ms} ms (SN={SeriNo}).", panelMs, panelSeriNo);
        }

        int sayi;
        long toplam, enYavas;
        lock (_olcumKilidi)
        {
            _olculenKomut++;
            _toplamPanelMs += panelMs;
            if (panelMs > _enYavasPanelMs) _enYavasPanelMs = panelMs;

            // Returning inside the lock releases it; only the call that completes a window goes
            // on.
            if (_olculenKomut % OzetAraligi != 0) return;

            sayi = _olculenKomut;
            toplam = _toplamPanelMs;
            enYavas = _enYavasPanelMs;
            // Reset inside the lock so concurrent commands count toward the next window and are
            // not lost.
            _olculenKomut = 0;
            _toplamPanelMs = 0;
            _enYavasPanelMs = 0;
        }

        // Logged outside the lock; sayi is always 100 here, so the division never sees zero.
        _logger.LogInformation(
            "Panel ölçümü (son {Sayi} komut): ortalama {Ortalama:0} ms, en yavaş {EnYavas} ms. SN={SeriNo}",
            sayi, (double)toplam / sayi, enYavas, panelSeriNo);
    }

    private async Task DinleAsync(ClientWebSocket ws, CancellationToken ct)
    {
        // Fragment'lara bölünmüş UTF-8 çok baytlı karakterleri (ı, ö, ş, Türkçe harfler)
        // bozmamak için bayt tamponları mesaj boyunca birleştirilip sonra çözülür.
        var buffer = new byte[8192];

        while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            // One stream per message collects all of its fragments before decoding.
            using var ms = new MemoryStream();
            WebSocketReceiveResult res;
            do
            {
                res = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                // A close frame returns to the outer loop, which waits and then reconnects.
                if (res.MessageType == WebSocketMessageType.Close)
                    return;
                ms.Write(buffer, 0, res.Count);
            } while (!res.EndOfMessage);

            var json = Encoding.UTF8.GetString(ms.ToArray());
            if (string.IsNullOrWhiteSpace(json)) continue;

            // Malformed JSON throws here, ends the connection and leads to a reconnect.
            var msg = JsonNode.Parse(json);
            if (msg == null) continue;

            // A missing cmd becomes an empty string, and unknown commands fall through and are
            // ignored.
            var cmd = msg["cmd"]?.ToString() ?? "";

            if (cmd == "kimlikSonuc")
            {
                // Only a JSON boolean true counts as success; a missing field or the string "true"
                // counts as rejection.
                var basarili = msg["basarili"] is JsonValue v
                               && v.TryGetValue<bool>(out var b) && b;
                _kimlikDogrulandi = basarili;
                _tokenReddedildi = !basarili;
                if (basarili)
                    _logger.LogInformation("Bulut kimlik doğrulaması BAŞARILI.");
                else
                    _logger.LogError("Bulut kimlik doğrulaması BAŞARISIZ: {Mesaj}", msg["mesaj"]?.ToString());
                continue;
            }

            if (cmd == "panelKomut")
            {
                if (!_kimlikDogrulandi)
                {
                    _logger.LogWarning("Kimlik doğrulanmadan panelKomut geldi — yok sayıldı.");
                    continue;
                }
                // Okumayı durdurma: komutları eşzamanlı işle.
                _ = PanelKomutunuIsleAsync(ws, msg, ct);
            }
        }
    }

    private async Task PanelKomutunuIsleAsync(
        ClientWebSocket ws, JsonNode istek, CancellationToken ct)
    {
        if (ws.State != WebSocketState.Open) return;

        // Missing fields become empty strings; an empty serial number fails the lookup below.
        var istekId      = istek["istekId"]?.ToString()      ?? "";
        var panelSeriNo  = istek["panelSeriNo"]?.ToString()  ?? "";
        var komutHex     = istek["komutHex"]?.ToString()     ?? "";

        var panelIp = _adresCozucu.IpCoz(panelSeriNo);
        if (panelIp == null)
        {
            _logger.LogWarning(
                "Panel eşlemesi bulunamadı: {SeriNo} — appsettings PanelBridge:PanelEslesmeleri'ne eklenmeli.",
                panelSeriNo);
            // The state is checked before each send because the socket may have closed while this
            // task ran.
            if (ws.State == WebSocketState.Open)
                await GonderAsync(ws, new
                {
                    cmd     = "panelKomutSonuc",
                    istekId = istekId,
                    basarili = false,
                    hata    = $"'{panelSeriNo}' için bu köprüde IP eşlemesi tanımlı değil."
                }, ct);
            return;
        }

        try
        {
            // A limit of 512 hex characters caps a command at 256 bytes; the exception becomes an
            // error reply in the catch.
            if (komutHex.Length > MaksKomutHexUzunlugu)
                throw new ArgumentException($"Komut çok uzun ({komutHex.Length} karakter, üst sınır {MaksKomutHexUzunlugu}).");

            // An odd length or a non-hex character throws FormatException, and its message is sent
            // back as hata.
            var byteKomut = Convert.FromHexString(komutHex);
            var panelSuresi = Stopwatch.StartNew();
            var byteYanit = await _panelClient.KomutGonderVeYanitAlAsync(panelIp, byteKomut, iptalToken: ct);
            panelSuresi.Stop();
            // Only successful round trips are timed; failed or retried-out commands never enter
            // the averages.
            PanelSuresiniKaydet(panelSuresi.ElapsedMilliseconds, panelSeriNo);

            if (ws.State == WebSocketState.Open)
                await GonderAsync(ws, new
                {
                    cmd      = "panelKomutSonuc",
                    istekId  = istekId,
                    basarili = true,
                    yanitHex = Convert.ToHexString(byteYanit)
                }, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Panel komutu başarısız: {SeriNo} ({PanelIp})", panelSeriNo, panelIp);
            if (ws.State == WebSocketState.Open)
                await GonderAsync(ws, new
                {
                    cmd      = "panelKomutSonuc",
                    istekId  = istekId,
                    basarili = false,
                    hata     = ex.Message
                }, ct);
        }
    }

    /// <summary>
    /// Serializes the anonymous object with default options and sends it as one complete text
    /// frame. The semaphore allows one SendAsync at a time, even while several command tasks reply.
    /// </summary>
    private async Task GonderAsync(ClientWebSocket ws, object mesaj, CancellationToken ct)
    {
        // A cancelled wait throws before the slot is taken, so the try starts only after a
        // successful acquire.
        await _gonderKilidi.WaitAsync(ct);
        try
        {
            var json = JsonSerializer.Serialize(mesaj);
            var bytes = Encoding.UTF8.GetBytes(json);
            await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct);
        }
        finally
        {
            // Released in finally so a failed send does not block every later reply.
            _gonderKilidi.Release();
        }
    }

    // ─── Panel yanıt süresi ölçümü ──────────────────────────────────────

    /// <summary>Bu kadar ölçülen komutta bir özet günlüğe yazılır.</summary>
    private const int OzetAraligi = 100;

    /// <summary>Bu süreyi aşan panel yanıtı uyarı olarak günlüğe yazılır.</summary>
    private const long YavasKomutEsigiMs = 1000;

    /// <summary>
    /// Guards the three window counters below, which concurrent command tasks update.
    /// </summary>
    private readonly object _olcumKilidi = new();
    private int _olculenKomut;
    private long _toplamPanelMs;
    private long _enYavasPanelMs;
}
