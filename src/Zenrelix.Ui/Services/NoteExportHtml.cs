/*
 * Builds a standalone printable HTML page for a note. The title is HTML-encoded into both the
 * title element and a heading, and the already rendered body is inserted as is. The page ends with
 * a script that loads mermaid from a given source and sets window.__zenrelixReady when rendering
 * finishes. Qr, in the same file, turns text into a PNG QR code encoded as a base64 data URI.
 */
using System.Text;

namespace Zenrelix.Ui.Services
{
    /// <summary>Documento HTML standalone per l'export PDF di una nota: wrapper stampabile
    /// col render Markdown già fatto + mermaid attivo; segnala la fine del rendering
    /// (diagrammi e immagini) impostando un flag globale, con un timeout di sicurezza.</summary>
    public static class NoteExportHtml
    {
        private const string Css = """
            :root { color-scheme: light; }
            * { box-sizing: border-box; }
            body { font: 14px/1.6 -apple-system, "Segoe UI", Roboto, Helvetica, Arial, sans-serif;
                   color: #1c2024; margin: 0; padding: 8px 4px; }
            .note-title { font-size: 22px; font-weight: 700; margin: 0 0 16px; padding-bottom: 8px;
                          border-bottom: 2px solid #d8dde2; }
            .note { padding: 2px 0; }
            .note p { margin: .55em 0; }
            .note h1, .note h2, .note h3, .note h4 { line-height: 1.3; margin: 1.1em 0 .45em; break-after: avoid; }
            .note h1 { font-size: 19px; } .note h2 { font-size: 17px; } .note h3 { font-size: 15px; } .note h4 { font-size: 14px; }
            .note ul, .note ol { margin: .5em 0; padding-left: 1.4em; }
            .note li { margin: .15em 0; }
            .note code { font-family: "Cascadia Code", Consolas, monospace; font-size: 12.5px;
                         background: #f2f4f6; border-radius: 4px; padding: .08em .35em; }
            .note pre { background: #f6f8fa; border: 1px solid #e2e7ec; border-radius: 8px;
                        padding: 10px 12px; overflow: auto; page-break-inside: avoid; }
            .note pre code { background: none; padding: 0; }
            .note table { border-collapse: collapse; margin: .6em 0; font-size: 13px; break-inside: avoid; }
            .note tr { break-inside: avoid; }
            .note th, .note td { border: 1px solid #d8dde2; padding: 4px 8px; text-align: left; }
            .note th { background: #f2f4f6; }
            .note img, .note svg { max-width: 100%; }
            .note blockquote { margin: .6em 0; padding: .2em .9em; border-left: 3px solid #cdd5dc; color: #4a545d; }
            .note a { color: #2b6cb0; text-decoration: none; }
            .mermaid { margin: 1em 0; text-align: center; break-inside: avoid; }
            .mermaid svg { max-width: 100%; height: auto; }
            @page { margin: 16mm 14mm; }
            """;

        /// <summary>
        /// Convenience overload that loads mermaid from ChatExportHtml.OffscreenMermaidSrc.
        /// </summary>
        public static string Build(string title, string bodyHtml)
            => Build(title, bodyHtml, ChatExportHtml.OffscreenMermaidSrc);

        /// <summary>
        /// The body goes in unescaped because it is already rendered HTML, and a null body yields
        /// an empty article. The title is encoded because it is plain text.
        /// </summary>
        public static string Build(string title, string bodyHtml, string mermaidSrc)
        {
            var sb = new StringBuilder(4096);
            sb.Append("<!DOCTYPE html><html lang=\"it\"><head><meta charset=\"utf-8\">");
            sb.Append("<title>").Append(Enc(title)).Append("</title>");
            sb.Append("<style>").Append(Css).Append("</style></head><body>");
            sb.Append("<h1 class=\"note-title\">").Append(Enc(title)).Append("</h1>");
            sb.Append("<article class=\"note\">").Append(bodyHtml ?? "").Append("</article>");
            // The script must come after the article. It runs as soon as it is parsed and looks
            // for .mermaid elements and document images at once, so content placed after it would
            // be missed.
            sb.Append(MermaidScript(mermaidSrc));
            sb.Append("</body></html>");
            return sb.ToString();
        }

        /// <summary>
        /// WebUtility.HtmlEncode escapes characters such as &lt;, &gt;, &amp; and quotes, so a
        /// title like "A&lt;B" prints literally instead of opening a tag.
        /// </summary>
        private static string Enc(string s) => System.Net.WebUtility.HtmlEncode(s);

        /// <summary>
        /// Sets window.__zenrelixReady once diagrams are rendered and every image has loaded or
        /// failed. It polls every 30 ms until mermaid is defined. A 6000 ms timer sets the flag
        /// regardless, so a waiter blocks about 6 s at most. Setting the flag twice does no harm.
        /// </summary>
        private static string MermaidScript(string mermaidSrc) => """
<script src="<<MERMAID>>"></script>
<script>
  (function () {
    function done() { window.__zenrelixReady = true; }

    // Immagini della nota: risolve quando TUTTE sono caricate (o hanno fallito: un embed rotto
    // non deve bloccare la stampa per sempre).
    function images() {
      var imgs = Array.prototype.slice.call(document.images || []);
      var pending = imgs.filter(function (i) { return !i.complete; });
      if (pending.length === 0) return Promise.resolve();
      return Promise.all(pending.map(function (i) {
        return new Promise(function (res) {
          i.addEventListener('load', res, { once: true });
          i.addEventListener('error', res, { once: true });
        });
      }));
    }

    function finish() { images().then(done, done); }

    if (!document.querySelector('.mermaid')) { finish(); }
    else {
      (function go() {
        if (!window.mermaid) { return setTimeout(go, 30); }
        try {
          mermaid.initialize({ startOnLoad: false, securityLevel: 'loose', theme: 'default' });
          var p = mermaid.run();   // default: rende tutti gli elementi .mermaid (come HtmlTemplate)
          if (p && p.then) p.then(finish, finish); else finish();
        } catch (e) { finish(); }
      })();
    }
    setTimeout(done, 6000);
  })();
</script>
""".Replace("<<MERMAID>>", mermaidSrc);
    }

    /// <summary>
    /// Generatore QR locale: correzione d'errore di livello M. Ritorna un data: URI PNG.
    /// </summary>
    public static class Qr
    {
        public static string DataUri(string text)
        {
            // The generator and the QR data are both disposable and are released when the method
            // returns.
            using var generator = new QRCoder.QRCodeGenerator();
            // Uses error correction level M, no forced UTF-8 and no BOM, and the default ECI mode.
            // The requested version of -1 lets the library pick the smallest version that fits the
            // text.
            using var data = generator.CreateQrCode(text, QRCoder.QRCodeGenerator.ECCLevel.M, false, false,
                QRCoder.QRCodeGenerator.EciMode.Default, -1);
            // Draws 8 pixels per module with the quiet zone. A version 1 code has 21 modules plus
            // 4 on each side, so it comes out 29 × 8 = 232 pixels square.
            var png = new QRCoder.PngByteQRCode(data).GetGraphic(8, true);
            // Prefixing the base64 PNG with the data scheme lets the string be used directly as an
            // img src, with no separate file.
            return "data:image/png;base64," + Convert.ToBase64String(png);
        }
    }
}
