using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Zenrelix.Engine.Content;

/// <summary>
/// Generates the site's manual catalog (<c>manuali/INDICE.md</c>) from the corpus,
/// so the site knows which manuals are available. Pure text construction — the
/// caller writes the file.
/// </summary>
public static class ManualsIndex
{
    /// <summary>The catalog's path under the site root, using forward slashes.</summary>
    public const string RelativePath = "manuali/INDICE.md";

    /// <summary>
    /// Builds the catalog from every PDF manual, grouped by area; each entry links to
    /// the PDF file. <paramref name="date"/> is the "updated on" stamp in the frontmatter.
    /// </summary>
    public static string Build(IReadOnlyList<KbDocument> docs, DateTime date)
    {
        // Markdown notes are left out; only PDFs appear in the catalog.
        List<KbDocument> manuals = docs.Where(d => d.IsManual).ToList();

        StringBuilder sb = new StringBuilder()
            .Append("---\n")
            .Append("tipo: indice-manuali\n")
            .Append("aggiornato: ").Append(date.ToString("yyyy-MM-dd")).Append('\n')
            .Append("tag:\n  - meta/manuali\n")
            .Append("---\n\n")
            .Append("# Indice dei manuali\n\n")
            .Append("Catalogo dei manuali tecnici disponibili (generato automaticamente).\n\n");

        if (manuals.Count == 0)
        {
            // With no manuals the header and frontmatter are still written, so the catalog file
            // always exists and parses.
            sb.Append("_Nessun manuale presente._\n");
            return sb.ToString();
        }

        // Manuals with a blank area are grouped under "altro". Areas are trimmed, so " HVAC" and
        // "HVAC" share a group. Groups are sorted case-insensitively so the output stays stable.
        foreach (IGrouping<string, KbDocument> group in manuals
                     .GroupBy(d => string.IsNullOrWhiteSpace(d.Area) ? "altro" : d.Area!.Trim())
                     .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
        {
            sb.Append("## ").Append(group.Key).Append("\n\n");
            sb.Append("| Manuale | Tipo | File |\n|---|---|---|\n");
            foreach (KbDocument d in group.OrderBy(d => d.Title, StringComparer.OrdinalIgnoreCase))
            {
                // For example "manuali/audio/x.pdf" becomes "audio/x.pdf" and "note/y.pdf" becomes
                // "../note/y.pdf", both relative to the catalog's folder; each segment is
                // percent-encoded, so spaces or parentheses in a name keep the link whole.
                string directLink = Rendering.KbFileUrls.EscapePath(LinkFromManualiDir(d.RelativePath));
                sb.Append("| ").Append(Escape(d.Title))
                    .Append(" | ").Append(Escape(d.Tipo ?? "manuale"))
                    .Append(" | [").Append(Escape(Path.GetFileName(d.RelativePath)))
                    .Append("](").Append(directLink).Append(") |\n");
            }

            sb.Append('\n');
        }

        return sb.ToString();
    }

    /// <summary>Relative link from <c>manuali/INDICE.md</c> to a corpus path.</summary>
    private static string LinkFromManualiDir(string relPath)
    {
        // Backslashes are turned into slashes first so Windows relative paths still match the
        // "manuali/" prefix and produce valid links.
        relPath = relPath.Replace('\\', '/');
        return relPath.StartsWith("manuali/", StringComparison.OrdinalIgnoreCase)
            ? relPath["manuali/".Length..]
            : "../" + relPath;
    }

    /// <summary>Escapes Markdown-table pipes so titles and file names never break a table.</summary>
    private static string Escape(string s) => s.Replace("|", "\\|");
}
