// STAND-IN start: a door-access panel (SahtePanelSunucusu.cs) on the address given, for stubs/dene.sh.
using System.Net;
using SahtePanel;

if (args.Length != 4)
{
    Console.Error.WriteLine("kullanım: SahtePanel ADRES AD OKUYUCU_SAYISI AG_GECIDI   (ör. 127.0.0.2 GIRIS-KAPISI 4 127.0.0.1)");
    return 2;
}
Console.WriteLine($"Sahte panel {args[1]}: {args[0]}, UDP {SahtePanelSunucusu.KesifPortu}, TCP {SahtePanelSunucusu.KomutPortu}");
await SahtePanelSunucusu.CalistirAsync(IPAddress.Parse(args[0]), args[1], byte.Parse(args[2]), IPAddress.Parse(args[3]), default);
return 0;
