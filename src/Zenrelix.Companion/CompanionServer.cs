using Zenrelix.Ui.Abstractions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using System.Net;
using System.Net.NetworkInformation;

namespace Zenrelix.Companion;

// Server web Kestrel + Blazor Server: KB e chat con UI renderizzata nel browser.
public sealed class CompanionServer
{
    private readonly IKbBackend _backend; private readonly IKbDataLocation _data;
    private readonly IChatBackend _chat; private readonly Zenrelix.Ui.Abstractions.ILlmFactory _llm;
    private readonly Zenrelix.Ui.Abstractions.IChatStore _chatStore;
    private readonly Zenrelix.Ui.Abstractions.IChatTelemetry _telemetry; private readonly Zenrelix.Ui.Abstractions.IChatPdfRenderer _pdfRenderer;
    private readonly Zenrelix.Engine.Ai.IWebSearch _webSearch;
    private Microsoft.AspNetCore.Builder.WebApplication? _app;
    private CompanionOptions? _opts;

    public CompanionServer(IKbBackend backend, IKbDataLocation data, IChatBackend chat,
                           Zenrelix.Ui.Abstractions.ILlmFactory llm,
                           Zenrelix.Ui.Abstractions.IChatStore chatStore,
                           Zenrelix.Ui.Abstractions.IChatTelemetry telemetry,
                           Zenrelix.Ui.Abstractions.IChatPdfRenderer pdfRenderer,
                           Zenrelix.Engine.Ai.IWebSearch webSearch)
    {
        _backend = backend; _data = data; _chat = chat; _llm = llm;
        _chatStore = chatStore; _telemetry = telemetry; _pdfRenderer = pdfRenderer;
        _webSearch = webSearch;
    }

    public bool Running => _app is not null;
    public event Action? Changed;
    public int Port => _opts?.Port ?? 0;
    public bool BindAll => _opts?.BindAll ?? false;

