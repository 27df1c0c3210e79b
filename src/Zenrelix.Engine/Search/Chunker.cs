using Zenrelix.Engine.Content;
using System.Text.RegularExpressions;

namespace Zenrelix.Engine.Search;

/// <summary>A piece of a document that gets embedded and retrieved on its own.</summary>
public sealed record Chunk(
    string Slug, string Heading, string Text, bool IsManual, int Page = 0);

/// <summary>
/// Splits a document into retrieval chunks the way our author writes it.
///
/// Embedding the whole page as one vector is the easy path and it's a bad trade: a page is usually one
/// <c>##</c> plus every <c>###</c> under it, so a single vector averages out and matches "sort of about this"
/// as strongly as "definitely about this". Splitting on the headings the author already put there gives each
/// vector one idea, and it's free—no model, no tokenizer, deterministic.
/// </summary>
public static partial class Chunker
{
    // A few over-long paragraphs would otherwise be hard-truncated by the model's 512-token limit.
    // Chars, not tokens: deterministic and no tokenizer dependency.
    private const int TargetChars = 700;  // keep accumulating until we reach here
    /// <summary>
    /// With TargetChars 700 and MaxChars 1100, a chunk flushes once it reaches 700 chars, so
    /// MaxChars only bites when one block would push past 1100 before that.
    /// </summary>
    private const int MaxChars = 1100;    // hard ceiling before we split a single run-on paragraph

    /// <summary>一份文件切成 chunk。圖檔文件沒有內文可切、回空清單；其他走 markdown 段落切分。</summary>
    public static IReadOnlyList<Chunk> Split(KbDocument doc)
        => doc.Kind != DocKind.Image
            ? Split(doc.Slug, doc.Title, doc.Body, doc.IsManual)
            : Array.Empty<Chunk>();

    /// <summary>
    /// PDF 切 chunk：逐頁 <see cref="Split(string,string,string,bool)"/>、每個 chunk 標上該頁號（1 起算）。
    /// 調用端（<see cref="DocIndexer.Build"/>）會把 Page 與 embedding 一起寫進快取，citation 才能指到第幾頁。
    /// </summary>
    public static IReadOnlyList<Chunk> SplitPdf(string slug, string title, IReadOnlyList<(int Page, string Text)> pages)
    {
        var list = new List<Chunk>();
        foreach (var (page, text) in pages)
        {
            // Blank pages produce nothing; page numbers of kept chunks still match the source
            // page.
            if (string.IsNullOrWhiteSpace(text)) continue;
            foreach (var c in Split(slug, title, text, isManual: true))
                list.Add(c with { Page = page });
        }
        // 全空（圖檔型 PDF）保留一個可檢索到標題的 fallback chunk，跟一般文件 zero-chunk fallback 一致
        if (list.Count == 0) list.Add(new Chunk(slug, title, title, IsManual: true, Page: 0));
        return list;
    }

    public static IReadOnlyList<Chunk> Split(string slug, string title, string body, bool isManual)
    {
        var chunks = new List<Chunk>();
        string heading = title;                        // running context
        var blocks = new List<string>();
        int currentLen = 0;
        int carried = 0;                               // 1 while blocks[0] is the overlap of the previous chunk

        void Flush()
        {
            if (blocks.Count == 0) return;
            var text = string.Join("\n\n", blocks).Trim();
            // The carried overlap alone would only repeat the previous chunk.
            if (text.Length > 0 && blocks.Count > carried)
                chunks.Add(new Chunk(slug, heading, text, isManual));
            blocks.Clear();
            currentLen = 0;
            carried = 0;
        }

        // Paragraphs and nothing else.
        // One chunk = the paragraphs under one heading, until adding another would cross MaxChars.
        // Once a chunk reaches TargetChars, its last paragraph is carried into the next chunk as overlap.
        // The heading is metadata on the chunk, not part of its text.
        foreach (var (setHeading, paragraph) in Paragraphs(body))
        {
            // A heading flushes the open chunk, so no chunk ever spans two headings, and overlap
            // is not carried across a heading.
            if (setHeading is not null) { Flush(); heading = setHeading; continue; }

            foreach (var text in SplitLong(paragraph!))
            {
                // The blocks.Count check keeps one oversized block from flushing an empty chunk;
                // SplitLong already caps each block at MaxChars.
                if (currentLen + text.Length > MaxChars && blocks.Count > 0)
                    Flush();

                blocks.Add(text);
                // The +2 counts the separator for every block, including the last, so currentLen
                // runs 2 over the joined length.
                currentLen += text.Length + 2;      // +2 for the "\n\n" later

                // Example: blocks of 400 and 350 give 402 + 352 = 754, which is at least 700, so
                // the chunk flushes and the 350 block starts the next one with currentLen 352.
                if (currentLen >= TargetChars)       // reached target, Flush now (the existing MaxChars check is a safer bound)
                {
                    // keep the last block as overlap for the next chunk
                    var last = blocks[^1];
                    Flush();
                    // The carried block is added after Flush, so it appears in both chunks, but only
                    // when the next chunk gets a block of its own.
                    blocks.Add(last);
                    currentLen = last.Length + 2;
                    carried = 1;
                }
            }
        }
        // Flushes the trailing chunk; a carried overlap block alone is dropped.
        Flush();

        // Empty or heading-only bodies end up here, and the title is both heading and text.
        if (chunks.Count == 0)                          // title-only docs still need to be findable by title
            chunks.Add(new Chunk(slug, title, title, isManual));

        return chunks;
    }

