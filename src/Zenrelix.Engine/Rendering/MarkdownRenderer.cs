using System.Net;
using System.Text.RegularExpressions;
using Markdig;
using Markdig.Syntax;

namespace Zenrelix.Engine.Rendering;

/// <summary>
/// Renders the small Markdown dialect used in the knowledge base (headings, front-matter,
/// wikilinks) to HTML for the in-app reader. Two pipelines are kept: the full one for
/// display and a plain one for text extraction.
/// </summary>
public sealed partial class MarkdownRenderer
{
    private readonly MarkdownPipeline _html;
    private readonly MarkdownPipeline _plain;
    private readonly IWikilinkResolver _resolver;

    public MarkdownRenderer(
        IWikilinkResolver resolver,
        IEmbedResolver? embedResolver = null)
    {
        // The same resolver serves both wikilinks in the parser and relative hrefs in
        // RewriteRelativeLinks.
        _resolver = resolver;

        // Display path: callouts, wikilinks and image embeds; images are emitted as
        // `data-kbfile` placeholders (see KbFileUrls).
        _html = new MarkdownPipelineBuilder()
            .UseAdvancedExtensions()
            .UseYamlFrontMatter()
            .Use(new CalloutExtension())
            .Use(new WikilinkExtension(resolver, embedResolver))
            .Build();

        // Plain-text path: no wikilink or image-embed parsing.
        _plain = new MarkdownPipelineBuilder()
            .UseAdvancedExtensions()
            .UseYamlFrontMatter()
            .Build();
    }

    /// <summary>
    /// Renders the note body to HTML (YAML front-matter is not emitted) and rewrites
    /// relative links into in-app note links.
    /// </summary>
    public string RenderBody(string markdown) =>
        RewriteRelativeLinks(Markdown.ToHtml(markdown, _html));

    /// <summary>
    /// Only matches anchors whose first attribute is a double-quoted href, the form Markdig writes
    /// for links; wikilink anchors start with class and are skipped.
    /// </summary>
    [GeneratedRegex("<a href=\"(?<u>[^\"]*)\"")]
    private static partial Regex AnchorHref();

    /// <summary>
    /// Markdown notes link to one another with plain relative hrefs
    /// (<c>[notes](Other+Note.md)</c>), which don't resolve against the app's virtual host.
    /// Rewrite every relative href into an app-internal deep link
    /// (<c>appassets.local/__note?name=…</c>) that the shell opens as a note. Anchors,
    /// absolute URLs, <c>mailto:</c> and <c>tel:</c> links are left untouched.
    /// </summary>
    private string RewriteRelativeLinks(string html) =>
        AnchorHref().Replace(html, m =>
        {
            // The href is HTML-decoded before testing and resolving, so "&amp;" in a name resolves
            // as "&".
            var href = WebUtility.HtmlDecode(m.Groups["u"].Value);
            if (href.Length == 0 || href[0] == '#'
                || href.Contains("://", StringComparison.Ordinal)
                || href.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)
                || href.StartsWith("tel:", StringComparison.OrdinalIgnoreCase))
                return m.Value;

            // Split off the `#fragment` so section links like `Foo.md#Video` still
            // resolve the note and keep the section as an anchor.
            var fragment = "";
            var split = href.IndexOf('#');
            if (split >= 0)
            {
                fragment = href[(split + 1)..];
                href = href[..split];
            }
            // A pure "#fragment" is caught above; this catches nothing-but-empty names after the
            // split.
            if (href.Length == 0)
                return m.Value;

            // Resolve the full link text, spaces intact (a percent-encoded href is decoded first).
            href = Uri.UnescapeDataString(href);
            var resolved = _resolver.Resolve(href);
            var broken = resolved is null;
            // An unresolved link still gets a deep link using its raw text, marked broken.
            resolved ??= href;
            var deepLink = $"https://{HtmlTemplate.VirtualHost}/__note?name=" + Uri.EscapeDataString(resolved.Trim())
                + (fragment.Length > 0 ? "&anchor=" + Uri.EscapeDataString(fragment) : "");
            var title = broken ? " title=\"Nota non trovata\"" : "";
            // The replacement rewrites only the opening of the tag; the remaining attributes and
            // the closing ">" come from the original match.
            return $"<a class=\"wikilink{(broken ? " broken" : "")}\" href=\"{deepLink}\"{title}";
        });

    /// <summary>Returns the note content as plain text, without any Markdown markup.</summary>
    public string ToPlainText(string markdown) => Markdown.ToPlainText(markdown, _plain);

    public IReadOnlyList<WikilinkInline> ExtractWikilinks(string markdown)
    {
        // Parsing with the display pipeline is required: the plain pipeline has no wikilink parser
        // and would find none.
        var document = Markdown.Parse(markdown, _html);
        return document.Descendants<WikilinkInline>().ToList();
    }

    public IReadOnlyList<ImageEmbedInline> ExtractImageEmbeds(string markdown)
    {
        // Same reason as ExtractWikilinks; the resolver is also called during this parse.
        var document = Markdown.Parse(markdown, _html);
        return document.Descendants<ImageEmbedInline>().ToList();
    }
}
