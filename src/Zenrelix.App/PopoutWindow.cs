using Zenrelix.Ui.Services;
using Microsoft.AspNetCore.Components.WebView.Wpf;

namespace Zenrelix.App;

/// <summary>
/// Finestra di "sfilamento" della chat. Apertura/chiusura e stato sono governati da
/// <see cref="WpfPopoutService"/>; chi la possiede ascolta <see cref="System.Windows.Window.Closed"/> per rientrare in linea.
/// </summary>
public sealed class PopoutWindow : System.Windows.Window
{
  /// <summary>
  /// Page defaults to 0. The left and top values take effect only when both are given; if just one
  /// is passed, the window is centred.
  /// </summary>
  public PopoutWindow(string? slug, string title, int page = 0, double? left = null, double? top = null)
  {
    // Titolo con prefisso fisso, posizione/dimensioni iniziali della finestra.
    Title = string.IsNullOrEmpty(title) ? "ZenreLix — documento" : $"ZenreLix — {title}";
    Width = 720; Height = 900;
    // Posizione fissata se il chiamante la passa, altrimenti centro schermo.
    if (left is { } l && top is { } t)
    { WindowStartupLocation = System.Windows.WindowStartupLocation.Manual; Left = l; Top = t; }
    else WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;

    // This shares the App container, so the window sees the same singleton state as the main
    // window.
    var web = new BlazorWebView
    {
      HostPage = "wwwroot\\index.html",
      Services = App.Services
    };
    web.RootComponents.Add(new RootComponent
    {
      Selector = "#app",
      ComponentType = typeof(Zenrelix.App.Components.Popout),
      Parameters = new Dictionary<string, object?> { ["Slug"] = slug, ["Page"] = page }
    });
    // All'init del webview mappa la cartella dati del KB sull'host "kbfiles" e abilita il CORS per i PDF.
    web.BlazorWebViewInitialized += (_, e) =>
    {
      // Any failure here is swallowed; the window still opens, but kbfiles URLs and PDF CORS may
      // then not work.
      try
      {
        var loader = (KbLoader)App.Services.GetService(typeof(KbLoader))!;
        e.WebView.CoreWebView2.SetVirtualHostNameToFolderMapping(
          "kbfiles", loader.DataDir, Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.Allow);
        // DataDir is passed as a lambda so the CORS setup reads the current folder each time
        // rather than the value at open time.
        KbWebView.EnablePdfCors(e.WebView.CoreWebView2, () => loader.DataDir);
      }
      catch { }
    };
    Content = web;
  }
}
