using System.Text.RegularExpressions;
using Markdig;
using Markdig.Helpers;
using Markdig.Parsers;
using Markdig.Renderers;
using Markdig.Renderers.Html;
using Markdig.Syntax;

namespace Zenrelix.Engine.Rendering;

// ---------------------------------------------------------------------------
// Callouts / admonitions — GitHub-flavoured alert blockquotes:
//
//     > [!WARNING] Attenzione
//     > Decidi il budget PRIMA della ricerca.
//
// Markdig has no built-in support, so this adds an extension. It works by
// inserting a custom block parser at the FRONT of the parser list: at a block
// position it claims a `>` line, and if that line is `[!TYPE] title` it opens a
// CalloutBlock (containing the rest of the quote) instead of letting Markdig
// treat it as an ordinary blockquote. Everything else falls through untouched.
// ---------------------------------------------------------------------------

public sealed class CalloutBlock : ContainerBlock
{
    public CalloutBlock(BlockParser parser) : base(parser) { }

    /// <summary>Lower-case kind as written by the author (e.g. note, tip, warning).</summary>
    public string Kind { get; set; } = "note";

    /// <summary>Author-written title, or <c>null</c> to use the kind's default label.</summary>
    public string? Title { get; set; }
}

/// <summary>
/// Opens a <see cref="CalloutBlock"/> for a <c>&gt; [!TYPE] title</c> line and lets
/// the quote's continuation lines (plain <c>&gt;</c>) run inside it. Deliberately
/// minimal — no nesting of quotes inside callouts, no lazy continuation (a line
/// must keep its own <c>&gt;</c>).
/// </summary>
public sealed partial class CalloutBlockParser : BlockParser
{
    /// <summary>
    /// Accepts an optional + or - right after the bracket and drops it; any letters count as a
    /// type, and unknown ones render as note.
    /// </summary>
    [GeneratedRegex("^\\[!(?<type>[A-Za-z]+)\\][+-]?\\s*(?<title>.*)$")]
    private static partial Regex Marker();

    public CalloutBlockParser() => OpeningCharacters = ['>'];

    public override BlockState TryOpen(BlockProcessor processor)
    {
        // Indented four or more columns, the `>` belongs to a code block, so the callout must not
        // claim it.
        if (processor.IsCodeIndent)  // a `    > …` code block stays as code
            return BlockState.None;

        // Reads a copy of the line to test for the marker without moving the processor; only a
        // match consumes input below.
        var line = processor.Line;
        line.NextChar();                                  // step past the `>`
        if (line.CurrentChar.IsSpaceOrTab()) line.NextChar();

        var match = Marker().Match(line.ToString());
        if (!match.Success) return BlockState.None;       // not a callout — plain quote path

        // Taken before consuming the `>` so the block's column and span start at the marker
        // itself.
        var column = processor.Column;
        var start = processor.Start;

        processor.NextChar();                             // consume the `>`
        if (processor.CurrentChar.IsSpaceOrTab()) processor.NextColumn();

        var title = match.Groups["title"].Value.Trim();
        var block = new CalloutBlock(this)
        {
            Kind = match.Groups["type"].Value.ToLowerInvariant(),
            Title = title.Length > 0 ? title : null,
            Column = column,
            Span = new SourceSpan(start, processor.Line.End),
        };

        processor.NewBlocks.Push(block);
        // The marker line holds only kind and title, so it is discarded rather than parsed as body
        // text.
        return BlockState.ContinueDiscard;                // marker line consumed; body starts next
    }

    public override BlockState TryContinue(BlockProcessor processor, Block block)
    {
        if (processor.IsCodeIndent) return BlockState.None;

        // Without lazy continuation, a line lacking `>` ends the callout even if it would extend a
        // paragraph.
        if (processor.CurrentChar != '>')
        {
            // A blank line closes the callout; any other line without `>` is not part of it.
            return processor.IsBlankLine ? BlockState.BreakDiscard : BlockState.None;
        }

        // Strips the `>` and one following space or tab so the body is parsed as if unquoted.
        processor.NextChar();
        if (processor.CurrentChar.IsSpaceOrTab()) processor.NextColumn();

        return BlockState.Continue;                       // loop keeps parsing the body
    }
}

