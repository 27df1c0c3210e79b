using System.Text.RegularExpressions;

namespace Zenrelix.Engine.Ai;

/// <summary>
/// Parser che estrae UNA nota (titolo/area/tipo/body) dalla risposta grezza dell'AI.
/// </summary>
public static partial class NoteMarkdownParser
{
    /// <summary>
    /// Analizza il testo grezzo: estrae il PRIMO blocco recintato con tag markdown
    /// come corpo, leggendo l'eventuale frontmatter.
    /// </summary>
    public static AuthoredDraft? TryParse(string raw)
    {
        // Null, empty and text without a markdown-tagged fence all return null, meaning there is
        // no draft to save.
        if (string.IsNullOrEmpty(raw)) return null;
        var md = ExtractMarkdownBlock(raw);
        if (md is null) return null;
        // Only newlines are trimmed, so the leading "---" stays at the very start, where the
        // anchored frontmatter pattern needs it.
        md = md.Trim('\n');

        // Frontmatter opzionale (--- … ---) con title/area/tipo.
        string title = "", area = "", tipo = "";
        string body = md;
        var fm = FrontmatterRegex().Match(md);
        if (fm.Success)
        {
            foreach (var line in fm.Groups[1].Value.Split('\n'))
            {
                var ix = line.IndexOf(':');
                // Lines without a colon, or starting with one, are skipped; unknown keys are
                // ignored, and a repeated key keeps its last value.
                if (ix <= 0) continue;
                var key = line[..ix].Trim().ToLowerInvariant();
                // Only the first colon splits the line, so "title: A: B" gives "A: B"; surrounding
                // quotes are stripped.
                var val = line[(ix + 1)..].Trim().Trim('"', '\'');
                switch (key)
                {
                    case "title": title = val; break;
                    case "area": area = val; break;
                    case "tipo": tipo = val; break;
                }
            }
            // The body starts after the whole frontmatter match, so the metadata never ends up in
            // the saved text.
            body = md[fm.Length..].TrimStart('\n');
        }

        // Fallback titolo: primo heading # del corpo.
        if (string.IsNullOrWhiteSpace(title))
        {
            // Only a level-1 heading counts, because the pattern needs a single '#' followed by
            // whitespace.
            var h = HeadingRegex().Match(body);
            if (h.Success) title = h.Groups[1].Value.Trim();
        }

        return new AuthoredDraft(title, area, tipo, body);
    }

    /// <summary>
    /// Prepara il testo grezzo per l'ANTEPRIMA: toglie la recinzione del blocco
    /// markdown esterno e il suo frontmatter, mantenendo il testo prima e dopo.
    /// </summary>
    public static string UnwrapForDisplay(string raw)
    {
        // A null input gives an empty string rather than null.
        if (string.IsNullOrEmpty(raw)) return raw ?? "";

        // Normalizzo le fine riga; la chiusura si riconosce confrontando
        // la lunghezza della recinzione d'apertura.
        var lines = raw.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
        int open = -1, openLen = 0;
        for (int i = 0; i < lines.Length; i++)
        {
            var m = OpenFenceRegex().Match(lines[i]);
            if (m.Success) { open = i; openLen = m.Groups[1].Value.Length; break; }
        }
        // Without an outer block the text is returned unchanged, including original line endings.
        if (open < 0) return raw;                                   // nessun blocco esterno

        // An unclosed block runs to the end of the text, so a partly streamed reply still previews
        // its contents.
        int close = lines.Length;
        for (int i = open + 1; i < lines.Length; i++)
            if (IsClosingFence(lines[i], openLen)) { close = i; break; }   // stessa lunghezza o più lunga

        var lead = string.Join('\n', lines[..open]).TrimEnd('\n');
        var doc = string.Join('\n', lines[(open + 1)..close]).Trim('\n');
        // The line after the closing fence starts the tail; when there is no close, the tail is
        // empty.
        var tail = close < lines.Length ? string.Join('\n', lines[(close + 1)..]).TrimStart('\n') : "";

        // Il frontmatter (--- … ---) non si mostra in anteprima: lo rimuovo.
        doc = FrontmatterRegex().Replace(doc, "").TrimStart('\n');

        var parts = new List<string>(3);
        if (lead.Length > 0) parts.Add(lead);
        if (doc.Length > 0) parts.Add(doc);
        if (tail.Length > 0) parts.Add(tail);
        // Empty pieces are dropped so there are no stray blank paragraphs; lead, document and tail
        // are joined with one blank line.
        return string.Join("\n\n", parts);
    }

    private static string? ExtractMarkdownBlock(string raw)
    {
        var lines = raw.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');

        int open = -1, openLen = 0;
        for (int i = 0; i < lines.Length; i++)
        {
            var m = OpenFenceRegex().Match(lines[i]);
            if (m.Success) { open = i; openLen = m.Groups[1].Value.Length; break; }
        }
        if (open < 0) return null;

        var sb = new System.Text.StringBuilder();
        for (int i = open + 1; i < lines.Length; i++)
        {
            // Inner ```html fences are three backticks; they only close the block when they are at
            // least as long as the opening fence, so a four-backtick block survives them.
            if (IsClosingFence(lines[i], openLen)) break;
            if (sb.Length > 0) sb.Append('\n');
            sb.Append(lines[i]);
        }
        return sb.ToString();
    }

    private static bool IsClosingFence(string line, int minLen)
    {
        var m = CloseFenceRegex().Match(line);
        return m.Success && m.Groups[1].Value.Length >= minLen;
    }

    /// <summary>
    /// The tag must be "markdown" (any case), so a leading ```html diagram is never taken as the
    /// document.
    /// </summary>
    [GeneratedRegex(@"^ {0,3}(`{3,})\s*markdown\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex OpenFenceRegex();

    [GeneratedRegex(@"^ {0,3}(`{3,})\s*$")]
    private static partial Regex CloseFenceRegex();

    /// <summary>
    /// The match is anchored at the start and lazy, so it stops at the first line containing only
    /// "---" and later horizontal rules are left alone.
    /// </summary>
    [GeneratedRegex(@"^---\s*\n(.*?)\n---\s*\n?", RegexOptions.Singleline)]
    private static partial Regex FrontmatterRegex();

    [GeneratedRegex(@"^#\s+(.+)$", RegexOptions.Multiline)]
    private static partial Regex HeadingRegex();
}