    /// <summary>Backstop for a single paragraph that alone exceeds MaxChars. Rare, but e.g. a huge table would otherwise be hard-truncated.</summary>
    private static IEnumerable<string> SplitLong(string paragraph)
    {
        if (paragraph.Length <= MaxChars) { yield return paragraph; yield break; }
        // prefer to cut at a space near the boundary rather than mid-word
        int start = 0;
        while (start < paragraph.Length)
        {
            int len = Math.Min(MaxChars, paragraph.Length - start);
            // Only a piece that leaves text behind looks for a space; the final piece is taken as
            // is.
            if (start + len < paragraph.Length)
            {
                // Searches backward from the last char of the window across len chars, so the cut
                // lands inside this window.
                int cut = paragraph.LastIndexOf(' ', start + len - 1, len);
                // With no space after start (cut <= start), the piece is cut hard at MaxChars.
                // Example: start 0, space at 1050, len becomes 1050 and the next piece starts at
                // that space.
                if (cut > start) len = cut - start;
            }
            // Trim drops the leading space that the previous cut left at start.
            yield return paragraph[start..(start + len)].Trim();
            start += len;
        }
    }

    /// <summary>
    /// The string that actually becomes a vector.
    /// Heading is part of it deliberately: a chunk that says "按下重播鈕 / 即可" carries no signal at all
    /// without the heading it sits under.
    /// </summary>
    public static string ToEmbeddingText(Chunk chunk)
        => chunk.Heading.Length > 0 ? chunk.Heading + "\n" + chunk.Text : chunk.Text;

    /// <summary>
    /// Split a body into paragraphs without a real markdown parser.
    /// Headed values are the heading text; unheaded values are paragraph bodies.
    /// </summary>
    private static IEnumerable<(string? Heading, string? Text)> Paragraphs(string body)
    {
        // Normalising CRLF first keeps stray '\r' out of lines and heading captures.
        var lines = body.Replace("\r\n", "\n").Split('\n');
        var para = new System.Text.StringBuilder();
        bool inCode = false;
        var result = new List<(string? Heading, string? Text)>();

        IEnumerable<(string? Heading, string? Text)> FlushPara()
        {
            var text = CleanInline(para.ToString()).Trim();
            para.Clear();
            if (text.Length > 0) return [(null, text)];
            return [];
        }

        foreach (var raw in lines)
        {
            var line = raw.TrimEnd();

            // A fence marker also closes the open paragraph, so text before and after a code block
            // never merge.
            if (line.TrimStart().StartsWith("```", StringComparison.Ordinal))
            {
                // Code blocks and mermaid are not something a user searches for in their own words; skip.
                // Toggling with StartsWith means an unclosed fence swallows the rest of the file, which is harmless here.
                inCode = !inCode;
                result.AddRange(FlushPara());
                continue;
            }
            if (inCode) continue;

            var m = Heading().Match(line);
            if (m.Success)
            {
                result.AddRange(FlushPara());
                // Heading entries carry a non-null Heading, which Split uses to tell them from
                // paragraphs.
                result.Add((m.Groups[1].Value.Trim(), ""));
                continue;
            }

            if (line.Trim().Length == 0)
            {
                result.AddRange(FlushPara());
                continue;
            }

            // Lines of one paragraph are kept joined by newlines; only blank lines, headings and
            // fences end it.
            para.Append(line).Append('\n');
        }
        result.AddRange(FlushPara());
        return result;
    }

    private static string CleanInline(string text)
    {
        // Tags become a space, not nothing, so words on either side stay separate.
        return MultiSpace().Replace(HtmlTag().Replace(text, " "), " ");
    }

    [GeneratedRegex(@"^#{1,6}\s+(.+)$")]
    private static partial Regex Heading();

    [GeneratedRegex(@"<[^>]+>")]
    private static partial Regex HtmlTag();

    [GeneratedRegex(@"[ \t]+")]
    private static partial Regex MultiSpace();
}
