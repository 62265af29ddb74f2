// STAND-IN: the cloud server that commands the bridge, which is not on this machine. A WebSocket
// server on 127.0.0.1 that answers kimlik against the one token it accepts, sends panelKomut
// messages to the connected bridge and hands on every message it gets; nothing more of the cloud.
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SahteBulut;

public sealed class SahteBulutSunucusu(int port, string kabulEdilenToken, Action<string> yaz)
{
    private readonly SemaphoreSlim _gonderKilidi = new(1, 1);
    private WebSocket? _kopru;
    private int _istekSayaci;
    private static readonly JsonSerializerOptions Okunur = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public async Task CalistirAsync(CancellationToken ct)
    {
        using var dinleyici = new HttpListener();
        dinleyici.Prefixes.Add($"http://127.0.0.1:{port}/");
        dinleyici.Start();
        using var kayit = ct.Register(dinleyici.Stop);
        while (!ct.IsCancellationRequested)
        {
            var baglam = await dinleyici.GetContextAsync();
            if (!baglam.Request.IsWebSocketRequest)
            {
                baglam.Response.StatusCode = 400;
                baglam.Response.Close();
                continue;
            }
            _kopru = (await baglam.AcceptWebSocketAsync(null)).WebSocket;
            yaz("köprü bağlandı");
            _ = DinleAsync(_kopru, ct);
        }
    }

    /// <summary>Bağlı köprüye panelKomut gönderir; istekId'yi döner.</summary>
    public async Task<int> KomutGonderAsync(string panelSeriNo, string komutHex)
    {
        if (_kopru is not { State: WebSocketState.Open } ws)
            throw new InvalidOperationException("Bağlı köprü yok.");
        var istekId = Interlocked.Increment(ref _istekSayaci);
        await GonderAsync(ws, new JsonObject { ["cmd"] = "panelKomut", ["istekId"] = istekId, ["panelSeriNo"] = panelSeriNo, ["komutHex"] = komutHex });
        return istekId;
    }

    private async Task DinleAsync(WebSocket ws, CancellationToken ct)
    {
        var tampon = new byte[8192];
        try
        {
            while (ws.State == WebSocketState.Open)
            {
                using var ms = new MemoryStream();
                WebSocketReceiveResult sonuc;
                do
                {
                    sonuc = await ws.ReceiveAsync(new ArraySegment<byte>(tampon), ct);
                    ms.Write(tampon, 0, sonuc.Count);
                } while (!sonuc.EndOfMessage);
                if (sonuc.MessageType == WebSocketMessageType.Close) break;

                var mesaj = JsonNode.Parse(ms.ToArray());
                yaz(mesaj?.ToJsonString(Okunur) ?? "null");
                if (mesaj?["cmd"]?.ToString() != "kimlik") continue;
                var basarili = mesaj["token"]?.ToString() == kabulEdilenToken;
                var yanit = new JsonObject { ["cmd"] = "kimlikSonuc", ["basarili"] = basarili };
                if (!basarili) yanit["mesaj"] = "Token tanınmadı.";
                await GonderAsync(ws, yanit);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or JsonException) { }
        yaz("köprü bağlantısı kapandı");
    }

    private async Task GonderAsync(WebSocket ws, JsonObject mesaj)
    {
        await _gonderKilidi.WaitAsync();
        try
        {
            await ws.SendAsync(Encoding.UTF8.GetBytes(mesaj.ToJsonString()), WebSocketMessageType.Text, true, default);
        }
        finally
        {
            _gonderKilidi.Release();
        }
    }
}