/// <summary>
/// Renders a <see cref="CalloutBlock"/> as a styled <c>&lt;div&gt;</c>: a coloured
/// title row (emoji + label) above the rendered body. Styling lives in the
/// stylesheet, so editor and reader look the same.
/// </summary>
public sealed class CalloutHtmlRenderer : HtmlObjectRenderer<CalloutBlock>
{
    protected override void Write(HtmlRenderer renderer, CalloutBlock obj)
    {
        // Normalized here rather than at parse time, so Kind keeps what the author wrote while CSS
        // class, emoji and label use the canonical kind.
        var kind = CalloutStyles.Normalize(obj.Kind);

        renderer.EnsureLine();
        renderer.Write("<div class=\"callout callout-").Write(kind).Write("\">");
        renderer.Write("<div class=\"callout-title\">");
        renderer.Write(CalloutStyles.Emoji(kind)).Write(' ');
        // Author titles are escaped; the default labels are fixed strings.
        renderer.WriteEscape(obj.Title ?? CalloutStyles.DefaultTitle(kind));
        renderer.Write("</div>");
        renderer.Write("<div class=\"callout-body\">");
        renderer.WriteChildren(obj);
        renderer.Write("</div></div>");
        renderer.EnsureLine();
    }
}

/// <summary>
/// The callout extension: parser at the front of the block list (so `>` lines are
/// seen before the generic blockquote parser) plus its HTML renderer.
/// </summary>
public sealed class CalloutExtension : IMarkdownExtension
{
    public void Setup(MarkdownPipelineBuilder pipeline)
    {
        // Inserted at index 0 so `>` lines reach this parser before the blockquote parser; the
        // Contains check makes repeated Setup calls harmless.
        if (!pipeline.BlockParsers.Contains<CalloutBlockParser>())
            pipeline.BlockParsers.Insert(0, new CalloutBlockParser());
    }

    public void Setup(MarkdownPipeline pipeline, IMarkdownRenderer renderer)
    {
        // Inserted first so this renderer is chosen over any general container renderer for
        // CalloutBlock.
        if (renderer is HtmlRenderer html && !html.ObjectRenderers.Contains<CalloutHtmlRenderer>())
            html.ObjectRenderers.Insert(0, new CalloutHtmlRenderer());
    }
}

/// <summary>
/// Shared knowledge about callout kinds and the alias → kind map,
/// kept in one place so the Markdig renderer and the WYSIWYG editor always agree.
/// </summary>
public static class CalloutStyles
{
    /// <summary>
    /// Alias names and GitHub alert names → canonical kind.
    /// Unknown values fall back to the neutral <c>note</c> style.
    /// </summary>
    private static readonly Dictionary<string, string> Aliases =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["info"] = "info",
            ["note"] = "note",
            ["tip"] = "tip", ["hint"] = "tip",
            ["important"] = "important",
            ["warning"] = "warning", ["caution"] = "warning",
            ["question"] = "question", ["faq"] = "question", ["help"] = "question",
            ["quote"] = "quote", ["cite"] = "quote",
        };

    /// <summary>Map an authored kind (case-insensitive, with aliases) to a canonical one.</summary>
    public static string Normalize(string kind) =>
        Aliases.TryGetValue(kind, out var canonical) ? canonical : "note";

    /// <summary>The emoji drawn in the callout's title row for a (canonical) kind.</summary>
    public static string Emoji(string kind) => kind switch
    {
        "info" => "ℹ️",
        "tip" => "💡",
        "important" => "⚠️",
        "warning" => "🚨",
        "question" => "❓",
        "quote" => "💬",
        _ => "📝",
    };

    /// <summary>Default title when the author didn't supply one (`> [!WARNING]` alone).</summary>
    public static string DefaultTitle(string kind) => kind switch
    {
        "info" => "Info",
        "tip" => "Suggerimento",
        "important" => "Importante",
        "warning" => "Attenzione",
        "question" => "Domanda",
        "quote" => "Citazione",
        _ => "Nota",
    };
}
