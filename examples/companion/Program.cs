// Fa per il companion ciò che App.OnStartup fa nell'app desktop, senza finestra: i servizi dell'app
// (AppServices), la KB caricata come la carica MainLayout (argomento --kb), il modello scaricato dal feed,
// e CompanionServer su 127.0.0.1 alla porta configurata appena la KB è pronta. Impostazioni: config.json
// dell'app (AppConfig.Load). Uso: dotnet run --project examples/companion -- --kb <cartella>
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Zenrelix.App;
using Zenrelix.App.Services;
using Zenrelix.Companion;

var builder = Host.CreateApplicationBuilder();
var config = AppConfig.Load();
config.PendingArgs = args;
AppServices.Add(builder, config);
var host = builder.Build();
var services = host.Services;

var loader = services.GetRequiredService<KbLoader>();
var companion = services.GetRequiredService<CompanionServer>();
loader.Changed += () =>
{
    Console.WriteLine($"KB: {loader.Status} {loader.Model.Status} {loader.Error}");
    if (loader.Status == KbStatus.Ready && !companion.Running)
        companion.StartAsync(new CompanionOptions { Port = config.CompanionPort, BindAll = false })
            .ContinueWith(t => Console.WriteLine(t.Exception?.GetBaseException().Message ?? "Companion: " + companion.PrimaryUrl));
};
await loader.EnsureStartedAsync();

// Fino a Ctrl+C (o SIGTERM): poi ferma il companion, come la chiusura della finestra. I servizi non si
// rilasciano in blocco, come nell'app: il renderer PDF della chat (WebView2) si rilascia solo con WPF.
await host.StartAsync();
await host.WaitForShutdownAsync();
await companion.StopAsync();
