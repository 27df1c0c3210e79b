using System.IO;
using Microsoft.Web.WebView2.Core;

namespace Zenrelix.App.Services;

/// <summary>Abilita la visualizzazione dei PDF in WebView2 via URL virtuale <c>https://kbfiles/...</c>.
/// Intercetta le richieste PDF e le serve con header CORS espliciti, così pdf.js può leggerle
/// in modo affidabile nella WebView2 incorporata (il <c>SetVirtualHostNameToFolderMapping</c>
/// spesso non imposta il CORS nell'approccio WPF-hosted).</summary>
public static class KbWebView
{
    /// <param name="core">Il <see cref="CoreWebView2"/> da configurare (chiamare dopo CoreWebView2InitializationCompleted).</param>
    /// <param name="rootProvider">Cartella radice della KB (risolta a runtime per reagire ai reindirizz.).</param>
    public static void EnablePdfCors(CoreWebView2 core, Func<string> rootProvider)
    {
        core.AddWebResourceRequestedFilter("https://kbfiles/*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += (_, e) =>
        {
            var uri = e.Request.Uri;
            // Only PDF requests are answered here; everything else under kbfiles goes to the
            // normal mapping.
            if (!uri.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) return;
            try
            {
                var requestUri = new Uri(uri);
                var rel = Uri.UnescapeDataString(requestUri.AbsolutePath.TrimStart('/')).Replace('/', Path.DirectorySeparatorChar);
                var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootProvider())) + Path.DirectorySeparatorChar;
                var full = Path.GetFullPath(Path.Combine(root, rel));
                // The resolved path must stay under the root, whose trailing separator keeps out a
                // sibling folder such as "kb2", so an escaped "../" in the URL cannot serve files
                // outside the KB; missing files fall through to the default handling.
                if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(full)) return;

                // The stream is passed to the response and not disposed here, because WebView2
                // reads it after the handler returns.
                var stream = File.OpenRead(full);
                e.Response = core.Environment.CreateWebResourceResponse(
                    stream, 200, "OK",
                    "Content-Type: application/pdf\r\n" +
                    "Access-Control-Allow-Origin: *\r\n" +
                    "Cache-Control: no-cache");
            }
            catch { /* fallback: browser gestisce via virtual-host mapping standard */ }
        };
    }
}
