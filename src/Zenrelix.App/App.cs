global using System.IO;
global using Zenrelix.App.Services;
global using Microsoft.Extensions.DependencyInjection;
global using Microsoft.Extensions.Hosting;

using Zenrelix.Companion;
using Zenrelix.Ui.Abstractions;
using Zenrelix.Ui.Services;
using Microsoft.AspNetCore.Components.WebView.Wpf;

namespace Zenrelix.App;

/// <summary>Host WPF + Blazor: registra i servizi nella DI e monta la finestra con <c>BlazorWebView</c>.</summary>
public partial class App : System.Windows.Application
{
  public static IServiceProvider Services { get; private set; } = null!;

  /// <summary>Istanza singola: se la seconda se ne accorge passa il controllo a quella esistente e si chiude.</summary>
  private SingleInstance _single = null!;

  public App()
  {
    // Hook di Velopack: gestisce install/update/uninstall. Deve girare PRIMA dello startup WPF.
    Velopack.VelopackApp.Build().Run();
  }

  protected override void OnStartup(System.Windows.StartupEventArgs e)
  {
    // The base call runs before the single-instance check, so even a second copy that shuts down
    // immediately has gone through normal WPF startup.
    base.OnStartup(e);
    _single = new SingleInstance();
    if (!_single.IsFirstInstance)
    {
      // The running copy is asked to come to the front before this one exits, so launching again
      // acts as "show the window".
      _single.SignalExisting();
      Shutdown();
      return;
    }

    var builder = Host.CreateApplicationBuilder();
    builder.Services.AddWpfBlazorWebView();
    var config = AppConfig.Load();
    // Command-line arguments are parked on the config singleton for services to pick up once the
    // UI is live; they are not handled here.
    config.PendingArgs = e.Args;
    AppServices.Add(builder, config);
    // Services must be assigned before MainWindow is constructed, because its XAML binds the
    // BlazorWebView to this property.
    Services = builder.Build().Services;

    var loader = Services.GetRequiredService<KbLoader>();
    var companion = Services.GetRequiredService<CompanionServer>();
    // Avvio del server a runtime, indipendente dalla finestra: appena il KB è pronto parte (se enabled nelle impostazioni) e si ferma in chiusura.
    loader.Changed += () => Dispatcher.Invoke(() =>
    {
      // Changed can fire many times; the Running check keeps a later Ready notification from
      // starting the server twice. The start task is not awaited.
      if (config.CompanionEnabled && loader.Status == KbStatus.Ready && !companion.Running)
        companion.StartAsync(new CompanionOptions { Port = config.CompanionPort, BindAll = config.CompanionBindAll });
    });

    var win = new MainWindow();
    win.Closed += (_, _) =>
    {
      // Chiude le finestre sfilate, ferma il companion (libera la porta) e rilascia le risorse dei servizi.
      foreach (var pop in System.Windows.Application.Current.Windows.OfType<PopoutWindow>().ToList()) pop.Close();
      // The stop waits at most 3 seconds and any exception is swallowed, so a hung or failing
      // server cannot block window close.
      try { companion.StopAsync().Wait(TimeSpan.FromSeconds(3)); } catch { }
      if (Services.GetService<IChatPdfRenderer>() is IDisposable d) d.Dispose();
      Services.GetService<KbLoader>()?.Dispose();
      Services.GetService<ChatStore>()?.Dispose();
      Services.GetService<TelemetryStore>()?.Dispose();
    };
    MainWindow = win;
    win.Show();
    // Listening starts only after the window is shown, so a signal from a later launch always
    // finds a window to raise.
    _single.StartListening(() => Dispatcher.Invoke(() => (MainWindow as MainWindow)?.BringToForeground()));
  }

  protected override void OnExit(System.Windows.ExitEventArgs e)
  {
    _single?.Dispose();
    base.OnExit(e);
    // Thread non-background possono tenere vivo il processo dopo la chiusura della finestra: il cleanup sta nell'handler Closed
    // della finestra principale. Hard exit.
    Environment.Exit(e.ApplicationExitCode);
  }
}

/// <summary>I servizi dell'app registrati nella DI, condivisi con gli host senza finestra (esempio companion, test).</summary>
public static class AppServices
{
  public static void Add(HostApplicationBuilder builder, AppConfig config)
  {
    builder.Services.AddSingleton(config);
    builder.Services.AddSingleton<ChatStore>();
    builder.Services.AddSingleton<WpfDialogService>();
    builder.Services.AddSingleton<ModelService>();
    builder.Services.AddSingleton<KbLoader>();
    builder.Services.AddSingleton<ReaderState>();
    builder.Services.AddSingleton<ThemeState>();
    builder.Services.AddSingleton<NavRouter>();
    builder.Services.AddSingleton<ChatSession>();
    builder.Services.AddSingleton<KbImageIndex>();
    builder.Services.AddSingleton<UiState>();
    builder.Services.AddSingleton<SearchState>();
    builder.Services.AddSingleton<KbManager>();
    builder.Services.AddSingleton<IngestionService>();
    builder.Services.AddSingleton<IKbBackend, LocalKbBackend>();
    builder.Services.AddSingleton<IKbFileUrlProvider, DesktopFileUrlProvider>();
    builder.Services.AddSingleton<IPopoutService, WpfPopoutService>();
    builder.Services.AddSingleton<IShareService, WpfShareService>();
    builder.Services.AddSingleton<IChatPdfRenderer, ChatPdfRenderer>();
    builder.Services.AddSingleton<IChatExporter, DesktopChatExporter>();
    builder.Services.AddSingleton<IThemeStore, AppConfigThemeStore>();
    builder.Services.AddSingleton<IEditPasswordStore, AppConfigEditPasswordStore>();
    builder.Services.AddSingleton<ILauncher, DesktopLauncher>();
    builder.Services.AddSingleton<IKbDataLocation, KbLoaderDataLocation>();
    builder.Services.AddSingleton<CompanionServer>();
    builder.Services.AddSingleton<UpdateService>();
    builder.Services.AddSingleton<LlmFactory>();
    builder.Services.AddSingleton<Zenrelix.Engine.Ai.IWebSearch, WebSearchService>();
    builder.Services.AddSingleton<EditLock>();
    builder.Services.AddSingleton<TelemetryStore>();
    builder.Services.AddSingleton<IChatBackend, LocalChatBackend>();
    // These forwarding registrations resolve the interface to the concrete singleton already
    // registered, so both names share one instance instead of creating a second store, factory or
    // session.
    builder.Services.AddSingleton<IChatStore>(sp => sp.GetRequiredService<ChatStore>());
    builder.Services.AddSingleton<ILlmFactory>(sp => sp.GetRequiredService<LlmFactory>());
    builder.Services.AddSingleton<IChatTelemetry>(sp => sp.GetRequiredService<TelemetryStore>());
    builder.Services.AddSingleton<IChatDevice, DesktopChatDevice>();
    builder.Services.AddSingleton<INoteDraftService, DesktopNoteDraftService>();
    builder.Services.AddSingleton<AuthoringSession>();
    builder.Services.AddSingleton<IAuthoringSession>(sp => sp.GetRequiredService<AuthoringSession>());
  }
}
