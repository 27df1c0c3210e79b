using System.Net;
using System.Text.RegularExpressions;
using Zenrelix.Engine.Navigation;

namespace Zenrelix.Ui.Services;

/// <summary>
/// Post-passo dell'HTML prodotto da Markdig (note, anteprime della redazione, risposte AI):
/// i blocchi ```html / ```svg diventano grafica vera, script e gestori JavaScript vengono
/// rimossi, e gli id dei titoli seguono <see cref="HeadingSlug"/> così che le ancore delle
/// citazioni (<c>__note?name=…&amp;anchor=…</c>) trovino il loro titolo.
/// </summary>
public static partial class HtmlRender
{
    [GeneratedRegex("<pre><code class=\"language-(?:html|svg)\">(?<code>[\\s\\S]*?)</code></pre>", RegexOptions.IgnoreCase)]
    private static partial Regex DiagramBlock();

    [GeneratedRegex("<script\\b[\\s\\S]*?(?:</script\\s*>|$)", RegexOptions.IgnoreCase)]
    private static partial Regex Script();

    [GeneratedRegex("<[a-zA-Z][^>]*>")]
    private static partial Regex OpenTag();

    [GeneratedRegex("\\s+on[a-zA-Z]+\\s*=\\s*(?:\"[^\"]*\"|'[^']*'|[^\\s>]+)", RegexOptions.IgnoreCase)]
    private static partial Regex EventAttr();

    [GeneratedRegex("(?<=\\s(?:href|src|xlink:href)\\s*=\\s*[\"']?)\\s*javascript:", RegexOptions.IgnoreCase)]
    private static partial Regex JsUrl();

    [GeneratedRegex("<h(?<l>[1-6]) id=\"[^\"]*\"(?<rest>[^>]*)>(?<text>[\\s\\S]*?)</h\\k<l>>")]
    private static partial Regex Heading();

    [GeneratedRegex("<[^>]*>")]
    private static partial Regex AnyTag();

    public static string Process(string html)
    {
        if (string.IsNullOrEmpty(html)) return html ?? "";

        // Diagrams drawn by the model (or the author) arrive as escaped code: decoded, they render
        // as the markup they describe. Mermaid needs nothing here: Markdig already emits it as
        // <pre class="mermaid">.
        html = DiagramBlock().Replace(html, m =>
            "<div class=\"kb-diagram\">" + WebUtility.HtmlDecode(m.Groups["code"].Value) + "</div>");

        // No script runs from rendered content: script elements go, and so do inline handlers and
        // javascript: URLs inside tags (escaped text in code blocks is not a tag and stays).
        html = Script().Replace(html, "");
        html = OpenTag().Replace(html, m => JsUrl().Replace(EventAttr().Replace(m.Value, ""), "#"));

        // Markdig's ids fold accents to ASCII and keep '_' and '.'; anchors are built with
        // HeadingSlug, so the ids are rebuilt from the heading's text (a slug holds only letters,
        // digits and dashes: it needs no escaping). Repeats get -1, -2, …
        var used = new HashSet<string>(StringComparer.Ordinal);
        return Heading().Replace(html, m =>
        {
            var id = HeadingSlug.Make(WebUtility.HtmlDecode(AnyTag().Replace(m.Groups["text"].Value, "")));
            if (id.Length == 0) return m.Value;
            var unique = id;
            for (var n = 1; !used.Add(unique); n++) unique = id + "-" + n;
            var l = m.Groups["l"].Value;
            return $"<h{l} id=\"{unique}\"{m.Groups["rest"].Value}>{m.Groups["text"].Value}</h{l}>";
        });
    }
}
