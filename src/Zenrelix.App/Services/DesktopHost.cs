using System.Threading.Tasks;
using System.Windows;
using Zenrelix.Ui.Abstractions;
using Zenrelix.Ui.Services;

namespace Zenrelix.App.Services;

/// <summary>
/// Apre i documenti in finestre separate (popout) sul thread UI dell'app.
/// </summary>
public sealed class WpfPopoutService : IPopoutService
{
    public bool CanPopout => true;

    /// <summary>
    /// Page 0 with no position.
    /// </summary>
    public void Open(string slug, string title) => OpenAt(slug, title, 0, default, default);

    public void OpenAt(string slug, string title, int page, double? left, double? top)
    {
        try
        {
            // Invoke is synchronous, so the window exists once this returns.
            Application.Current?.Dispatcher.Invoke(
                () => new PopoutWindow(slug, title, page, left, top).Show());
        }
        catch { /* nessun dispatcher: la finestra non si apre */ }
    }

    /// <summary>Il rilascio avviene fuori dal bordo della finestra principale dell'app.</summary>
    public bool IsOutsideMainWindow(double screenX, double screenY)
    {
        var main = Application.Current?.MainWindow;
        if (main is null)
        {
            return false;
        }

        var outside = false;
        // Window bounds are read on the window's own thread. A point exactly on the edge counts as
        // inside.
        main.Dispatcher.Invoke(() =>
        {
            var l = main.Left;
            var t = main.Top;
            var r = l + main.ActualWidth;
            var b = t + main.ActualHeight;
            outside = screenX < l || screenX > r || screenY < t || screenY > b;
        });
        return outside;
    }
}

/// <summary>
/// Condivisione: il file se il documento è un PDF, altrimenti il testo della pagina.
/// </summary>
public sealed class WpfShareService(KbLoader loader) : IShareService
{
    public bool CanShare => true;

    public Task<string?> ShareAsync(string slug, string title)
    {
        var kb = loader.Kb;
        if (kb is null || !kb.Resolver.TryGet(slug, out var doc))
        {
            return Task.FromResult<string?>("Documento non disponibile");
        }

        // A PDF is shared as a file; any other document is shared as its plain text.
        var shared = doc.Kind == Zenrelix.Engine.Content.DocKind.Pdf
            ? ShareService.ShareFile(doc.AbsolutePath, title)
            : ShareService.ShareText(title, kb.Renderer.ToPlainText(doc.Body));
        return Task.FromResult<string?>(shared);
    }
}
