using System.Net;
using System.Text;

namespace Zenrelix.Ui.Services;

/// <summary>
/// Export della conversazione come pagina HTML autonoma (self-contained).
///
/// Titolo, "Tu"/"Assistente" e rientranza sui prompt, con la stessa resa delle risposte usata a
/// schermo:
/// <list type="bullet">
///   <item>immagini incorporate dall'indice degli embed</item>
///   <item>i numeri citazione sono link cliccabili alla fonte</item>
///   <item>i Mermaid si rendono nella pagina</item>
/// </list>
/// </summary>
public static class ChatExportHtml
{
    /// <summary>URL sintetico dentro il WebView off-screen per lo script Mermaid.</summary>
    public const string OffscreenMermaidSrc = "https://appassets.local/js/mermaid.min.js";

    /// <summary>
    /// Stesso script nel documento servito dalla stessa origine: percorso relativo.
    /// </summary>
    public const string SameOriginMermaidSrc = "/js/mermaid.min.js";

    /// <summary>
    /// Prefisso sintetico dei link ai file delle fonti nella vista off-screen
    /// (vedi <see cref="OffscreenFileUrl"/>).
    /// </summary>
    public const string OffscreenFileUrlBase = "https://kbfiles/";

    /// <summary>Tema del documento esportato.</summary>
    private const string Css = """
:root { color-scheme: light; }
* { box-sizing: border-box; }
body { font: 14px/1.55 -apple-system, "Segoe UI", Roboto, Helvetica, Arial, sans-serif;
       color: #1c2024; margin: 0; padding: 8px 4px; }
.chat-title { font-size: 20px; font-weight: 700; margin: 0 0 16px; padding-bottom: 8px;
              border-bottom: 2px solid #d8dde2; }
.turn { margin: 0 0 18px; }
.who { font-size: 11px; font-weight: 700; text-transform: uppercase; letter-spacing: .04em;
       color: #6b7682; margin-bottom: 4px; break-after: avoid; }
.turn.user { break-inside: avoid; }   /* il prompt è breve: tienilo unito */
.turn.user .content { background: #eef3f8; border: 1px solid #dbe3ea; border-radius: 10px;
                      padding: 8px 12px; white-space: pre-wrap; }
.turn.assistant .content { padding: 2px 0; }
.content p { margin: .5em 0; }
.content h1, .content h2, .content h3 { line-height: 1.3; margin: 1em 0 .4em; }
.content h1 { font-size: 18px; } .content h2 { font-size: 16px; } .content h3 { font-size: 14.5px; }
.content ul, .content ol { margin: .5em 0; padding-left: 1.4em; }
.content code { font-family: "Cascadia Code", Consolas, monospace; font-size: 12.5px;
                background: #f2f4f6; border-radius: 4px; padding: .08em .35em; }
.content pre { background: #f6f8fa; border: 1px solid #e2e7ec; border-radius: 8px;
               padding: 10px 12px; overflow: auto; page-break-inside: avoid; }
.content pre code { background: none; padding: 0; }
.content table { border-collapse: collapse; margin: .6em 0; font-size: 13px; break-inside: avoid; }
.content tr { break-inside: avoid; }
.content th, .content td { border: 1px solid #d8dde2; padding: 4px 8px; text-align: left; }
.content th { background: #f2f4f6; }
.content img, .content svg { max-width: 100%; }
.content blockquote { margin: .6em 0; padding: .2em .9em; border-left: 3px solid #cdd5dc; color: #4a545d; }
a.cite { font-size: .82em; font-weight: 600; color: #2b6cb0; text-decoration: none;
         vertical-align: super; }
/* Foto incorporata dalla risposta: `width` dell'embed rispettato, ma mai oltre la colonna. */
.content img.kb-embed { display: block; max-width: 100%; height: auto; margin: .6em 0;
                        border: 1px solid #d8dde2; border-radius: 6px; break-inside: avoid; }
/* Miniatura dentro il chip [n]: quadrata, allineata al testo, non alza l'interlinea. */
a.cite img.cite-thumb { width: 1.15em; height: 1.15em; object-fit: cover; border-radius: 3px;
                        border: 1px solid #d8dde2; vertical-align: -.2em; margin-right: .15em; }
.mermaid { margin: 1em 0; text-align: center; break-inside: avoid; }
.mermaid svg { max-width: 100%; height: auto; }
.refs { margin-top: 8px; font-size: 12px; }
.refs-h { font-weight: 700; color: #6b7682; text-transform: uppercase; font-size: 10.5px;
          letter-spacing: .04em; margin-bottom: 2px; }
.refs-list { list-style: none; margin: 0; padding: 0; color: #4a545d; }
.refs-list li { margin: 1px 0; }
.ref-n { font-weight: 600; color: #2b6cb0; }
.ref-w { color: #6b7682; }
@page { margin: 16mm 14mm; }
""";

    /// <summary>
    /// URL per un percorso <em>relativo agli asset</em> nella vista off-screen: il prefisso
    /// <see cref="OffscreenFileUrlBase"/> seguito dal percorso.
    /// </summary>
    public static string OffscreenFileUrl(string relativePath) => OffscreenFileUrlBase + relativePath;

    /// <summary>Off-screen: schema sintetico (vedi <see cref="OffscreenFileUrlBase"/>).</summary>
    public static string Build(string title, IEnumerable<ExportTurn> turns)
        => Build(title, turns, OffscreenMermaidSrc, null, OffscreenFileUrl);

