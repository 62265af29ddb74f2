// STAND-IN start: the cloud server (SahteBulutSunucusu.cs) for stubs/dene.sh; typed lines "SERINO KOMUTHEX" go to the bridge.
using SahteBulut;

if (args.Length != 2 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("kullanım: SahteBulut PORT TOKEN");
    return 2;
}
var bulut = new SahteBulutSunucusu(port, args[1], Console.WriteLine);
var calisma = bulut.CalistirAsync(default);
Console.WriteLine($"Sahte bulut ws://127.0.0.1:{port}/ — komut yazın: SERINO KOMUTHEX (ör. PANEL1 5555CCCC6306)");
while (!calisma.IsCompleted && Console.ReadLine() is { } satir)
{
    var parca = satir.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (parca.Length != 2)
    {
        Console.WriteLine("biçim: SERINO KOMUTHEX");
        continue;
    }
    try
    {
        Console.WriteLine($"panelKomut {await bulut.KomutGonderAsync(parca[0], parca[1])} gönderildi");
    }
    catch (InvalidOperationException ex)
    {
        Console.WriteLine(ex.Message);
    }
}
if (calisma.IsFaulted) await calisma; // dinleyici açılamadıysa hatası görünsün
return 0;