    // URL di accesso (es. dal cellulare sulla stessa rete), in ordine di
    // preferenza. Solo loopback se non in ascolto su tutte le interfacce.
    public IReadOnlyList<string> LanUrls()
    {
        int p = Port;
        if (!BindAll) return new[] { $"http://127.0.0.1:{p}" };
        // IP in ordine di preferenza:
        //   1. adattatori non virtuali con gateway IPv4, ordinati per punteggio
        //      (tipo di scheda + classe di indirizzo privato)
        //   2. altrimenti ogni IPv4 valido trovato
        // Fallback finale: 127.0.0.1.
        var scored = new List<(int Score, string Ip)>();
        var rawAll = new List<string>();
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up) continue;
            var type = ni.NetworkInterfaceType;
            var ipProps = ni.GetIPProperties();
            bool hasGateway = ipProps.GatewayAddresses.Any(g =>
                g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                !g.Address.Equals(IPAddress.Any));
            // Virtuali: PPP, loopback e tunnel, oppure riconosciute dal nome/descrizione.
            bool isVirtual = type is NetworkInterfaceType.Ppp or NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel
                             || IsVirtualNic(ni.Name + " " + ni.Description);
            foreach (var ua in ipProps.UnicastAddresses)
            {
                var ip = ua.Address;
                if (ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork ||
                    IPAddress.IsLoopback(ip)) continue;
                var ipStr = ip.ToString();
                if (ipStr.StartsWith("169.254.")) continue;   // APIPA
                rawAll.Add(ipStr);                            // fallback: ogni IP valido
                if (isVirtual) continue;
                if (!hasGateway) continue;                    // in scored: solo col gateway
                int score = type switch { NetworkInterfaceType.Ethernet => 40,
                                          NetworkInterfaceType.Wireless80211 => 50, _ => 10 };
                if (ipStr.StartsWith("192.168.")) score += 12;        // LAN più comune col telefono
                else if (IsPrivate172(ipStr)) score += 6;
                else if (ipStr.StartsWith("10.")) score += 3;
                scored.Add((score, ipStr));
            }
        }
        var ordered = scored.Count > 0
            ? scored.OrderByDescending(c => c.Score).Select(c => c.Ip).Distinct().ToList()
            : rawAll.Distinct().ToList();
        if (ordered.Count == 0) ordered.Add("127.0.0.1");
        return ordered.Select(ip => $"http://{ip}:{p}").ToList();
    }
    public string PrimaryUrl => LanUrls().FirstOrDefault() ?? "";

    // Adattatori virtuali/VPN riconosciuti da parole chiave nel nome o nella
    // descrizione; le parole chiave sono in minuscolo perché il confronto
    // avviene dopo .ToLowerInvariant().
    private static bool IsVirtualNic(string nameAndDesc)
    {
        var v = nameAndDesc.ToLowerInvariant();
        foreach (var m in new[] { "virtual","vmware","virtualbox","hyper-v","vethernet","docker",
                                  "wsl","loopback","tailscale","zerotier","tap-windows","tap adapter",
                                  "vpn","wireguard","openvpn","bluetooth","pseudo","nordlynx","wintun" })
            if (v.Contains(m)) return true;
        return false;
    }

    // 172.16.0.0/12: primo ottetto "172", secondo ottetto tra 16 e 31.
    private static bool IsPrivate172(string ip)
    {
        if (!ip.StartsWith("172.")) return false;
        int second = ip.IndexOf('.', 4);
        return second > 4 && int.TryParse(ip.AsSpan(4, second - 4), out int n) && n >= 16 && n <= 31;
    }

    public async Task StartAsync(CompanionOptions opts)
    {
        if (_app is not null) return;
        _opts = opts;
        var builder = Microsoft.AspNetCore.Builder.WebApplication.CreateBuilder(new Microsoft.AspNetCore.Builder.WebApplicationOptions
        {
            // Content root nella cartella dell'eseguibile.
            ContentRootPath = AppContext.BaseDirectory
        });
        // Kestrel su tutte le interfacce (LAN) oppure solo su loopback.
        builder.WebHost.UseUrls(opts.BindAll ? $"http://0.0.0.0:{opts.Port}" : $"http://127.0.0.1:{opts.Port}");
        builder.WebHost.UseStaticWebAssets();
        builder.Services.Configure<Microsoft.Extensions.Hosting.HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(2));

        // Servizi condivisi con l'app ospite, più implementazioni lato server
        // (no-op o in memoria) al posto di quelle basate su JS-interop.
        builder.Services.AddSingleton(_backend);
        builder.Services.AddSingleton(_data);
        builder.Services.AddSingleton(_chat);
        builder.Services.AddSingleton(_llm);
        builder.Services.AddSingleton(_chatStore);
        builder.Services.AddSingleton(_telemetry);
        builder.Services.AddSingleton(_pdfRenderer);
        builder.Services.AddSingleton(_webSearch);
        builder.Services.AddSingleton(opts);
        builder.Services.AddSingleton<IKbFileUrlProvider, Companion.Services.CompanionFileUrlProvider>();
        builder.Services.AddSingleton<Zenrelix.Ui.Services.KbImageIndex>();
        builder.Services.AddScoped<Zenrelix.Ui.Services.ReaderState>();
        builder.Services.AddScoped<Zenrelix.Ui.Services.SearchState>();
        builder.Services.AddScoped<Zenrelix.Ui.Services.UiState>();
        builder.Services.AddScoped<Zenrelix.Ui.Services.ThemeState>();
        builder.Services.AddScoped<Zenrelix.Ui.Services.NavRouter>();
        builder.Services.AddScoped<Zenrelix.Ui.Services.ChatSession>();
        builder.Services.AddScoped<ILauncher, Companion.Services.WebLauncher>();
        builder.Services.AddScoped<IPopoutService, Companion.Services.WebPopoutService>();
        builder.Services.AddScoped<IShareService, Companion.Services.WebShareService>();
        builder.Services.AddScoped<IChatExporter, Companion.Services.WebChatExporter>();
        builder.Services.AddScoped<IThemeStore, Companion.Services.MemoryThemeStore>();
        builder.Services.AddScoped<IChatDevice, Companion.Services.CompanionChatDevice>();
        builder.Services.AddScoped<INoteDraftService, Companion.Services.NoNoteDraftService>();
        builder.Services.AddScoped<IAuthoringSession, Companion.Services.NoAuthoringSession>();
        // Pulizia all'avvio del server: rimuove le chat dei device più vecchie
        // di 30 giorni.
        _chatStore.PurgeDeviceConversationsOlderThan(DateTime.UtcNow.AddDays(-30));
        builder.Services.AddRazorComponents().AddInteractiveServerComponents();
        _app = builder.Build();
        // Il viewer PDF.js (wwwroot/pdfjs) legge anche file senza tipo MIME noto (.properties, .bcmap, .pfb).
        _app.UseStaticFiles(new StaticFileOptions { ServeUnknownFileTypes = true });
        _app.UseAntiforgery();
        // blazor.web.js servito dalle risorse incorporate nell'assembly.
        _app.MapGet("/_framework/blazor.web.js", () =>
        {
            var asm = typeof(CompanionServer).Assembly;
            var res = Array.Find(asm.GetManifestResourceNames(), n => n.EndsWith("blazor.web.js", StringComparison.Ordinal));
            return res is null ? Microsoft.AspNetCore.Http.Results.NotFound()
                : Microsoft.AspNetCore.Http.Results.Stream(asm.GetManifestResourceStream(res)!, "text/javascript");
        });
        // "/" → Chat.
        _app.MapGet("/", () => Microsoft.AspNetCore.Http.Results.Redirect("/chat"));
        Zenrelix.Companion.Api.KbApi.Map(_app);
        Zenrelix.Companion.Api.KbFilesEndpoint.Map(_app);
        Zenrelix.Companion.Api.ExportApi.Map(_app);
        _app.MapRazorComponents<Companion.Web.App>().AddInteractiveServerRenderMode()
            .AddAdditionalAssemblies(typeof(Zenrelix.Ui.Components.Pages.Search).Assembly);
        // Se l'avvio fallisce (es. porta occupata) il server resta fermo e può essere riavviato.
        try { await _app.StartAsync(); }
        catch { await _app.DisposeAsync(); _app = null; _opts = null; throw; }
        Changed?.Invoke();
    }

    public async Task StopAsync()
    {
        if (_app is null) return;
        try { await _app.StopAsync(); } catch { }
        await _app.DisposeAsync();
        _app = null; _opts = null;
        Changed?.Invoke();
    }
}
