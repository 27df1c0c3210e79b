using Markdig.Helpers;
using Markdig.Parsers;
using Markdig.Syntax.Inlines;

namespace Zenrelix.Engine.Rendering;

/// <summary>One <c>![[…]]</c> image occurrence, in document order.</summary>
public sealed class ImageEmbedInline : LeafInline
{
    public required string Target { get; init; }

    public required string Alt { get; init; }

    public int? Width { get; init; }

    /// <summary>App-relative path of the image, or <c>null</c> when broken.</summary>
    public string? ResolvedPath { get; init; }

    /// <summary>Source text — emitted verbatim if the embed can't be rendered as an image.</summary>
    public required string RawText { get; init; }

    public bool IsBroken => ResolvedPath is null;
}

/// <summary>
/// Parses an Obsidian-style image embed <c>![[image.png]]</c> (alt text or width ride after
/// the first pipe).
/// </summary>
public sealed class ImageEmbedInlineParser : InlineParser
{
    private readonly IEmbedResolver? _embedResolver;

    public ImageEmbedInlineParser(IEmbedResolver? embedResolver = null)
    {
        _embedResolver = embedResolver;
        // Only "!" triggers this parser; a plain "[[" is left to other parsers.
        OpeningCharacters = ['!'];
    }

    public override bool Match(InlineProcessor processor, ref StringSlice slice)
    {
        var embed = ImageEmbedSyntax.TryMatch(ref slice, _embedResolver);
        if (embed is null)
            return false;
        processor.Inline = embed;
        return true;
    }
}

/// <summary>Shared image-embed syntax matcher (used by both inline parsers).</summary>
internal static class ImageEmbedSyntax
{
    /// <summary>Consumes <c>![[target|alt-or-width]]</c> on a match, returning the resolved node.</summary>
    public static ImageEmbedInline? TryMatch(ref StringSlice slice, IEmbedResolver? embedResolver)
    {
        // Already at "![[": `!` current, then `[` `[`.
        if (slice.PeekChar(1) != '[' || slice.PeekChar(2) != '[')
            return null;

        var text = slice.Text;
        var innerStart = slice.Start + 3;
        var end = slice.End;

        var closeIndex = -1;
        for (var i = innerStart; i < end; i++)
        {
            var ch = text[i];
            // Embeds never span lines; a newline before "]]" rejects the match.
            if (ch == '\n')
                return null;
            // The loop stops before end, so text[i + 1] is at most the last char of the slice.
            if (ch == ']' && i + 1 <= end && text[i + 1] == ']')
            {
                closeIndex = i;
                break;
            }
        }

        // "![[]]" is rejected, leaving the text for the normal parsers.
        if (closeIndex < 0 || closeIndex == innerStart)
            return null;

        var inner = text.Substring(innerStart, closeIndex - innerStart);
        var raw = text.Substring(slice.Start, (closeIndex + 2) - slice.Start);
        // The slice is advanced only on success, past the closing "]]".
        slice.Start = closeIndex + 2;
        return Build(inner, raw, embedResolver);
    }

    /// <summary>Builds the node from the raw inner text: <c>target</c>, <c>target|alt</c> or <c>target|220</c>.</summary>
    public static ImageEmbedInline Build(string inner, string raw, IEmbedResolver? embedResolver)
    {
        var targetPart = inner;
        string? secondPart = null;
        var pipe = inner.IndexOf('|');
        if (pipe >= 0)
        {
            secondPart = inner[(pipe + 1)..].Trim();
            // Backslash before the pipe is dropped so table-escaped "\|" works.
            targetPart = inner[..pipe].TrimEnd('\\');
        }

        var target = targetPart.Trim();

        int? width = null;
        string? alt = null;
        if (!string.IsNullOrEmpty(secondPart))
        {
            // Only a positive plain digit string is a width: "220" is a width, "+220", "0" or "2
            // 20" become alt text.
            if (int.TryParse(secondPart, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var widthValue) && widthValue > 0)
                width = widthValue;
            else
                alt = secondPart;
        }

        // Default alt = file name without extension (human readable), like Obsidian.
        var fileName = target;
        // Default alt example: "img/Cat photo.png" gives "Cat photo"; ".hidden" keeps its dot
        // because dot must be after index 0.
        var slash = fileName.LastIndexOfAny(['/', '\\']);
        if (slash >= 0)
            fileName = fileName[(slash + 1)..];
        var dot = fileName.LastIndexOf('.');
        if (dot > 0)
            fileName = fileName[..dot];

        // With no resolver every embed is broken and renders as its raw text.
        var resolved = string.IsNullOrEmpty(target) ? null : embedResolver?.ResolveImage(target);

        return new ImageEmbedInline
        {
            Target = target,
            Alt = alt ?? fileName,
            Width = width,
            ResolvedPath = resolved,
            RawText = raw,
        };
    }
}
