/*
 * Runs the bridge's startup sequence as a hosted background service. It first scans the LAN for
 * panels, logs each one and warns about a missing gateway. It then compares the configured
 * serial-to-IP mappings against the scan. Next it optionally sends one device-info request to a
 * configured test IP. Finally it hands control to the cloud connection until shutdown, or idles if
 * the connection is not configured. Scan and test errors are logged and swallowed, so a failure in
 * one step never stops the later steps.
 */
using Microsoft.Extensions.Configuration;
using VelneTor.PanelProtokol;

namespace BradaDex
{
    public interface IPanelAdresCozucu
    {
        /// <summary>
        /// The nullable return lets an implementation report that it knows no IP for the given
        /// serial number.
        /// </summary>
        string? IpCoz(string panelSeriNo);
    }

    public class Worker : BackgroundService
    {
        private readonly ILogger<Worker> _logger;
        private readonly IConfiguration _config;
        private readonly PanelDirectClient _panelClient;
        private readonly PanelDiscoveryService _discoveryService;
        private readonly CloudConnectionService _cloudConnection;

        public Worker(ILogger<Worker> logger, IConfiguration config, PanelDirectClient panelClient, PanelDiscoveryService discoveryService, CloudConnectionService cloudConnection)
        {
            _logger = logger;
            _config = config;
            _panelClient = panelClient;
            _discoveryService = discoveryService;
            _cloudConnection = cloudConnection;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // The discovery step catches its own exceptions, so the test and cloud steps still run
            // after a failed scan.
            await KesfetVeLogAsync(stoppingToken);

            var testPanelIp = _config["PanelBridge:TestPanelIp"];
            if (string.IsNullOrWhiteSpace(testPanelIp))
                _logger.LogInformation("PanelBridge:TestPanelIp ayarlı değil, 9780 kanıt testi atlanıyor.");
            else
                await KanitTestiCalistirAsync(testPanelIp, stoppingToken);

            // Bulut bağlantısı ayarlıysa WebSocket üzerinden komut dinlemeye geçer
            // ve bu blok kalıcı olarak orada çalışır; ayarlı değilse yalnız keşif/test
            // aşaması çalışıp servis beklemede kalır.
            var wsUrl = _config["PanelBridge:BulutWsUrl"];
            var token = _config["PanelBridge:Token"];
            // Both values must be non-blank; if either is missing the bridge makes no cloud
            // connection.
            if (string.IsNullOrWhiteSpace(wsUrl) || string.IsNullOrWhiteSpace(token))
            {
                _logger.LogWarning("PanelBridge:BulutWsUrl / Token ayarlı değil — bulut bağlantısı kurulmuyor, köprü boşta bekliyor.");
                // This wait ends only by cancellation when the host stops, so the service stays
                // alive instead of completing.
                await Task.Delay(Timeout.Infinite, stoppingToken);
                return;
            }

            await _cloudConnection.BaglanVeDinleAsync(wsUrl, token, stoppingToken);
        }

        private async Task KesfetVeLogAsync(CancellationToken ct)
        {
            _logger.LogInformation("UDP Discover2 (port {Port}) ile yerel ağ taranıyor...", PanelDiscoveryService.Port);
            try
            {
                // This uses the scan's default listening window, and the linked stopping token can
                // end the scan early.
                var bulunanlar = await _discoveryService.KesfetAsync(iptalToken: ct);
                if (bulunanlar.Count == 0)
                    _logger.LogInformation("Discover2 taramasında panel bulunamadı.");
                else
                    foreach (var panel in bulunanlar)
                    {
                        _logger.LogInformation("Panel bulundu: {Ip} ({Ad}, MAC {Mac}) — maske {Maske}, ağ geçidi {Gateway}",
                            panel.IpAdresi, panel.NetBiosAdi, panel.MacAddress, panel.SubnetMask, panel.Gateway);
                        if (AgGecidiEksikMi(panel.Gateway))
                            _logger.LogWarning("Panel {Ip} için AĞ GEÇİDİ TANIMSIZ ({Gateway}). Panel yerel ağın dışına çıkamaz — kart okutma logları sunucuya ULAŞMAZ. Panelin ağ ayarına modemin IP'sini ağ geçidi olarak yaz.",
                                panel.IpAdresi, panel.Gateway);
                    }

                // The mapping check runs only when the scan itself did not throw, because it needs
                // the scan results.
                EslesmeleriDogrula(bulunanlar);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Discover2 taraması başarısız.");
            }
        }

