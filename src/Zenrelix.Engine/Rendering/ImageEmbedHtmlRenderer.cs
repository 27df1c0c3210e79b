using System.Globalization;
using Markdig.Renderers;
using Markdig.Renderers.Html;

namespace Zenrelix.Engine.Rendering;

/// <summary>Renders an <see cref="ImageEmbedInline"/> as an <c>&lt;img&gt;</c> tag.</summary>
/// <remarks>
/// Resolved embeds render as <c>data-kbfile</c> placeholders without a <c>src</c>;
/// <see cref="KbFileUrls.ComposeEmbedSrc"/> turns them into real image URLs.
/// </remarks>
public sealed class ImageEmbedHtmlRenderer : HtmlObjectRenderer<ImageEmbedInline>
{
    protected override void Write(HtmlRenderer renderer, ImageEmbedInline embed)
    {
        var src = embed.ResolvedPath;
        // Broken embeds emit their escaped source text instead of an image.
        if (src is null or { Length: 0 })
        {
            // Unresolvable embed → show the source text unchanged (matches Obsidian).
            renderer.WriteEscape(embed.RawText);
            return;
        }

        renderer.Write("<img class=\"kb-embed\" data-kbfile=\"");
        // Path goes into data-kbfile, not src; ComposeEmbedSrc must run before display or the
        // image shows nothing.
        renderer.WriteEscape(src);
        renderer.Write("\" alt=\"");
        renderer.WriteEscape(embed.Alt);
        renderer.Write("\"");
        if (embed.Width is { } width)
            renderer.Write(" width=\"").Write(width.ToString(CultureInfo.InvariantCulture)).Write("\"");
        renderer.Write(" loading=\"lazy\">");
    }
}