    /// <summary>
    /// Renders the whole chat as one HTML string. Turns with blank text are skipped, so an empty
    /// turn never appears as an empty section. When images is null the default pipeline is used.
    /// When toFileUrl is null, embed sources stay as they are.
    /// </summary>
    public static string Build(string title, IEnumerable<ExportTurn> turns,
                               string mermaidSrc,
                               KbImageIndex? images = null,
                               Func<string, string>? toFileUrl = null)
    {
        // 4096 is only the starting capacity. The builder grows as long answers are appended.
        var b = new StringBuilder(4096);
        b.Append("<!DOCTYPE html><html lang=\"it\"><head><meta charset=\"utf-8\">");
        // The title is encoded both in the title tag and in the heading, so markup in a chat title
        // shows as text.
        b.Append("<title>").Append(Enc(title)).Append("</title>");
        b.Append("<style>").Append(Css).Append("</style></head><body>");
        b.Append("<h1 class=\"chat-title\">").Append(Enc(title)).Append("</h1>");

        foreach (var t in turns)
        {
            // A turn that is only whitespace (for example a reply still empty when exported) is
            // dropped together with its references.
            if (String.IsNullOrWhiteSpace(t.Text)) continue;
            b.Append("<section class=\"turn ").Append(t.IsUser ? "user" : "assistant").Append("\">");
            b.Append("<div class=\"who\">").Append(t.IsUser ? "Tu" : "Assistente").Append("</div>");

            // The user prompt is encoded first and the newlines are turned into br afterwards.
            // Doing it the other way round would let the encoder escape the br tags.
            if (t.IsUser)
            {
                // Il prompt dell'utente e' testo grezzo: niente markdown, come nella vista.
                b.Append("<div class=\"content\">").Append(Enc(t.Text).Replace("\n", "<br>")).Append("</div>");
            }
            else
            {
                // Answers go through the same Markdown, embed and citation pipeline as the
                // on-screen view, so links and images match the chat.
                b.Append("<div class=\"content\">")
                 .Append(ChatMarkdown.AnswerToHtml(t.Text, t.Citations, images, toFileUrl))
                 .Append("</div>");
            }

            // References are appended for user turns too. They only produce output when the turn
            // has citations.
            AppendRefs(b, t.Citations);
            b.Append("</section>");
        }

        // The script goes at the end of the body, so every .mermaid element and img already exists
        // when it runs.
        b.Append(MermaidScript(mermaidSrc));
        b.Append("</body></html>");
        return b.ToString();
    }

    /// <summary>
    /// Elenco delle fonti in chiaro sotto la risposta: numero, titolo e, se c'è, URL, pagina
    /// o sezione.
    /// </summary>
    private static void AppendRefs(StringBuilder sb, IReadOnlyList<Zenrelix.Engine.Ai.Citation> cites)
    {
        // With no citations no empty Riferimenti block is written.
        if (cites.Count == 0) return;
        sb.Append("<div class=\"refs\"><div class=\"refs-h\">Riferimenti</div><ol class=\"refs-list\">");
        // Citations are sorted by number, so the list reads [1], [2]… whatever order they were
        // stored in.
        foreach (var c in cites.OrderBy(c => c.Number))
        {
            // Only one detail is shown, with URL first, then page, then heading. For example Page
            // 12 with no URL gives "pag. 12". Page 0 or less counts as no page.
            var detail = !String.IsNullOrEmpty(c.Url)
                ? c.Url
                : c.Page > 0 ? $"pag. {c.Page}" : String.IsNullOrEmpty(c.Heading) ? "" : c.Heading;
            // The number is an int and needs no encoding. The title is encoded.
            sb.Append("<li><span class=\"ref-n\">[").Append(c.Number).Append("]</span> ")
              .Append(Enc(c.Title));
            if (detail.Length > 0)
                sb.Append(" — <span class=\"ref-w\">").Append(Enc(detail)).Append("</span>");
            sb.Append("</li>");
        }
        sb.Append("</ol></div>");
    }

    /// <summary>
    /// Mermaid renderizzato in-page, poi l'impostazione del readiness flag
    /// (<c>window.__zenrelixReady</c>).
    ///
    /// Readiness = ogni <c>img</c> caricata <b>e</b> ogni Mermaid renderizzato. È il segnale che
    /// permette alla vista di non stampare (o salvare il PDF) a metà; il timeout di sicurezza
    /// resta, per non lasciare l'export appeso se un embed è referenziato ma il file non c'è.
    /// </summary>
    private static string MermaidScript(string mermaidSrc) => $$"""
<script src="{{mermaidSrc}}"></script>
<script>
  (function () {
    function done() { window.__zenrelixReady = true; }

    // Immagini della conversazione: risolve quando TUTTE sono caricate (o hanno fallito: un
    // embed rotto non deve bloccare la stampa per sempre).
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
""";

    /// <summary>
    /// Nome file dal titolo: solo lettere, cifre, spazio, '-' e '_' (il resto diventa '_'),
    /// al massimo 60 caratteri; "chat" se il titolo è vuoto.
    /// </summary>
    public static string SafeFileName(string title)
    {
        // A null title counts as empty. It is trimmed first, so a title of only spaces falls back
        // to "chat".
        title = (title ?? "").Trim();
        if (title.Length == 0) title = "chat";
        var sb = new StringBuilder(title.Length);
        foreach (var c in title)
            sb.Append(Char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '_' ? c : '_');
        // Trimming again removes spaces at the ends that were left after replacement.
        var s = sb.ToString().Trim();
        // The cut at 60 chars can leave a trailing space, so the result is trimmed once more and
        // may end up shorter than 60.
        return s.Length <= 60 ? s : s[..60].Trim();
    }

    private static string Enc(string? s) => WebUtility.HtmlEncode(s);
}
