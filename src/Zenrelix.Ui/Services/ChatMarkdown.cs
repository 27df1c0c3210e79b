using System.Text.Json;
using Zenrelix.Engine.Rendering;
using Markdig;

namespace Zenrelix.Ui.Services;

/// <summary>
/// Markdown delle risposte AI → HTML. Il markdown è abilitato dalle estensioni avanzate
/// (tabelle, elenchi, code fence), l'HTML passa da <see cref="HtmlRender"/> e i [n] delle
/// citazioni diventano link cliccabili.
/// </summary>
public static class ChatMarkdown
{
    /// <summary>
    /// This is shared by every answer without an image index. A built MarkdownPipeline is read-only
    /// and can be reused.
    /// </summary>
    public static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
        .UseAdvancedExtensions()
        .Build();

    /// <summary>
    /// <paramref name="toFileUrl"/> ("percorso relativo → URL", dalla piattaforma) viene passato
    /// SIA al render degli embed SIA al chip citazione — chiamanti che ne omettono uno vedono
    /// le foto dell'embed inconsistenti col riferimento [n].
    /// </summary>
    public static string AnswerToHtml(string md, IReadOnlyList<Zenrelix.Engine.Ai.Citation> cites,
                                      KbImageIndex? images = null, Func<string, string>? toFileUrl = null)
    {
        // Il modello può incapsulare l'intera risposta in un fence (chat.md): senza questo
        // passa per Markdig e diventa un <pre><code>.
        md = Zenrelix.Engine.Ai.NoteMarkdownParser.UnwrapForDisplay(md);
        // An image index brings its own pipeline, which is what handles embeds. Without one,
        // embeds render as plain Markdown.
        var html = Markdig.Markdown.ToHtml(md, images?.Pipeline ?? Pipeline);
        // Post-processing runs on the Markdig output before URLs are rewritten and before
        // citations become links.
        html = HtmlRender.Process(html);
        // Embed src rewriting only happens when a URL mapper is given. Otherwise relative paths
        // stay in the HTML.
        if (toFileUrl is not null)
            html = KbFileUrls.ComposeEmbedSrc(html, toFileUrl);   // src relativo → URL della piattaforma
        // Citations become links last, once all other HTML rewriting is done.
        return ChatHtml.Linkify(html, cites, images is null ? null : images.ImageForNote, toFileUrl);
    }

    /// <summary>
    /// I [n] nel testo → link cliccabili, senza immagini né URL di file.
    /// </summary>
    public static string Linkify(string html, IReadOnlyList<Zenrelix.Engine.Ai.Citation> cites)
        => ChatHtml.Linkify(html, cites, null, null);

    /// <summary>Citazioni salvate col messaggio (KbChatTurn.SourcesJson).</summary>
    public static IReadOnlyList<Zenrelix.Engine.Ai.Citation> ParseCitations(string? json)
    {
        // Null, empty or blank JSON gives an empty list without attempting a parse.
        if (String.IsNullOrWhiteSpace(json)) return Array.Empty<Zenrelix.Engine.Ai.Citation>();
        try
        {
            // A root that is not an array, a missing n, slug or title, or a number of the wrong
            // type all throw. The catch then turns that into an empty list, so a single bad entry
            // discards every citation.
            using var doc = JsonDocument.Parse(json);
            var list = new List<Zenrelix.Engine.Ai.Citation>();
            foreach (var it in doc.RootElement.EnumerateArray())
                list.Add(new Zenrelix.Engine.Ai.Citation(
                    it.GetProperty("n").GetInt32(),
                    it.GetProperty("slug").GetString() ?? "",
                    it.GetProperty("title").GetString() ?? "",
                    it.TryGetProperty("heading", out var h) ? h.GetString() ?? "" : "",
                    Page: it.TryGetProperty("page", out var pg) ? pg.GetInt32() : 0,
                    Url:  it.TryGetProperty("url",  out var u)  ? u.GetString()   : null));
            // Missing heading gives an empty string, missing page gives 0, and missing url gives
            // null.
            return list;
        }
        catch { return Array.Empty<Zenrelix.Engine.Ai.Citation>(); }
    }

}
