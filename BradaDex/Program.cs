using BradaDex;

// Hem Windows Hizmeti hem konsol: ayarlar ve günlük ProgramData\RenvetiaPanelKoprusu altında.
const string ServisAdi = "RenvetiaPanelKoprusu";
var veriKlasoru = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ServisAdi);
Directory.CreateDirectory(veriKlasoru); // yoksa ayar dosyasının izleyicisi üst klasörün tamamını izler

var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = args, ContentRootPath = AppContext.BaseDirectory });
builder.Services.AddWindowsService(o => o.ServiceName = ServisAdi);
// ProgramData'daki dosya exe yanındakini ezer; ortam değişkenleri ve argümanlar yine en son söz sahibi.
builder.Configuration
    .AddJsonFile(Path.Combine(veriKlasoru, "appsettings.json"), optional: true, reloadOnChange: true)
    .AddEnvironmentVariables()
    .AddCommandLine(args);
builder.Logging.AddProvider(new DosyaGunlukcuSaglayici(Path.Combine(veriKlasoru, "gunluk")));

builder.Services.AddSingleton<PanelDirectClient>();
builder.Services.AddSingleton<PanelDiscoveryService>();
builder.Services.AddSingleton<CloudConnectionService>();
builder.Services.AddSingleton<IPanelAdresCozucu, ConfigTabanliPanelAdresCozucu>();
builder.Services.AddHostedService<Worker>();

builder.Build().Run();
