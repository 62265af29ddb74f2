using System.Net;
using System.Net.Sockets;
using VelneTor.PanelProtokol;

namespace BradaDex
{
    // Discover2 kesfi: 9781 portu uzerinden UDP broadcast ile panel discovery yapiliyor.
    // Bu sinif o kesif akisini UDP tarafinda yapar,
    // PanelCommandBuilder.TryParseDiscover2Response ile IP/NetBIOS/MAC cikarir.
    public class PanelDiscoveryService
    {
        public const int Port = 9781;

        // Broadcast gonderip belirli bir sure boyunca gelen yanitlari toplar.
        public async Task<List<PanelDiscoverBilgisi>> KesfetAsync(TimeSpan? sure = null, CancellationToken iptalToken = default)
        {
            // Keyed by the parsed IP address, so repeated replies from the same panel to the three
            // broadcasts collapse into one entry and the last reply wins.
            var sonuc = new Dictionary<string, PanelDiscoverBilgisi>(); // aynı panelden gelen tekrar sayıları elemek için

            using var udp = new UdpClient();
            // ReuseAddress is set before Bind so the fixed port can be bound even while another
            // socket on this machine holds it; reversing the order leaves the option without
            // effect.
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, Port));
            udp.EnableBroadcast = true;

            using var zaman = CancellationTokenSource.CreateLinkedTokenSource(iptalToken);
            // With no duration given the listen window is two seconds, and it also ends early if
            // the caller's token is cancelled.
            zaman.CancelAfter(sure ?? TimeSpan.FromSeconds(2));

            var talep = PanelCommandBuilder.CreateDiscover2Command(false);
            var broadcastEndpoint = new IPEndPoint(IPAddress.Broadcast, Port);

            // Birkac kez gonder; UDP tek seferlik tetik kolay dusuruluyor.
            for (int i = 0; i < 3; i++)
            {
                // Sends share the same deadline token, so a very short duration can cancel here,
                // outside the try, and the exception reaches the caller.
                await udp.SendAsync(talep, broadcastEndpoint, zaman.Token);
                await Task.Delay(100, zaman.Token);
            }

            try
            {
                while (!zaman.IsCancellationRequested)
                {
                    var paket = await udp.ReceiveAsync(zaman.Token);
                    // Packets that fail to parse, including this service's own broadcast if it is
                    // received back, are silently dropped.
                    if (PanelCommandBuilder.TryParseDiscover2Response(paket.Buffer, out var bilgi))
                        sonuc[bilgi.IpAdresi] = bilgi;
                }
            }
            catch (OperationCanceledException)
            {
                // Beklenen cikis; sure doldu demektir.
            }

            // An empty list means no panel answered within the window, not that the scan failed.
            return sonuc.Values.ToList();
        }
    }
}
