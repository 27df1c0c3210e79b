/*
 * Adds the wikilink parser and the wikilink and image-embed HTML renderers to a Markdig pipeline,
 * once each. The parser also handles image embeds through the optional embed resolver.
 */
using Markdig;
using Markdig.Renderers;
using Markdig.Renderers.Html;

namespace Zenrelix.Engine.Rendering;

/// <summary>
/// Pipeline extension that adds Obsidian-style <c>[[wikilink]]</c> and image-embed
/// <c>![[image.png|width]]</c> syntax.
/// </summary>
public sealed class WikilinkExtension(
    IWikilinkResolver resolver,
    IEmbedResolver? embedResolver = null) : IMarkdownExtension
{
    public void Setup(MarkdownPipelineBuilder pipeline)
    {
        // Insert before the default link/code parsers so "[[" wins.
        if (!pipeline.InlineParsers.Contains<WikilinkInlineParser>())
            pipeline.InlineParsers.Insert(0, new WikilinkInlineParser(resolver, embedResolver));
    }

    public void Setup(MarkdownPipeline pipeline, IMarkdownRenderer renderer)
    {
        if (renderer is not HtmlRenderer html)
            return;
        if (!html.ObjectRenderers.Contains<WikilinkHtmlRenderer>())
            html.ObjectRenderers.Insert(0, new WikilinkHtmlRenderer());
        // Both renderers are inserted at the front of the list, ahead of the built-in ones. The
        // Contains checks stop a repeated Setup from adding a second copy.
        if (!html.ObjectRenderers.Contains<ImageEmbedHtmlRenderer>())
            html.ObjectRenderers.Insert(0, new ImageEmbedHtmlRenderer());
    }
}
