using System.Text.RegularExpressions;
using Markdig;
using Markdig.Helpers;
using Markdig.Parsers;
using Markdig.Renderers;
using Markdig.Renderers.Html;
using Markdig.Syntax.Inlines;

namespace Zenrelix.Engine.Rendering;

/// <summary>
/// Parses <c>[[Note name|label]]</c> wikilinks. Supports an optional
/// <c>#Heading</c> anchor and a <c>|label</c> alias, mirroring the Obsidian syntax.
/// </summary>
public sealed class WikilinkInlineParser : InlineParser
{
    private readonly IWikilinkResolver _resolver;
    private readonly IEmbedResolver? _embedResolver;

    public WikilinkInlineParser(IWikilinkResolver resolver, IEmbedResolver? embedResolver = null)
    {
        _resolver = resolver;
        _embedResolver = embedResolver;
        // Handles "!" too, so an image embed still parses when only this extension is installed.
        OpeningCharacters = ['[', '!'];
    }

    public override bool Match(InlineProcessor processor, ref StringSlice slice)
    {
        // A `!` can only open an image embed.
        if (slice.CurrentChar == '!')
        {
            var embed = ImageEmbedSyntax.TryMatch(ref slice, _embedResolver);
            if (embed is null)
                return false;
            processor.Inline = embed;
            return true;
        }

        // Current char is "[", so this checks for a second "[".
        if (slice.PeekChar() != '[')
            return false;

        // The inner text starts right after "[[".
        var text = slice.Text;
        var innerStart = slice.Start + 2;
        var innerEnd = slice.End;

        // Find the closing "]]" without crossing a newline.
        var closeIndex = -1;
        for (var i = innerStart; i < innerEnd; i++)
        {
            var ch = text[i];
            if (ch == '\n')
                return false;
            if (ch == ']' && i + 1 <= innerEnd && text[i + 1] == ']')
            {
                closeIndex = i;
                break;
            }
        }

        // "[[]]" is not a wikilink and falls through to the standard link parser.
        if (closeIndex < 0 || closeIndex == innerStart)
            return false;

        var inner = text.Substring(innerStart, closeIndex - innerStart);

        // Split off the optional "|label" alias.
        string? label = null;
        var targetPart = inner;
        var pipe = inner.IndexOf('|');
        if (pipe >= 0)
        {
            label = inner[(pipe + 1)..].Trim();
            // Classic Obsidian escapes the pipe inside tables as "\|".
            targetPart = inner[..pipe].TrimEnd('\\');
        }

        // Split off the optional "#Heading" anchor.
        string? anchor = null;
        var target = targetPart;
        var hash = targetPart.IndexOf('#');
        if (hash >= 0)
        {
            anchor = targetPart[(hash + 1)..].Trim();
            // Anchor splits at the first "#": "Note#A#B" gives name "Note" and anchor "A#B".
            target = targetPart[..hash];
        }

        target = target.Trim();

        // Strip a leading path / .md extension from the lookup name.
        var lookupName = target;
        var slash = lookupName.LastIndexOfAny(['/', '\\']);
        if (slash >= 0)
            lookupName = lookupName[(slash + 1)..];
        // Example: "docs/Setup.md#Install" yields lookup "Setup", display "Setup › Install".
        if (lookupName.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
            lookupName = lookupName[..^3];

        var display = !string.IsNullOrEmpty(label)
            ? label!
            : anchor is not null && anchor.Length > 0
                ? lookupName + " › " + anchor
                : lookupName;

        // The resolver receives the trimmed name with folder and ".md" kept, not the stripped
        // lookupName.
        var slug = string.IsNullOrEmpty(target) ? null : _resolver.Resolve(target);

        // Consume the closing "]]".
        slice.Start = closeIndex + 2;

        processor.Inline = new WikilinkInline
        {
            LookupName = lookupName,
            Anchor = anchor is { Length: > 0 } ? anchor : null,
            Display = display,
            ResolvedSlug = slug,
        };
        return true;
    }
}
