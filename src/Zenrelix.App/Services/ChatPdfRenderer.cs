using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Zenrelix.Ui.Abstractions;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Zenrelix.App.Services;

/// <summary>
/// Trasforma l'HTML della pagina /chat in un PDF, con gli sfondi di stampa e senza margini,
/// senza interazione umana. Un'istanza WebView2 viene creata fuori schermo sul thread UI
/// dell'applicazione (nessuna finestra WPF è visibile all'operatore).
/// Il DataDir utente è mappato come virtual host "kbfiles" per risolvere gli allegati.
/// </summary>
public sealed class ChatPdfRenderer : IChatPdfRenderer, IDisposable
{
    private readonly IKbDataLocation _data;

    private Window? _host;
    private WebView2? _wv;
    private string? _mappedDataDir;
    /// <summary>
    /// Only one render runs at a time, because all calls share a single WebView instance.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ChatPdfRenderer(IKbDataLocation data)
    {
        _data = data;
    }

    public async Task<byte[]> RenderAsync(string html)
    {
        await _gate.WaitAsync();
        try
        {
            var disp = Application.Current?.Dispatcher
                ?? throw new InvalidOperationException("Nessun Dispatcher WPF disponibile per il rendering PDF.");
            // InvokeAsync yields a dispatcher operation wrapping a Task<byte[]>. The first await
            // gets that task and the second gets the bytes, all running on the UI thread.
            return await await disp.InvokeAsync(() => RenderOnUiAsync(html));
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<byte[]> RenderOnUiAsync(string html)
    {
        await EnsureReadyAsync();
        var core = _wv!.CoreWebView2!;
        EnsureKbFilesMapping(core);

        // The handler removes itself, so the reused WebView does not build up handlers. The
        // IsSuccess value is recorded but never checked.
        var nav = new TaskCompletionSource<bool>();
        void OnNav(object? s, CoreWebView2NavigationCompletedEventArgs e)
        {
            core.NavigationCompleted -= OnNav;
            nav.TrySetResult(e.IsSuccess);
        }
        core.NavigationCompleted += OnNav;
        core.NavigateToString(html);
        await nav.Task;

        // Attende che la pagina segnali di essere pronta (window.__zenrelixReady), con timeout.
        for (var i = 0; i < 200; i++)
        {
            var r = await core.ExecuteScriptAsync("window.__zenrelixReady===true");
            if (r == "true") break;
            await Task.Delay(40);
        }

        var ps = core.Environment.CreatePrintSettings();
        ps.ShouldPrintBackgrounds = true;
        // Zero margins on every side.
        ps.MarginTop = ps.MarginBottom = ps.MarginLeft = ps.MarginRight = 0;

        var stream = await core.PrintToPdfStreamAsync(ps);
        await using (stream)
        using (var ms = new MemoryStream())
        {
            await stream.CopyToAsync(ms);
            return ms.ToArray();
        }
    }

    private async Task EnsureReadyAsync()
    {
        // The WebView is created lazily on the first render; once its core exists, later calls
        // return here immediately.
        if (_wv?.CoreWebView2 is not null) return;

        var wwwRoot = Path.Combine(AppContext.BaseDirectory, "wwwroot");
        // The exception propagates out of RenderAsync, and SavePdfAsync turns it into the "Errore
        // nella generazione del PDF" message.
        if (!Directory.Exists(wwwRoot))
        {
            // Senza asset lato-app la mappatura appassets.local, e quindi il CSS d'impaginazione, falliscono:
            // l'errore si propaga a "Errore nella generazione del PDF". In Debug questi asset vengono
            // materializzati da Zenrelix.App.csproj (target MaterializeWwwrootForDebug).
            throw new DirectoryNotFoundException(
                $"Asset web non materializzati in '{wwwRoot}'. Senza, la mappatura di appassets.local fallisce e " +
                "ogni export PDF offscreen va in errore. In Debug li copia il target MaterializeWwwrootForDebug di " +
                "Zenrelix.App.csproj: ricompila Zenrelix.App.");
        }

        // The window is shown far off-screen (820×1160), with no activation and no taskbar entry,
        // so the control is hosted without the user seeing it.
        _host = new Window
        {
            Width = 820, Height = 1160, Left = -32000, Top = -32000,
            WindowStyle = WindowStyle.None, ShowActivated = false, ShowInTaskbar = false, Title = "zenrelix-pdf"
        };
        _wv = new WebView2
        {
            CreationProperties = new CoreWebView2CreationProperties
            {
                UserDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ZenreLix", "pdf-webview2")
            }
        };
        _host.Content = _wv;
        _host.Show();
        await _wv.EnsureCoreWebView2Async();

        _wv.CoreWebView2.SetVirtualHostNameToFolderMapping(
            "appassets.local", wwwRoot, CoreWebView2HostResourceAccessKind.Allow);
    }

    private void EnsureKbFilesMapping(CoreWebView2 core)
    {
        var dir = _data.DataDir;
        // The folder is remapped only when DataDir changes; the comparison ignores case. After a
        // failure _mappedDataDir is not updated, so the next render tries the mapping again.
        if (string.IsNullOrWhiteSpace(dir)
            || string.Equals(dir, _mappedDataDir, StringComparison.OrdinalIgnoreCase))
            return;
        try
        {
            core.SetVirtualHostNameToFolderMapping("kbfiles", dir, CoreWebView2HostResourceAccessKind.Allow);
            _mappedDataDir = dir;
        }
        catch
        {
            // Mapping fallito: gli allegati restano non risolti; l'export non va in errore.
        }
    }

    public void Dispose()
    {
        try
        {
            // WebView and window teardown runs on the UI thread through the dispatcher. The gate
            // is disposed afterwards, even if that step fails.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                _wv?.Dispose();
                _host?.Close();
            });
        }
        catch
        {
            // Smontaggio best-effort.
        }

        _gate.Dispose();
    }
}
