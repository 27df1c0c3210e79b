/*
 * Writes a wikilink node as an anchor to the app's note deep link, marking unresolved links with a
 * broken class and a title.
 */
using Markdig.Renderers;
using Markdig.Renderers.Html;

namespace Zenrelix.Engine.Rendering;

/// <summary>Renders a <see cref="WikilinkInline"/> as an in-app navigation anchor.</summary>
public sealed class WikilinkHtmlRenderer : HtmlObjectRenderer<WikilinkInline>
{
    protected override void Write(HtmlRenderer renderer, WikilinkInline link)
    {
        // An unresolved link falls back to its lookup name, so broken links still carry the name
        // written in the note.
        var deepLink = $"https://{HtmlTemplate.VirtualHost}/__note?name=" + Uri.EscapeDataString(link.ResolvedSlug ?? link.LookupName);
        renderer.Write("<a class=\"")
                .Write(link.IsBroken ? "wikilink broken" : "wikilink")
                .Write("\" href=\"")
                .Write(deepLink);
        // An empty anchor adds no parameter; the name and the anchor are URI-escaped.
        if (link.Anchor is { Length: > 0 } anchor)
            renderer.Write("&anchor=").Write(Uri.EscapeDataString(link.Anchor));
        renderer.Write("\"");
        if (link.IsBroken)
            renderer.Write(" title=\"Nota non trovata\"");
        renderer.Write(">");
        renderer.WriteEscape(link.Display);
        renderer.Write("</a>");
    }
}
