using Markdig;
using Markdig.Renderers;
using Markdig.Renderers.Html;

namespace Zenrelix.Engine.Rendering;

/// <summary>
/// Pipeline extension that adds <c>![[image.png|width]]</c> image-embed syntax without
/// wikilink parsing — note links are left untouched.
/// </summary>
public sealed class ImageEmbedExtension(
    IEmbedResolver? embedResolver = null) : IMarkdownExtension
{
    public void Setup(MarkdownPipelineBuilder pipeline)
    {
        // Parser goes first so "![[" is tried before the standard image syntax handles "![".
        if (!pipeline.InlineParsers.Contains<ImageEmbedInlineParser>())
            pipeline.InlineParsers.Insert(0, new ImageEmbedInlineParser(embedResolver));
    }

    public void Setup(MarkdownPipeline pipeline, IMarkdownRenderer renderer)
    {
        if (renderer is not HtmlRenderer html)
            return;
        if (!html.ObjectRenderers.Contains<ImageEmbedHtmlRenderer>())
            html.ObjectRenderers.Insert(0, new ImageEmbedHtmlRenderer());
    }
}
