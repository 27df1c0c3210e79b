using System.Runtime.InteropServices;
using System.Windows.Interop;
using Zenrelix.App.Services;
using Microsoft.AspNetCore.Components.WebView.Wpf;

namespace Zenrelix.App;

public partial class MainWindow : System.Windows.Window
{
  public IServiceProvider Services => App.Services;

  public MainWindow()
  {
    InitializeComponent();
    // The DataContext is the window itself so the XAML binding on Services resolves to the App
    // container.
    DataContext = this;
    try { Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new System.Uri("pack://application:,,,/assets/zenrelix.ico", UriKind.Absolute)); }
    catch { /* icona opzionale: senza non blocchiamo lo startup */ }
    // Passa la WebView2 al loader, che la collega alla cartella dati del KB.
    Blazor.BlazorWebViewInitialized += (_, e) => ((KbLoader)Services.GetService(typeof(KbLoader))!).AttachWebView(e.WebView.CoreWebView2);
  }

  /// <summary>Porta la finestra in primo piano, ripristinandola se è minimizzata. Uso al secondo tentativo di avvio.</summary>
  public void BringToForeground()
  {
    if (WindowState == System.Windows.WindowState.Minimized) WindowState = System.Windows.WindowState.Normal;
    Show(); Activate();
    // Setting Topmost on and then off at once leaves the z-order unchanged but helps raise a
    // window that sits behind others.
    Topmost = true; Topmost = false;   // il flip Topmost aiuta Windows a rialzare la finestra quando è dietro ad altre
    Focus();
  }

  // Title bar scura (barra caption + bordo) coerente con il tema dark della UI. Win11: attributi DWM.
  private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
  private const int DWMWA_BORDER_COLOR = 34;
  private const int DWMWA_CAPTION_COLOR = 35;
  private const int DWMWA_TEXT_COLOR = 36;   // colori #00BBGGRR
  [DllImport("dwmapi.dll")]
  private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

  protected override void OnSourceInitialized(EventArgs e)
  {
    base.OnSourceInitialized(e);
    var hwnd = new WindowInteropHelper(this).Handle;
    // Values use the 0x00BBGGRR layout, so 0x141A1E is read as red 0x1E, green 0x1A, blue 0x14.
    // The return codes are ignored, so on systems without these attributes the standard title bar
    // remains.
    int dark = 1, caption = 0x141A1E, text = 0xD6E5EC, border = 0x222C33, size = sizeof(int);
    DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, size);
    DwmSetWindowAttribute(hwnd, DWMWA_CAPTION_COLOR, ref caption, size);
    DwmSetWindowAttribute(hwnd, DWMWA_TEXT_COLOR, ref text, size);
    DwmSetWindowAttribute(hwnd, DWMWA_BORDER_COLOR, ref border, size);
  }
}
