using System.Collections.Generic;
using System.Text;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace Zenrelix.Engine.Content;

/// <summary>
/// Extracts text from PDF manuals with PdfPig (pure .NET, no native libraries).
/// </summary>
public static class PdfText
{
    /// <summary>
    /// Returns the whole document's text, pages joined by blank lines. Empty
    /// when the PDF can't be opened or has no extractable text (e.g. a scan or
    /// a drawing).
    /// </summary>
    public static string Extract(string path)
    {
        try
        {
            using PdfDocument doc = PdfDocument.Open(path);
            var sb = new StringBuilder();
            foreach (Page page in doc.GetPages())
            {
                string pageText = ContentOrderTextExtractor.GetText(page);
                if (!string.IsNullOrWhiteSpace(pageText))
                {
                    // Whitespace-only pages are skipped, so a scanned PDF yields an empty string,
                    // which Classify reads as having no text.
                    sb.Append(pageText).Append("\n\n");
                }
            }

            return sb.ToString().Trim();
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>Per-page text with 1-based page numbers. Pages without text are skipped.</summary>
    public static IReadOnlyList<(int Page, string Text)> ExtractPages(string path)
    {
        var pages = new List<(int Page, string Text)>();
        try
        {
            using PdfDocument doc = PdfDocument.Open(path);
            int number = 0;
            foreach (Page page in doc.GetPages())
            {
                // The counter goes up before the blank-page skip, so the numbers stay true PDF
                // page numbers even when pages are left out.
                number++;
                string text = ContentOrderTextExtractor.GetText(page);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    pages.Add((number, text));
                }
            }
        }
        catch
        {
            // A file that won't open just contributes no pages.
        }

        // If a page fails partway through, the pages already read are kept and returned.
        return pages;
    }
}