        private static bool AgGecidiEksikMi(string gateway)
        {
            // The value is trimmed before the comparison, so padded text still matches the
            // all-zero address.
            return string.IsNullOrWhiteSpace(gateway) || gateway.Trim() == "0.0.0.0";
        }

        // Panelin IP'si değişmişse eşleme tablosundaki IP ağda görünmeyebilir ve
        // panel komutları o IP'ye boşuna gider. Bu kontrol eşlemeyi Discover2
        // sonuçlarıyla karşılaştırıp ağda görünmeyen bir panel varsa ŞÜPHELİ olarak loglar.
        private void EslesmeleriDogrula(IReadOnlyCollection<PanelDiscoverBilgisi> bulunanlar)
        {
            // Each child key is treated as a serial number and its value as an IP. A missing
            // section yields no children.
            var eslesmeler = _config.GetSection("PanelBridge:PanelEslesmeleri").GetChildren().ToList();
            if (eslesmeler.Count == 0)
            {
                _logger.LogWarning("PanelBridge:PanelEslesmeleri boş — bulut komutları hiçbir panele yönlendirilemez. Her panel için \"SeriNumarasi\": \"IP\" satırı eklenmeli.");
                return;
            }
            // With nothing found, the method returns quietly, so an empty scan does not mark every
            // mapping as suspicious.
            if (bulunanlar.Count == 0)
                return;

            var ipKumesi = new HashSet<string>(bulunanlar.Select(b => b.IpAdresi), StringComparer.OrdinalIgnoreCase);
            foreach (var eslesme in eslesmeler)
            {
                var seriNo = eslesme.Key;
                var ip = eslesme.Value;
                // Entries with a blank IP are skipped without any log line.
                if (string.IsNullOrWhiteSpace(ip)) continue;

                if (ipKumesi.Contains(ip))
                    _logger.LogInformation("Eşleme doğrulandı: {SeriNo} → {Ip} (panel ağda görünüyor).", seriNo, ip);
                else
                    _logger.LogWarning("Eşleme ŞÜPHELİ: {SeriNo} → {Ip} adresinde panel görünmüyor. Panelin IP'si değişmiş olabilir (ağda bulunanlar: {Bulunanlar}). Komutlar bu panele ulaşmayacaktır — appsettings.json'daki PanelBridge:PanelEslesmeleri güncellenmeli.",
                        seriNo, ip, string.Join(", ", ipKumesi));
            }
        }

        private async Task KanitTestiCalistirAsync(string panelIp, CancellationToken ct)
        {
            _logger.LogInformation("Kanıt testi: {PanelIp}:{Port} adresine bağlanılıyor...", panelIp, PanelDirectClient.VarsayilanPort);
            try
            {
                var komut = PanelCommandBuilder.CreateGetDeviceInfoCommand();
                // The request goes to the client's default port, the same port shown in the log
                // lines above and below.
                var yanit = await _panelClient.KomutGonderVeYanitAlAsync(panelIp, komut, iptalToken: ct);

                // okuyucuSayisi is only logged when parsing succeeds.
                if (PanelCommandBuilder.TryParseDeviceInfoResponse(yanit, out byte okuyucuSayisi, PanelCommandBuilder.DirektGovdeBaslangic))
                    _logger.LogInformation("Kanıt testi BAŞARILI — panel yanıt verdi, okuyucu sayısı: {OkuyucuSayisi}", okuyucuSayisi);
                else
                    _logger.LogWarning("Panel yanıt verdi ama ayrıştırılamadı, ham yanıt ({Uzunluk} byte): {Yanit}", yanit.Length, Convert.ToHexString(yanit));
            }
            catch (Exception ex)
            {
                // Any exception, including cancellation during shutdown, is logged here as a
                // failed connection.
                _logger.LogError(ex, "Kanıt testi BAŞARISIZ — {PanelIp}:{Port} bağlantısı kurulamadı.", panelIp, PanelDirectClient.VarsayilanPort);
            }
        }
    }
}
